/*
 * Dispatches model-wide queries and deletions named by the request's command: listing root
 * packages, finding elements or packages by name, resolving guids, and deleting items, each
 * returning a JSON string. The lookups answer NoMatchingItem when nothing matches and
 * RequiredDataMissing when the search input is absent. Any exception is turned into an error
 * string in Execute. AssociationEnd holds the name, element id, multiplicity and scope of one
 * association end, with Scope starting as Public.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModelQueries
{
    internal class AssociationEnd
    {
        [JsonPropertyName("name")]
        public string? Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// ElementId has no JsonPropertyName attribute, unlike the other three properties, so
        /// System.Text.Json writes it under its own name.
        /// </summary>
        public int ElementId
        {
            get
            {
                return elementId;
            }
            set
            {
                elementId = value;
            }
        }

        [JsonPropertyName("multiplicity")]
        public string? Multiplicity
        {
            get
            {
                return multiplicity;
            }
            set
            {
                multiplicity = value;
            }
        }

        [JsonPropertyName("scope")]
        public string Scope
        {
            get
            {
                return scope;
            }
            set
            {
                scope = value;
            }
        }

        private string? name;

        private int elementId;

        private string? multiplicity;

        /// <summary>
        /// Scope is the only non-nullable property and starts as Public.
        /// </summary>
        private string scope = "Public";
    }

    internal static partial class ModelCommands
    {
        public static string Execute(JsonRequest request)
        {
            string text = request.GetCommand();
            try
            {
                switch (text)
                {
                    case "Model.GetRootPackages":
                        return GetRootPackages();
                    case "Model.FindElementsByName":
                        return FindElementsByName(request);
                    case "Model.FindPackagesByName":
                        return FindPackagesByName(request);
                    case "Model.FindByGuid":
                        return FindByGuid(request);
                    case "Model.Delete":
                        return Delete(request);
                    default:
                        // Unknown commands are logged before the ToolNotImplemented error is
                        // returned.
                        Logger.WriteError("EAReader.Execute", "NotImplemented: " + text);
                        return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
                }
            }
            catch (Exception ex)
            {
                return CommandUtil.PrintError("ModelCommands.Execute", text, ex);
            }
        }

        private static string GetRootPackages()
        {
            JsonObject result = new JsonObject();
            result.SetValue("root packages", PackageEntry.RootPackageFilter());
            return result.ToString();
        }


        private static string FindElementsByName(JsonRequest request)
        {
            // Blank or whitespace-only inputs count as absent, and at least one of name, type and
            // stereotype must remain.
            string? text = GetNonEmptyString(request, "name");
            string? text2 = GetNonEmptyString(request, "type");
            string? text3 = GetNonEmptyString(request, "stereotype");
            if (text == null && text2 == null && text3 == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.RequiredDataMissing);
            }
            bool? flag = request.GetBool("exactMatch");
            // The conditional reduces to exactMatch defaulting to true: only an explicit false
            // turns on partial matching.
            ElementCollection elements = ElementCollection.Find(text, (!(flag ?? true)) ? false : true, text2, text3);
            // An empty result is returned as an error, not as an empty list.
            if (!elements.HasItems())
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.NoMatchingItem);
            }
            JsonObject result = new JsonObject();
            result.SetValue("elements", elements);
            return result.ToString();
        }

        private static string? GetNonEmptyString(JsonRequest request, string key)
        {
            string? text = request.GetString(key);
            if (!(string.IsNullOrWhiteSpace(text)))
            {
                return text;
            }
            return null;
        }

        private static string FindPackagesByName(JsonRequest request)
        {
            // Unlike the element search, only a missing name is rejected; an empty name is passed
            // on and, in substring mode, matches every package that has a name.
            string text = request.GetString("name");
            if (text == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.RequiredDataMissing);
            }
            bool? flag = request.GetBool("exactMatch");
            PackageCollection packages = PackageCollection.FindByName(text, flag ?? true);
            if (!packages.HasItems())
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.NoMatchingItem);
            }
            JsonObject result = new JsonObject();
            result.SetValue("packages", packages);
            return result.ToString();
        }

        /// <summary>
        /// Each item is deleted on its own through ModelDeleter; a failure is reported with the
        /// pending error and the rest still run.
        /// </summary>
        private static string Delete(JsonRequest request)
        {
            ResultReport report = new ResultReport();
            foreach (JsonItem item in request.GetItems("itemInfo"))
            {
                string type = item["type"] ?? "";
                // Missing type, id and name reach ModelDeleter as empty text and 0, while the
                // report receives the name exactly as given, possibly null.
                int id = item.GetInt("id") ?? 0;
                if (ModelDeleter.Delete(type, id, item["name"] ?? ""))
                {
                    report.AddSuccess(item["name"], type, id);
                }
                else
                {
                    report.AddFailureFromLastError(item["name"], id);
                }
            }
            return report.ToJson();
        }

        /// <summary>
        /// The whole lookup fails with NoMatchingItem as soon as one guid has no match; partial
        /// results are not returned.
        /// </summary>
        private static string FindByGuid(JsonRequest request)
        {
            JsonObject result = new JsonObject();
            foreach (JsonItem item in request.GetItems("guid"))
            {
                string guid = item.GetString("");
                ElementReference element = ElementReference.FindByGuid(guid);
                if (element == null)
                {
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.NoMatchingItem);
                }
                // Each found element is stored under the guid text taken from the request.
                result.SetValue(guid, element);
            }
            return result.ToString();
        }
    }
}
