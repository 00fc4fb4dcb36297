/*
 * Wraps one incoming JSON request. The text is parsed once, the command is read from the top level
 * and all other values come from the "data" object, which is fetched on first use and cached.
 * Unparseable or invalid input sets HasError and leaves an empty item, so getters still work and
 * return their empty results. TaggedValue carries a name, a value and an optional GUID list, and
 * DelimitedSet keeps an ordered, duplicate-free list of strings that round-trips through a single
 * separated string.
 */
using System;
using System.Collections.Generic;

namespace ModelQueries
{
    internal class JsonRequest
    {
        private readonly JsonItem request = JsonItem.Empty;
        private JsonItem data;
        public bool HasError { get; private set; }

        public JsonRequest(string input)
        {
            // Null or empty input leaves the empty item in place without setting HasError.
            if (input == null || input == "") return;

            try
            {
                request = JsonItem.Parse(input);
                if (!request.IsValid)
                {
                    // An invalid parse is replaced with the empty item so later getters never see
                    // a partial result.
                    request = JsonItem.Empty;
                    HasError = true;
                }
            }
            catch (Exception e)
            {
                // If Parse throws, request keeps its initial empty value.
                Logger.WriteError("JsonRequest", e);
                HasError = true;
            }
        }

        public string GetCommand()
        {
            // A missing command becomes "" so callers can compare without a null check.
            return request.GetString("command") ?? "";
        }

        private JsonItem GetData()
        {
            return data ??= request.GetObject("data");
        }

        public string GetString(string key)
        {
            return GetData().GetString(key);
        }

        public int? GetInt(string key)
        {
            return GetData().GetInt(key);
        }

        public bool? GetBool(string key)
        {
            return GetData().GetBool(key);
        }

        public IEnumerable<JsonItem> GetItems(string key)
        {
            return GetData().GetItems(key);
        }
    }
    internal class TaggedValue
    {
        public string Name { get; }
        public string Value { get; }
        public string Ids { get; }
        /// <summary>
        /// The resolved GUID list takes precedence, and the raw value is used only when no IDs
        /// resolved.
        /// </summary>
        public string IdsOrValue => (Ids ?? Value);

        public TaggedValue(string name, string value, string ids = null)
        {
            Name = name;
            Value = value;
            Ids = ids;
        }
    }

    internal class DelimitedSet : System.Collections.Generic.IEnumerable<string>
    {
        private readonly List<string> strings = [];
        private readonly char sep;

        public DelimitedSet(string input = "", char sep = ',')
        {
            this.sep = sep;
            AddItems(input);
        }

        public void AddItems(string str)
        {
            // Empty pieces and items already present are skipped, so "a,,b,a" adds only a and b,
            // in first-seen order.
            foreach (var current in str.Split(sep))
            {
                if (current == "" || ContainsItem(current))
                    continue;
                strings.Add(current);
            }
        }

        public void RemoveItem(string str)
        {
            if (str == "") return;
            if (!ContainsItem(str)) return;

            strings.Remove(str);
        }

        public bool IsEmpty() => (strings.Count == 0);
        public bool ContainsItem(string str) => (strings.Contains(str));

        public override string ToString()
        {
            var ret = "";
            foreach (var s in strings)
                ret = $"{ret}{sep}{s}";
            return ret.Trim(sep);
        }

        public void Clear() => strings.Clear();
        public System.Collections.Generic.IEnumerator<string> GetEnumerator()
            => strings.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
