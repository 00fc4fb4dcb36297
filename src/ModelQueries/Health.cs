/*
 * Result and error plumbing shared by the command handlers. ResultReport collects success and
 * failure entries and serializes them under "results", and JsonObject writes JSON that leaves out
 * null values, so empty lists disappear. EntryList turns the current repository selection into
 * typed references. ErrorMessages maps error codes to text and keeps one static pending message
 * that callers set and that TakeError or FormatError consume and clear. FormatError output starts
 * with an "[error]" marker, which ResultReport strips when it stores a message in a failure entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModelQueries
{
    /// <summary>
    /// Both lists start null and are created on first use, so a report with no entries serializes
    /// as {"results":{}}.
    /// </summary>
    internal class ResultReport
    {
        [JsonPropertyName("success")]
        public EntryList Successes { get; private set; }

        [JsonPropertyName("failure")]
        public EntryList Failures { get; private set; }

        /// <summary>
        /// Adds through Collection.Add, so the empty-type filter in EntryList.AddEntry does not
        /// apply to successes.
        /// </summary>
        public void AddSuccess(string name, string type, int? id)
        {
            Successes ??= new EntryList();
            var item = new ElementReference
            {
                Name = name,
                Type = type,
                Id = id
            };
            Successes.Add(item);
        }

        public void AddFailureFromLastError(string name, int? id)
        {
            // TakeError clears the pending message, so a second failure does not reuse it.
            var error = ErrorMessages.TakeError();
            // With no pending message the generic CreateOrUpdateFailed text is used, minus its
            // "[error]" marker.
            AddFailure(name, error != "" ? error : ErrorMessages.FormatError(ErrorMessages.ErrorCode.CreateOrUpdateFailed).Replace("[error]", ""), id);
        }

        public void AddTaggedFailure(string name, string taggedValueName, int? id)
        {
            AddFailureFromLastError(name + " (tagged value: " + taggedValueName + ")", id);
        }

        public void AddFailureWithCode(string name, ErrorMessages.ErrorCode error, int? id)
        {
            // FormatError appends and clears any pending message. For example, pending "x" with
            // TargetLocked gives "The target is locked. x".
            AddFailure(name, ErrorMessages.FormatError(error).Replace("[error]", ""), id);
        }

        public string ToJson()
        {
            var dict = new JsonObject();
            // The report itself is serialized, so its JsonPropertyName attributes produce the
            // "success" and "failure" keys.
            dict.SetValue("results", this);
            return dict.ToString();
        }

        public void AddFailure(string name, string error, int? id)
        {
            Failures ??= new EntryList();
            var item = new ElementReference
            {
                Name = name,
                Error = error,
                Id = id
            };
            Failures.Add(item);
        }
    }

    /// <summary>
    /// A collection of element references. Entries added through AddEntry are skipped when their
    /// type is an empty string, while the inherited Add stores anything.
    /// </summary>
    internal class EntryList : System.Collections.ObjectModel.Collection<ElementReference>
    {
        public void AddEntry(string name, string type, int? id)
        {
            var item = new ElementReference
            {
                Name = name,
                Type = type,
                Id = id,
            };
            AddEntry(item);
        }

        private void AddEntry(ElementReference item)
        {
            // Unmapped object kinds get "" from GetTypeName and end up here, so they never enter
            // the list.
            if (item.Type == "") return;
            base.Add(item);
        }

        public static EntryList FromSelection()
        {
            var result = new EntryList();
            var selection = EaReader.ActiveRepository.CurrentSelection;
            // A null selection, a null list or an empty list all yield an empty EntryList.
            if (selection?.List == null || selection.List.Count == 0)
                return result;
            for (short i = 0; i < selection.List.Count; i++)
            {
                EA.EAContext context = selection.List.GetAt(i);
                var type = GetTypeName(context.ContextType, context.BaseType);
                // For diagram type
                if (type == "" && context.ElementID != 0) type = "Diagram";
                // ElementID is used as the ID for every kind of selected object.
                result.AddEntry(context.Name, type, context.ElementID);
            }
            return result;
        }

        private static string GetTypeName(EA.ObjectType contextType, string baseType)
        {
            // Connectors whose base type is Sequence or Collaboration are reported as messages. An
            // otNone context counts only when its base type is "Diagram", and every other case
            // maps to "" so AddEntry drops it.
            return contextType switch
            {
                EA.ObjectType.otPackage => "Package",
                EA.ObjectType.otDiagram => "Diagram",
                EA.ObjectType.otElement => "Element",
                EA.ObjectType.otConnector =>
                    (baseType == "Sequence" || baseType == "Collaboration") ?
                    "Message" : "Connector",
                EA.ObjectType.otAttribute => "Attribute",
                EA.ObjectType.otMethod => "Operation",
                EA.ObjectType.otNone => (baseType == "Diagram") ? "Diagram" : "",
                _ => ""
            };
        }
    }

    // Error Messages
    internal class ErrorMessages
    {
        /// <summary>
        /// Numbering starts at 0 and each later code takes the next value, so the position of a
        /// code determines its numeric value.
        /// </summary>
        public enum ErrorCode
        {
            NoDiagramOpened = 0,
            NoElementSelected,
            NoConnectorSelected,
            UnsupportedType,
            InvalidGuid,
            InvalidElementId,
            InvalidConnectorId,
            InvalidPackageId,
            InvalidDiagramId,
            InvalidOperationId,
            InvalidAttributeId,
            InvalidElementInfo,
            InvalidConnectorInfo,
            InvalidPackageInfo,
            InvalidOperationInfo,
            InvalidAttributeInfo,
            ElementNotInDiagram,
            NoMatchingItem,
            ConnectorSourceNotFound,
            ToolNotImplemented,
            CreateFailed,
            UpdateFailed,
            CreateOrUpdateFailed,
            TargetLocked,
            RootPackageContentForbidden,
            NameInvalid,
            PathInvalid,
            ParameterInvalid,
            BaselineInvalid,
            DiagramTypeUnsupported,
            OperationNotSupportedOnVersion,
            RequiredDataMissing,
            RootPackageDeleteForbidden,
            NoAssociationConnector,
            /// <summary>
            /// Has no case in Describe, so its text is the generic "Internal error:" fallback.
            /// </summary>
            ErrorOccurred,
        }

        // Error messages
        private static string error = "";
        /// <summary>
        /// Each setter overwrites any message still pending, because only one error is held at a
        /// time.
        /// </summary>
        public static void SetError(string msg) => error = msg;
        public static void SetError(Exception e) => error = e.Message;
        public static void SetError(ErrorCode err) => error = Describe(err);
        /// <summary>
        /// A null or empty message falls back to the description of err, which defaults to
        /// UpdateFailed.
        /// </summary>
        public static void SetErrorOrDefault(string msg, ErrorCode err = ErrorCode.UpdateFailed)
        => error = string.IsNullOrEmpty(msg) ? Describe(err) : msg;
        public static void ClearError() => error = "";

        /// <summary>
        /// Reads the pending message and resets it to "", so each message is returned once.
        /// </summary>
        public static string TakeError()
        {
            var ret = error;
            error = "";
            return ret;
        }

        /// <summary>
        /// Get the current error content.
        /// </summary>
        public static string FormatError(ErrorCode err)
        {
            // The "[error]" prefix marks the string as an error, and ResultReport removes it
            // again. For example, pending "bad id" with InvalidGuid gives "[error]Invalid GUID is
            // specified. bad id".
            var ret = "[error]" + Describe(err);
            // Specific error message added by the caller
            if (error != "")
                ret += " " + error;
            // Clearing here stops the same detail from being appended to a later, unrelated error.
            error = "";
            return ret;
        }

        private static string Describe(ErrorCode err)
        {
            // Error messages passed to the caller
            return err switch
            {
                ErrorCode.NoDiagramOpened => "No diagram is opened in Enterprise Architect.",
                ErrorCode.NoElementSelected => "No element is selected or other type of object is selected in Enterprise Architect.",
                ErrorCode.NoConnectorSelected => "No connector is selected or other type of object is selected in Enterprise Architect.",
                ErrorCode.UnsupportedType => "Invalid (unsupported) type is specified.",
                ErrorCode.InvalidGuid => "Invalid GUID is specified.",
                ErrorCode.InvalidElementId => "Invalid elementID is specified.",
                ErrorCode.InvalidConnectorId => "Invalid connectorID is specified.",
                ErrorCode.InvalidPackageId => "Invalid packageID is specified.",
                ErrorCode.InvalidDiagramId => "Invalid diagramID is specified.",
                ErrorCode.InvalidOperationId => "Invalid operationID is specified.",
                ErrorCode.InvalidAttributeId => "Invalid attributeID is specified.",
                ErrorCode.InvalidElementInfo => "Element information contains invalid or wrong value(s).",
                ErrorCode.InvalidConnectorInfo => "Connector information contains invalid or wrong value(s).",
                ErrorCode.InvalidPackageInfo => "Package information contains invalid or wrong value(s).",
                ErrorCode.InvalidOperationInfo => "Invalid operation information. (necessary property might be missing or blank)",
                ErrorCode.InvalidAttributeInfo => "Invalid attribute information. (necessary property might be missing or blank)",
                ErrorCode.ToolNotImplemented => "Specified tool is not implemented yet.",
                ErrorCode.ElementNotInDiagram => "Specified element is not in the diagram.",
                ErrorCode.NoMatchingItem => "There is no matched item in the model.",
                ErrorCode.ConnectorSourceNotFound => "Source element of the connector not found. The model may be inconsistent.",
                ErrorCode.CreateFailed => "Failed to create the specified target.",
                ErrorCode.UpdateFailed => "Failed to update the specified target.",
                ErrorCode.CreateOrUpdateFailed => "Failed to create or update the specified target.",
                ErrorCode.TargetLocked => "The target is locked.",
                ErrorCode.RootPackageContentForbidden => "Elements and diagrams cannot be created directly under the Root packages. " +
                    "Create a package under the root package, then add elements and diagrams.",
                ErrorCode.NameInvalid => "Specified name is invalid or does not exist.",
                ErrorCode.PathInvalid => "Specified path is invalid or does not exist.",
                ErrorCode.ParameterInvalid => "Specified parameter is invalid or parameter is not passed.",
                ErrorCode.BaselineInvalid => "Specified baseline ID is invalid or already applied.",
                ErrorCode.DiagramTypeUnsupported => "The target diagram type is not supported.",
                ErrorCode.OperationNotSupportedOnVersion => "This operation cannot be executed on the version 17.2.",
                ErrorCode.RequiredDataMissing => "Required data (parameter) is missing",
                ErrorCode.RootPackageDeleteForbidden => "The root package cannot be deleted.",
                ErrorCode.NoAssociationConnector => "No Association connector exists between the sender and receiver elements. " +
                    "Messages in Communication diagrams need an Association between the two elements. " +
                    "Create the Association first.",
                _ => "Internal error:",
            };
        }
    }

    // Miscellaneous data
    internal class JsonObject : Dictionary<string, object>
    {
        /// <summary>
        /// Null properties, such as the unused lists in ResultReport, are left out of the output.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public void SetValue(string name, object obj)
        {
            // Empty names and null values are ignored, so a key exists only when it has a value.
            if (name == "" || obj == null) return;
            base[name] = obj;
        }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this, options);
        }
    }
}
