/*
 * Handles every "Element.*" command and returns a JSON reply string. Creation and update run
 * through CreateOrUpdate, which sends each "elementInfo" entry through CreateOrUpdateOne: resolve
 * the owner, create or load the element, set its properties, action kind and style, save it, then
 * apply the diagram style, linked diagram, tagged values and classifier GUID. Each entry adds
 * success or failure lines to one ResultReport, and an exception in one entry does not stop the
 * rest. Linked-document import and export share ForEachElement, which gathers one message per
 * element id into a MessageCollector. ErrorMessages holds the last error that the report's
 * "FromLastError" calls read.
 */
using System;
using EA;
using System.IO;

namespace ModelQueries
{
    internal static class ElementCommands
    {
        /// <summary>
        /// Works in two passes. Commands that may run without a target element, or that take lists
        /// of ids, are handled first. Everything else needs a valid "elementID", or it fails with
        /// InvalidElementId before the second switch runs.
        /// </summary>
        public static string HandleElement(JsonRequest json)
        {
            string command = json.GetCommand();
            // Wraps both switches, so any exception, including one from a called command, becomes
            // a PrintError reply tagged with the command name.
            try
            {
                // Assigned only in the first switch's default branch; every other case returns,
                // which keeps it definitely assigned for the second switch.
                ModelElement element;
                switch (command)
                {
                    //elementが存在しない場合でもOKなものは先にここで処理する
                    case "Element.Create":
                        return CreateOrUpdate(json);
                    case "Element.Get":
                        return GetElements(json);
                    case "Element.Clone":
                        return CloneElements(json);
                    case "Element.GetLinkedDocument":
                        return GetLinkedDocuments(json);
                    case "Element.SetLinkedDocument":
                        return SetLinkedDocuments(json);

                    default:
                        element = new ModelElement(json.GetInt("elementID"));
                        if (!element.IsValid())
                        {
                            return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidElementId);
                        }
                        break;
                }

                // Unknown commands reach this switch only after the id check, so an unknown
                // command with a bad elementID replies InvalidElementId rather than
                // ToolNotImplemented.
                switch (command)
                {
                    case "Element.CreateAttribute":
                        return AttributeCommands.CreateOrUpdateAttributes(element, json);
                    case "Element.CreateOperation":
                        return OperationCommands.CreateOrUpdateOperations(element, json);

                    case "Element.FindInDiagram":
                        JsonObject result = new JsonObject();
                        // The key text, spaces included, is the exact name written into the reply.
                        result.SetValue("diagrams the element is used", element.DiagramsQuery());
                        return result.ToString();

                    case "Element.SelectInTree":
                        // Success is a reply holding an empty JSON object.
                        element.ShowInProjectView();
                        return new JsonObject().ToString();

                    default:
                        return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
                }
            }
            catch (Exception e)
            {
                return CommandUtil.PrintError("ElementCommands.Execute", command, e);
            }
        }

        private static string GetElements(JsonRequest json)
        {
            // Each id in "elementIDs" is turned into a ModelElement, tested with IsValid and, when
            // invalid, tied to InvalidElementId; each valid element gets eight keys written under
            // "elements".
            return CommandUtil.GetEach(json, "elementIDs", "elements", elementID => new ModelElement(elementID), element => element.IsValid(), ErrorMessages.ErrorCode.InvalidElementId, (element, jsonBuilder) =>
            {
                jsonBuilder.SetValue("properties", element);
                jsonBuilder.SetValue("connectors", element.ConnectorsQuery());
                jsonBuilder.SetValue("attributes", element.AttributesQuery());
                jsonBuilder.SetValue("operations", element.MethodsQuery());
                jsonBuilder.SetValue("owned diagrams", element.ChildrenQuery());
                jsonBuilder.SetValue("linked diagram", element.GetCompositeDiagram());
                jsonBuilder.SetValue("owned elements", element.ChildrenListQuery());
                jsonBuilder.SetValue("additional properties and Tagged values", element.GetTaggedValues());
            });
        }

        private static string CloneElements(JsonRequest json)
        {
            return CommandUtil.ProcessEach(json, "elementIDs", elementID => new ModelElement(elementID), element => element.IsValid(), ErrorMessages.ErrorCode.InvalidElementId, (element, report) =>
            {
                // A null clone is reported under the original's name and id using the last error;
                // a success names the copy with its source, for example "Pump (originalElementID =
                // 42)".
                ModelElement cloned = element.Clone();
                if (cloned != null)
                {
                    report.AddSuccess($"{cloned.Name} (originalElementID = {element.ElementId})", cloned.MetaType, cloned.ElementId);
                }
                else
                {
                    report.AddFailureFromLastError(element.Name, element.ElementId);
                }
            });
        }

