using System;
using System.Collections.Generic;
using System.Linq;

namespace RALSARO
{
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// JsonInfo class.
    /// </summary>
    internal class JsonInfo : Dictionary<string, object>
    {
        /// <summary>
        /// Null-valued entries are left out when serializing, so ToString never emits "key": null.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Filled lazily from the "data" entry on first data access; it stays null when "data" is
        /// missing or not a JsonElement, so those lookups retry each call.
        /// </summary>
        private JsonInfo? dataObj;

        [JsonIgnore]
        public bool HasError { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonInfo"/> class.
        /// </summary>
        /// <param name="json">The json.</param>
        public JsonInfo(string? json = null)
        {
            try
            {
                // Null or empty input gives an empty instance with HasError false.
                if (json == null || json == "")
                {
                    return;
                }

                // On any failure the dictionary may stay partly filled or empty; callers must
                // check HasError, since no exception escapes the constructor.
                var tempDic = ParseJson(json);
                foreach (var kvp in tempDic)
                {
                    this.Add(kvp.Key, kvp.Value);
                }
            }
            catch (Exception e)
            {
                Logger.WriteError("JsonInfo.JsonInfo", e);
                this.HasError = true;
            }
        }

        private static Dictionary<string, object> ParseJson(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, object>>(json, Options)!;
            }
            catch (JsonException)
            {
                // Retry only after a parse failure: the replacement also hits CR, LF and tab
                // between tokens, but those become backslash sequences that JSON rejects outside
                // strings, so it suits input whose only raw breaks sit inside string values.
                var fixedJson = EscapeUnclosedStrings(json);
                return JsonSerializer.Deserialize<Dictionary<string, object>>(fixedJson, Options)!;
            }
        }

        /// <summary>
        /// Escapes control characters that appear unescaped inside JSON string values.
        /// This handles DIFF/patch content where JSON-RPC callers embed actual newlines.
        /// </summary>
        internal static string EscapeUnclosedStrings(string json) =>
            json
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");

        /// <summary>
        /// Adds or replaces the value of the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void Set(string key, object? value)
        {
            // Null values are ignored instead of stored, so Set never removes or clears an
            // existing key.
            if (key == "" || value == null)
            {
                return;
            }

            if (this.Keys.Contains(key))
            {
                this[key] = value;
                return;
            }

            this.Add(key, value);
        }

