/*
 * Shared helpers for command handlers that operate on lists of IDs in a request. GetEach stops at
 * the first invalid entity and returns an error string, while ProcessEach records each failure in
 * a ResultReport and keeps going. Tagged values from the request are resolved into GUID lists, and
 * exceptions are turned into a logged, formatted error. Every error path goes through the static
 * pending error in ErrorMessages, which FormatError appends to its text and then clears.
 */
using System;
using System.Collections.Generic;

namespace ModelQueries
{
    internal static class CommandUtil
    {
        /// <summary>
        /// Builds one JsonObject per requested item and returns them as a JSON array under
        /// resultName. The first entity that fails validate discards every result gathered so far
        /// and returns the formatted error instead.
        /// </summary>
        public static string GetEach<T>(JsonRequest req, string entityName, string resultName,
            Func<int?, T> getEntity, Func<T, bool> validate,
            ErrorMessages.ErrorCode err, Action<T, JsonObject> build)
        {
            var results = new List<JsonObject>();
            foreach (var cur in req.GetItems(entityName))
            {
                // getEntity receives the nullable integer read from the item with an empty key, so
                // it must handle null itself.
                var entity = getEntity(cur.GetInt(""));
                if (!validate(entity)) return ErrorMessages.FormatError(err);

                var dict = new JsonObject();
                build(entity, dict);
                results.Add(dict);
            }

            var response = new JsonObject();
            // If resultName is empty, SetValue skips it and the response serializes as {}.
            response.SetValue(resultName, results);
            return response.ToString();
        }

        public static string ProcessEach<T>(JsonRequest req, string entityName,
            Func<int, T> getEntity, Func<T, bool> validate,
            ErrorMessages.ErrorCode err, Action<T, ResultReport> build)
        {
            var result = new ResultReport();
            foreach (var cur in req.GetItems(entityName))
            {
                // A missing ID becomes 0, so getEntity is always called with a real int and the
                // failure entry records 0.
                var id = cur.GetInt("") ?? 0;
                var entity = getEntity(id);
                if (!validate(entity))
                {
                    // The failure has no name, only the code's description and the ID, and the
                    // loop continues with the next item.
                    result.AddFailureWithCode(null, err, id);
                    continue;
                }

                build(entity, result);
            }
            return result.ToJson();
        }

        public static TaggedValue CreateTaggedValue(JsonItem taggedValue)
        {
            // DelimitedSet drops empty strings and duplicates, so two references that resolve to
            // the same GUID are kept once.
            var ids = new DelimitedSet("", ',');
            foreach (var item in taggedValue.GetItems("ids"))
            {
                var obj = GuidLookup.LookupGuid(item["type"], item["id"]);
                // Unknown types, non-numeric IDs and missing rows all come back as "", so those
                // references are skipped.
                if (obj == "")
                {
                    continue;
                }
                ids.AddItems(obj);
            }

            // Ids is null when nothing resolved, which makes IdsOrValue fall back to the plain
            // value.
            return new TaggedValue(taggedValue["name"], taggedValue["value"],
                ids.IsEmpty() ? null : ids.ToString());
        }

        public static void ProcessTaggedValues(JsonItem obj, Func<TaggedValue, bool> ignore,
            ResultReport result, string name, int? id)
        {
            foreach (var current in obj.GetItems("taggedValues"))
            {
                var tv = CreateTaggedValue(current);
                // ignore returning true means the tagged value needs no report; every other one
                // becomes a failure.
                if (ignore(tv))
                {
                    continue;
                }

                // The failure text is taken from the pending error, and the tagged value's name is
                // appended to the reported name.
                result.AddTaggedFailure(name, tv.Name, id);
            }
        }

        public static string PrintError(string tag, string message, Exception e)
        {
            Logger.WriteError(tag, message + ": " + e.Message);
            ErrorMessages.SetError(e);
            // ErrorOccurred has no case in Describe, so this yields "[error]Internal error:"
            // followed by a space and the exception message stored just above.
            return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ErrorOccurred);
        }
    }
}