        private static string GetLinkedDocuments(JsonRequest json)
        {
            // The folder is checked before any element is touched, so a bad path yields one
            // PathInvalid for the whole request.
            string folderPath = GetExistingFolder(json, "pathToExport");
            if (folderPath == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.PathInvalid);
            }

            return ForEachElement(json, element => element.SaveLinkedDocument(folderPath));
        }

        private static string SetLinkedDocuments(JsonRequest json)
        {
            string folderPath = GetExistingFolder(json, "pathToImport");
            if (folderPath == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.PathInvalid);
            }

            return ForEachElement(json, element => element.LoadLinkedDocument(folderPath));
        }

        /// <summary>
        /// Returns null both when the key is missing and when the folder does not exist, so callers
        /// report one PathInvalid for either case.
        /// </summary>
        private static string GetExistingFolder(JsonRequest json, string key)
        {
            string folderPath = json.GetString(key);
            if (folderPath == null || !Directory.Exists(folderPath))
            {
                return null;
            }

            return folderPath;
        }

        private static string ForEachElement(JsonRequest json, Func<ModelElement, string> func)
        {
            MessageCollector collector = new MessageCollector();
            
            foreach (JsonItem item in json.GetItems("elementIDs"))
            {
                // A null from GetInt becomes 0, which then goes through the same IsValid check as
                // any other id.
                int elementID = item.GetInt("") ?? 0;

                ModelElement element = new ModelElement(elementID);
                if (!element.IsValid())
                {
                    collector.AddPair($"elementID {elementID}", "invalid elementID");
                    continue;
                }

                // An empty string means success and is not recorded; invalid ids and failures are
                // noted per id while the loop goes on.
                string result = func(element);
                if (result != "")
                {
                    collector.AddPair($"elementID {elementID}", result);
                }
            }

            return collector.Flush(ErrorMessages.ErrorCode.InvalidElementId);
        }

        private static string CreateOrUpdate(JsonRequest json)
        {
            ResultReport report = new ResultReport();
            foreach (JsonItem elementInfo in json.GetItems("elementInfo"))
            {
                // Catching per entry keeps one failing entry from ending the batch; SetError comes
                // before AddFailureFromLastError so the report picks up this exception, and the
                // name may be null.
                try
                {
                    CreateOrUpdateOne(elementInfo, report);
                }
                catch (Exception e)
                {
                    Logger.WriteError("ElementCommands.CreateOrUpdate", e);
                    ErrorMessages.SetError(e);
                    report.AddFailureFromLastError(elementInfo["name"], elementInfo.GetInt("elementID"));
                }
            }

            return report.ToJson();
        }

        private static void CreateOrUpdateOne(JsonItem elementInfo, ResultReport report)
        {
            // A missing or zero elementID means "create"; any other value updates the existing
            // element with that id.
            int elementId = elementInfo.GetInt("elementID") ?? 0;
            string type = elementInfo["type"] ?? "Class";
            string name = elementInfo["name"];

            OwnerLookup owner;
            // Owner errors are checked first, so a bad owner fails the entry before any element is
            // created or loaded.
            ErrorMessages.ErrorCode? ownerError = ResolveOwner(elementInfo, elementId, out owner);
            if (ownerError != null)
            {
                report.AddFailureWithCode(name, ownerError.Value, elementId);
                return;
            }

            ModelElement element;
            if (elementId == 0)
            {
                // Creation needs a non-null name, so a missing name becomes empty; the update path
                // keeps null so ApplyProperties leaves the current name unchanged.
                element = CreateNewElement(name ?? "", type, owner, report);
            }
            else
            {
                element = LoadExistingElement(elementId, name, report);
            }
            // Both helpers have already written a failure line, so returning here avoids a second
            // report.
            if (element == null)
            {
                return;
            }

            // ApplyActionKind runs after ApplyProperties because it reads ClassifierId, which
            // ApplyProperties may just have set from "classifierID"; all three steps change the
            // element before Save.
            ApplyProperties(element, elementInfo, name, owner);
            string actionGuid = ApplyActionKind(element, type);
            int styleDiagramId = ApplyStyle(element, elementInfo);

            // A failed save ends the entry, since the later steps work on the stored element.
            if (!element.Save())
            {
                report.AddFailureFromLastError(element.Name, element.ElementId);
                return;
            }

            // The save itself succeeded here, so this failure line is added and processing
            // continues; one entry can then produce both failure lines and a success line.
            if (element.SaveError != null)
            {
                report.AddFailure($"{element.Name} (type/classifier)", element.SaveError, element.ElementId);
            }
            // ApplyStyle returns a nonzero id only when "style" named a specific diagram other
            // than 0 or -1.
            if (styleDiagramId != 0 && !element.ApplyDiagramAppearance(styleDiagramId))
            {
                report.AddFailureFromLastError($"{element.Name} (style)", element.ElementId);
            }
            // Skipped only when "linkedDiagramID" is absent; any given value, 0 included, is
            // passed to SetLinkedDiagram.
            int? linkedDiagramId = elementInfo.GetInt("linkedDiagramID");
            if (linkedDiagramId != null)
            {
                int diagramId = linkedDiagramId.Value;
                if (!element.SetLinkedDiagram(diagramId))
                {
                    report.AddFailureFromLastError($"{element.Name} (linkedDiagram)", element.ElementId);
                }
            }
            ApplyTaggedValues(element, elementInfo, report);

            // A GUID is returned only for a CallOperationAction whose classifier operation has a
            // method, and it is applied after the save.
            if (actionGuid != null)
            {
                element.UpdateClassifierGuid(actionGuid);
            }

            // Normalized before MetaType is read for the success line.
            element.NormalizeMetaType();
            report.AddSuccess(element.Name, element.MetaType, element.ElementId);
        }
        private static ErrorMessages.ErrorCode? ResolveOwner(JsonItem elementInfo, int elementId, out OwnerLookup owner)
        {
            // ZeroToNull makes an owningPackageID of 0 mean "no package"; the element id is not
            // converted, so 0 is excluded explicitly below.
            int? owningPackageId = NullableConverter.ZeroToNull(elementInfo.GetInt("owningPackageID"));
            int? owningElementId = elementInfo.GetInt("owningElementID");
            owner = new OwnerLookup()
            {
                OwningPackageId = owningPackageId,
                OwningElementId = owningElementId
            };

            // The package is checked before the owning element, so a bad package is what gets
            // reported when both are bad.
            if (owningPackageId != null)
            {
                owner.OwningPackage = new PackageEntry(owningPackageId);
                if (!owner.OwningPackage.HasData())
                {
                    return ErrorMessages.ErrorCode.InvalidPackageId;
                }
                // Elements cannot be created directly under a model root package, so that case
                // returns RootPackageContentForbidden.
                if (owner.OwningPackage.IsModelPackage())
                {
                    return ErrorMessages.ErrorCode.RootPackageContentForbidden;
                }
            }
            if (owningElementId != null && owningElementId != 0)
            {
                owner.OwningElement = new ModelElement(owningElementId);
                // The owner must exist and differ from the element itself; for example elementID 7
                // with owningElementID 7 gives InvalidElementId.
                if (!(owner.OwningElement.IsValid() && owningElementId != elementId))
                {
                    return ErrorMessages.ErrorCode.InvalidElementId;
                }
            }
            return null;
        }

        /// <summary>
        /// With an owning element, an existing child matching name and type is looked up rather
        /// than created. If none matches, the result is InvalidElementId. A new element is made
        /// only when just a package is given, and with no owner at all the result is InvalidPackageId.
        /// </summary>
        private static ModelElement CreateNewElement(string name, string type, OwnerLookup paramSet, ResultReport report)
        {

            ModelElement created = null;
            if (paramSet.OwningElement != null)
            {
                created = paramSet.OwningElement.FindChildElement(name, type);
                if (created == null)
                {
                    report.AddFailureWithCode(name, ErrorMessages.ErrorCode.InvalidElementId, 0);
                    return null;
                }
                // A found child takes its package from the owning element.
                created.PackageId = paramSet.OwningElement.PackageId;
            }
            else if (paramSet.OwningPackage != null)
            {
                created = paramSet.OwningPackage.CreateElement(name, type);
            }
            else
            {
                report.AddFailureWithCode(name, ErrorMessages.ErrorCode.InvalidPackageId, 0);
                return null;
            }
            // Both branches' results are checked; a null or invalid element is reported with the
            // last error and id 0.
            if (created == null || !created.IsValid())
            {
                report.AddFailureFromLastError(name, 0);
                return null;
            }
            return created;
        }

        private static ModelElement LoadExistingElement(int elementId, string name, ResultReport report)
        {
            ModelElement element = new ModelElement(elementId);
            if (!element.IsValid())
            {
                report.AddFailureWithCode(name, ErrorMessages.ErrorCode.InvalidElementId, elementId);
                return null;
            }

            return element;
        }

        private static void ApplyProperties(ModelElement element, JsonItem elementInfo, string name, OwnerLookup owner)
        {
            // Each field uses ??, so absent keys keep the current value, but an empty string is
            // not null and does overwrite; "alias": "" clears the alias.
            element.Name = name ?? element.Name;
            element.Alias = elementInfo["alias"] ?? element.Alias;
            // When IsRequirement is true the description is not written here; ApplyTaggedValues
            // puts it into the "text" property instead.
            if (!element.IsRequirement()) //Memo以外の場合(Memoの場合はname=textのようにEA側で設定されるため)
            {
                element.Description = TextNormalizer.NormalizeNewLines(elementInfo["description"]) ?? element.Description;
            }

            // Precedence is the explicit package id, then the owning element's package, then the
            // current one; with no owningPackageID and an owner element in package 3, PackageId
            // becomes 3.
            element.PackageId = owner.OwningPackageId ?? owner.OwningElement?.PackageId ?? element.PackageId;
            // An explicit owningElementID of 0 is assigned as is, since only null falls back to
            // the current parent.
            element.ParentId = owner.OwningElementId ?? element.ParentId;
            element.ClassifierId = elementInfo.GetInt("classifierID") ?? element.ClassifierId;
            element.Stereotypes = elementInfo["stereotypes"] ?? element.Stereotypes;
            element.Multiplicity = elementInfo["multiplicity"] ?? element.Multiplicity;
        }

        private static string ApplyActionKind(ModelElement element, string type)
        {
            // Either the stored metatype or the requested type triggers this, so an existing
            // CallBehaviorAction is still handled when "type" defaulted to "Class".
            if (element.MetaType == "CallBehaviorAction" || type == "CallBehaviorAction")
            {
                element.SetAsAction("CallBehavior");
                // The classifier is kept only if it names a valid element whose MetaType is
                // "Activity"; otherwise it is cleared.
                ModelElement behavior = new ModelElement(element.ClassifierId);
                if (!behavior.IsValid() || behavior.MetaType != "Activity")
                {
                    element.ClassifierId = null;
                }
                return null;
            }
            else if (element.MetaType == "CallOperationAction" || type == "CallOperationAction")
            {
                element.SetAsAction("CallOperation");
                // A null classifier id is looked up as 0; the classifier id is always cleared, and
                // the operation's GUID is handed back to be applied after the save.
                Operation classifier = new Operation(element.ClassifierId ?? 0);
                string actionGuid = classifier.HasMethod() ? classifier.GetGuid() : null;
                element.ClassifierId = null;
                return actionGuid;
            }
            return null; //変更するAction種別がない場合
        }

        private static int ApplyStyle(ModelElement element, JsonItem elementInfo)
        {
            // A missing or unreadable "style" leaves the appearance unchanged and returns 0.
            JsonItem style = elementInfo.GetObject("style");
            if (!style.IsValid) //null or エラー
            {
                return 0;
            }

            // A missing diagramID becomes 0, and BuildElementStyle gets true only for 0; for
            // diagramID 12 the style is merged and 12 is returned, to be applied after the save.
            int diagramId = style.GetInt("diagramID") ?? 0;
            element.MergeAppearance(StyleMapper.BuildElementStyle(style, diagramId == 0));
            if (diagramId == 0 || diagramId == -1) //diagramIDが省略された場合は他のダイアグラムは見ない
            {
                element.ApplyAppearance(); //今回更新しなかった装飾を消す。Memoはテキストの更新に影響するので注意して使うこと。
                return 0;
            }
            return diagramId;
        }

        private static void ApplyTaggedValues(ModelElement element, JsonItem elementInfo, ResultReport report) 
        {
            // Stays false unless a "text" tagged value was handled, which suppresses the
            // description fallback after the loop.
            bool textSet = false; //text=がjson内にある or MemoのdescriptionからEA仕様の"text"を設定済み -> 追加では不要
            foreach (JsonItem taggedValue in elementInfo.GetItems("taggedValues"))
            {
                // "text" is written as a property with a "Memo::" prefix on its value instead of
                // going through CreateTaggedValue.
                if (taggedValue["name"] == "text") //EA 16対応
                {
                    if (!element.SetProperty("text", "Memo::" + taggedValue["value"]))
                    {
                        report.AddTaggedFailure(element.Name, "text", element.ElementId);
                    }
                    textSet = true;
                }
                else if (!element.SetProperty(CommandUtil.CreateTaggedValue(taggedValue)))
                {
                    // A failed tag gets its own failure line, and the remaining tags are still
                    // applied.
                    report.AddTaggedFailure(element.Name, taggedValue["name"], element.ElementId);
                }
            }

            // The conditions short-circuit, so SetProperty runs only for an IsRequirement element
            // that got no "text" tag but has a description, which is then stored with the "Memo::"
            // prefix.
            if (!textSet && element.IsRequirement() && elementInfo["description"] != null && !element.SetProperty("text", "Memo::" + elementInfo["description"]))
            {
                report.AddTaggedFailure(element.Name, "text", element.ElementId);
            }
        }

        /// <summary>
        /// Carries the raw owner ids and their resolved objects from ResolveOwner to
        /// CreateNewElement and ApplyProperties; each object stays null when its id was not given.
        /// </summary>
        private class OwnerLookup
        {
            public int? OwningPackageId;
            public PackageEntry OwningPackage;
            public int? OwningElementId;
            public ModelElement OwningElement;
        }
    }
}