        /// <summary>
        /// Gets the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>string.</returns>
        public string? Get(string key)
        {
            if (key == "")
            {
                return "";
            }

            if (this.Keys.Contains(key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                // A JSON null or undefined element gives null, the same as a missing key.
                if (this[key] is JsonElement asElement)
                {
                    // make sure element isn't null
                    if (asElement.ValueKind == JsonValueKind.Undefined ||
                        asElement.ValueKind == JsonValueKind.Null)
                    {
                        return null;
                    }
                }

                if (this.IsJsonArrayOrObject(key))
                {
                    // Arrays and objects come back as their raw JSON text, such as "[1,2]", not as
                    // a converted value.
                    return ((JsonElement)this[key]).GetRawText();
                }

                // Strings are unwrapped so quotes and escapes are removed; numbers and booleans
                // fall through to their text form, so true becomes "true".
                if (this[key] is JsonElement { ValueKind: JsonValueKind.String } element)
                {
                    return element.GetString();
                }

                return $"{this[key]}";
            }

            return null;
        }

        private bool IsJsonArrayOrObject(string key)
        {
            if (this.TryGetValue(key, out var v) && v is JsonElement element)
            {
            }
            else
            {
                return false;
            }

            return element.ValueKind == JsonValueKind.Array || element.ValueKind == JsonValueKind.Object;
        }

        /// <summary>
        /// Gets the int value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>int.</returns>
        public int? GetInt(string key)
        {
            var val = this.Get(key);

            // A present but non-numeric value yields 0, not null: "abc" gives 0, while a missing
            // key gives null.
            return val == null ? null : int.TryParse(val, out var result) ? result : 0;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            var json = JsonSerializer.Serialize(this, Options);
            return json;
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <returns>string.</returns>
        public string GetCommand()
        {
            if (!this.TryGetValue("command", out var value))
            {
                return "";
            }

            // A JsonElement string formats as its text without quotes; a missing "command" gives
            // "".
            return $"{value}";
        }

        private void SetupDataObj()
        {
            if (!this.TryGetValue("data", out var objData))
            {
                return;
            }

            if (objData is not JsonElement elem)
            {
                return;
            }

            // A string-valued "data" is parsed as nested JSON text; any other kind, such as an
            // array or number, yields an empty instance.
            this.dataObj = elem.ValueKind switch
            {
                JsonValueKind.Object => new JsonInfo(elem.GetRawText()),
                JsonValueKind.String => new JsonInfo(elem.GetString()),
                _ => new JsonInfo(null),
            };
        }

        /// <summary>
        /// Gets the string value of the passed key from within its "data" field, if it exits.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>string object.</returns>
        public string? GetD(string key)
        {
            if (this.dataObj == null)
            {
                this.SetupDataObj();
            }

            return this.dataObj?.Get(key);
        }

        /// <summary>
        /// Gets the string value of the passed key from within its "data" field, if it exits.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>string object.</returns>
        public string? D(string key)
        {
            if (this.dataObj == null)
            {
                this.SetupDataObj();
            }

            return this.dataObj?.Get(key);
        }

        /// <summary>
        /// Gets the integer value of the passed key from within its "data" field, if it exits.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>int? object.</returns>
        public int? DAsInt(string key)
        {
            var val = this.GetD(key);

            // Same rule as GetInt: "12" gives 12, "x" gives 0, absent gives null.
            return val == null ? null : int.TryParse(val, out var result) ? result : 0;
        }

        /// <summary>
        /// Gets the boolean value of the passed key from within its "data" field, if it exits.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>bool? object.</returns>
        public bool? DAsBool(string key)
        {
            var val = this.GetD(key);
            if (val == null)
            {
                return null;
            }

            // Any text that is not a boolean reads as false: "yes" gives false, only a missing or
            // null value gives null.
            return bool.TryParse(val, out var result) && result;
        }

        /// <summary>
        /// Gets the JSON items.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>IEnumerable{KeyValuePair{System.StringJsonItem}}.</returns>
        public IEnumerable<JsonItem> GetJsonItems(string key)
        {
            if (this.dataObj == null)
            {
                this.SetupDataObj();
            }

            // A real JSON array under the key is walked directly; otherwise the value's text is
            // parsed below, so a string holding JSON also works.
            if (this.dataObj != null && this.dataObj.TryGetValue(key, out var value) && value is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in element.EnumerateArray())
                    {
                        yield return new JsonItem(item);
                    }

                    yield break;
                }
            }

            var data = this.GetD(key) ?? "";
            foreach (var item in ParseItems(data))
            {
                yield return item;
            }
        }

        internal static IEnumerable<JsonItem> ParseItems(string data)
        {
            // Blank or whitespace-only text yields no items instead of a parse error.
            if (data.Trim() == "")
            {
                yield break;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(data);
            }
            catch (JsonException)
            {
                // A second failure here is not caught and surfaces when the sequence is
                // enumerated.
                doc = JsonDocument.Parse(EscapeUnclosedStrings(data));
            }

            var root = doc.RootElement;

            // Only an object or array root yields items; a scalar root such as a number yields
            // none.
            switch (root.ValueKind)
            {
                case JsonValueKind.Object:
                    yield return new JsonItem(root);
                    yield break;
                case JsonValueKind.Array:
                    foreach (var item in root.EnumerateArray())
                    {
                        yield return new JsonItem(item);
                    }

                    yield break;
            }
        }
    }
}
