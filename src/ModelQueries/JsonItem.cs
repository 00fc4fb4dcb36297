using System.Collections.Generic;
using System.Text.Json;

namespace ModelQueries
{
    /// <summary>
    /// Wrapper singola risposta JSON, centralizza parse e accesso campi.
    /// </summary>

    internal partial class JsonItem
    {
        /// <summary>
        /// Contenuto dell'oggetto JSON letto
        /// </summary>

        private readonly JsonElement _element;

        /// <summary>
        /// Crea un oggetto JSON da un elemento JSON
        /// </summary>

        public JsonItem(JsonElement element)
        {
            _element = element;
        }
        /// <summary>
        /// Crea un oggetto JSON da una stringa
        /// </summary>

        public JsonItem(string json)
        {

            using JsonDocument document = JsonDocument.Parse(json);

            // Clone copies the root out of the document, which is disposed when this constructor
            // returns. Without it, later reads would touch released memory and throw.
            _element = document.RootElement.Clone();
        }

        /// <summary>
        /// Crea un oggetto JSON; se il parsing fallisce riprova con i caratteri di controllo convertiti in escape
        /// </summary>

        public static JsonItem Parse(string json)
        {

            try
            {
                // Prima prova parsing diretto

                return new JsonItem(json);
            }
            catch (JsonException)
            {



                // If the escaped text still fails to parse, this JsonException propagates to the
                // caller.
                return new JsonItem(EscapeControlChars(json));

            }
        }

        /// <summary>
        /// Converte in escape i caratteri di controllo della stringa
        /// </summary>

        internal static string EscapeControlChars(string json)
        {
            return json.Replace("\r", "\\r")
                     .Replace("\n", "\\n")
                     .Replace("\t", "\\t");
        }

        /// <summary>
        /// Oggetto JSON vuoto predefinito
        /// </summary>
        public static readonly JsonItem Empty = new(default(JsonElement));

        /// <summary>
        /// Ritorna se l'oggetto esiste
        /// </summary>
        
        public bool IsValid => _element.ValueKind != JsonValueKind.Null && _element.ValueKind != JsonValueKind.Undefined;

        /// <summary>
        /// Ritorna se l'oggetto è un array
        /// </summary>
        
        public bool IsArray => _element.ValueKind == JsonValueKind.Array;

        /// <summary>
        /// Legge e passa il campo singolo cercato del record
        /// </summary>

        public string? this[string name] => GetString(name);

        /// <summary>
        /// Prova a trasformare il valore in intero, restituisce null se assente e 0 se non valido.
        /// </summary>

        public int? GetInt(string name = "")
        {
            string text = GetString(name);

            if (text == null) return null;

            // A missing field gives null, but a present non-integer gives 0. For example, "12.5"
            // or "abc" both become 0.
            return int.TryParse(text, out int number) ? number : 0;
        }

        /// <summary>
        /// Prova a trasformare il valore in boolean, restituisce null se assente e false se non valido.
        /// </summary>

        public bool? GetBool(string name = "")
        {
            string text = GetString(name);

            if (text == null) return null;

            // Only text parsing as true gives true, so "True" is true, while "1" or "yes" give
            // false.
            return bool.TryParse(text, out bool flag) && flag;
        }

        /// <summary>
        /// Verifica se una stringa non è vuota se non lo è torna un oggetto Json vuoto
        /// </summary>

        internal static JsonItem ParseOrEmpty(string? json)
        {
            if (json == null || json.Trim() == "")
            {
                // Whitespace-only input also lands here, and every such call returns the same
                // shared Empty instance.
                return Empty;
            }
            try
            {
                JsonItem item = Parse(json);
                // Input of just "null" parses to a Null root, which is not valid, so Empty is
                // returned.
                return item.IsValid ? item : Empty;
            }
            catch (JsonException ex)
            {

                Logger.WriteError("JsonItem.ParseObject", ex);

                return Empty;

            }
        }

        /// <summary>
        /// Restituisce gli elementi dell'array figlio indicato per ogni oggetto dell'array
        /// </summary>
        public IEnumerable<JsonItem> EnumerateChildren(string path)
        {
            // Checks run only when enumeration starts, and Empty yields nothing.
            if (_element.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (JsonElement entry in _element.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                    continue;

                // Property names must match exactly, including case.
                if (!entry.TryGetProperty(path, out JsonElement child))
                    continue;

                if (child.ValueKind != JsonValueKind.Array)
                    continue;

                // Every child element is wrapped, not just objects.
                foreach (JsonElement item in child.EnumerateArray())
                    yield return new JsonItem(item);
            }
        }

        /// <summary>
        /// Restituisce gli oggetti contenuti nell'array JSON radice
        /// </summary>
        
        internal static IEnumerable<JsonItem> EnumerateParsed(string key)
        {
            // The parse runs lazily on the first MoveNext, so malformed input throws while
            // enumerating, not when this method is called. The yielded items wrap elements of this
            // document without cloning.
            JsonDocument document = JsonDocument.Parse(key);

            if (document.RootElement.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                // Non-object entries are skipped, so [1, {"a":2}] yields one item.
                if (entry.ValueKind == JsonValueKind.Object)
                    yield return new JsonItem(entry);
            }
        }

        /// <summary>
        /// Legge il testo del campo indicato; il nome vuoto legge l'oggetto stesso. Null se assente
        /// </summary>
        public string? GetString(string name)
        {
            if (name == "") return ReadValue(_element);
            if (_element.ValueKind != JsonValueKind.Object || !_element.TryGetProperty(name, out JsonElement value)) return null;
            return ReadValue(value);
        }

        /// <summary>
        /// Restituisce l'oggetto figlio indicato, o Empty se assente
        /// </summary>
        public JsonItem GetObject(string name)
        {
            if (_element.ValueKind != JsonValueKind.Object || !_element.TryGetProperty(name, out JsonElement value)) return Empty;
            return new JsonItem(value);
        }

        /// <summary>
        /// Restituisce gli elementi dell'array figlio indicato; nessuno se assente o non array
        /// </summary>
        public IEnumerable<JsonItem> GetItems(string name)
        {
            JsonItem child = GetObject(name);
            if (!child.IsArray) yield break;
            foreach (JsonElement item in child._element.EnumerateArray())
                yield return new JsonItem(item);
        }

        /// <summary>
        /// Restituisce null se il valore è nullo o indefinito, altrimenti il suo testo
        /// </summary>

        private static string? ReadValue(JsonElement element) => element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined
            ? null
            : element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : element.GetRawText();
    }
}
