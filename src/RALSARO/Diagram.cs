/*
 * Wraps one EA diagram as a serializable object and runs the JSON diagram commands against it. An
 * instance is built from a GUID, an ID, compact JSON info, a new entry added to a diagram
 * collection, or an existing EA.Diagram. Every path that has a live EA object goes through
 * HandleEADiagram, which copies the EA values into the properties and normalizes Type through
 * CleanUpMetaType. ExecuteCommand is the entry point: Diagram.Create goes to VerifyDiagram, a
 * single diagramID runs one per-diagram action, and a diagramIDs array runs Get, Open or Reload on
 * each diagram and collects the results. The placement, removal and connector-visibility actions
 * call Save first and Reload last, so changes made through the object model show up on screen.
 */
using EA;
using RALSARO.AutoLayout;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace RALSARO
{

    /// <summary>
    /// The properties are a snapshot taken when the object is loaded, and their JsonPropertyName
    /// attributes set the output keys. Only Update writes them back to EA, and it writes only Name,
    /// Notes, PackageID, ParentID and the style string.
    /// </summary>
    class Diagram
    {
        #region Properties
        [System.Text.Json.Serialization.JsonPropertyName("diagramID")]
        public int DiagramID { get; set; } = 0;

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Only this class sets Type. HandleEADiagram fills it from the user diagram type lookup,
        /// and CleanUpMetaType then maps EA names such as Logical to JSON names such as Class.
        /// CleanUpMetaType may also replace it with the type named in an MDGDgm style entry.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get; private set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string? Notes { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("owning PackageID")]
        public int PackageID { get; set; } = 0;

        /// <summary>
        /// Null means there is no owning element, and Update writes null as 0. It is filled through
        /// Desktop.FormatID both from EA and from JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("owning ElementID")]
        public int? ParentID { get; set; } = null;

        [System.Text.Json.Serialization.JsonPropertyName("created date/time")]
        public DateTime CreatedDate { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("last modified date/time")]
        public DateTime ModifiedDate { get; set; }
        #endregion

        /// <summary>
        /// Holds the raw EA diagram type and is kept out of the JSON. Code compares it with EA
        /// names such as Sequence, Statechart and Activity, whereas Type holds the translated name.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string MetaType { get; set; } = "";

        /// <summary>
        /// Stays null when the object was built from JSON or when loading failed. Most members then
        /// return early, or return null or an empty result.
        /// </summary>
        EA.Diagram? mjEADiagram = null;
        /// <summary>
        /// Set when the style string contains SF=1. GetSummaryOfElements then drops the diagram's
        /// owning element from the element summary.
        /// </summary>
        private bool isStructureDiagram = false;

        /// <summary>
        /// Used as the key for image export and for the EA auto layout call.
        /// </summary>
        string mjDiagramGUID = "";

        /// <summary>
        /// Copy of the EA StyleEx string. AddStyleSetting appends to it, and Update writes it back
        /// to EA.
        /// </summary>
        string mjStyle = "";

        #region Constructors
        /// <summary>
        /// Any exception is logged and the properties keep their defaults. DiagramID then stays 0,
        /// so Exists returns false.
        /// </summary>
        public Diagram(string inDiagramGUID)
        {
            try
            {
                mjEADiagram = (EA.Diagram)am.sw.GetDiagramByGuid(inDiagramGUID);
                HandleEADiagram(false);
            }
            catch (Exception e)
            {
                Logger.WriteError("Diagram(guid)", e);
            }
        }

        /// <summary>
        /// A null ID leaves every default in place, so Exists returns false.
        /// </summary>
        public Diagram(int? inDiagramID)
        {
            if (inDiagramID == null) return;
            LoadDiagramFromID((int)inDiagramID);
        }

        /// <summary>
        /// Builds the object from compact keys without an EA object, so mjEADiagram stays null.
        /// MetaType is copied before CleanUpMetaType runs, so it keeps the untranslated TP value
        /// while Type gets the JSON name and the style flags.
        /// </summary>
        public Diagram(JsonInfo? inInfo)
        {
            if (inInfo == null) return; // broken JSON, missing required parameter 'diagramID'

            Name = inInfo.ReadString("NM", "");
            Type = inInfo.ReadString("TP", "");
            MetaType = Type;
            Notes = Desktop.FormatNotes(inInfo.ReadString("NT", ""));
            DiagramID = inInfo.ReadInt("DID", 0);
            PackageID = inInfo.ReadInt("PC", 0);
            ParentID = Desktop.FormatID(inInfo.ReadString("PID", ""));
            CreatedDate = DateTime.Parse(inInfo.ReadString("CD", ""));
            ModifiedDate = DateTime.Parse(inInfo.ReadString("MD", ""));
            mjDiagramGUID = inInfo.ReadString("GID", "");
            mjStyle = inInfo.ReadString("SE", "");
            CleanUpMetaType();
        }

        /// <summary>
        /// Creates a new diagram in the given collection and saves it at once through
        /// HandleEADiagram(true), so that EA assigns the IDs that are then copied back. For
        /// example, "[Class]" is cleaned to "Class" and added as metatype "Logical".
        /// </summary>
        public Diagram(EA.Collection diagramCollection, string inType)
        {
            // inType must not be null, because it is cleaned before the collection null check.
            inType = inType.Replace("[", "").Replace("]", "").Replace("'", ""); // incase this gets called from outside Create
            if (diagramCollection == null) return;

            // clean up inType (should really be done by the json function)
            string inMetaType;
            // These cases are the reverse of CleanUpMetaType's mapping for Logical and Statechart.
            // They also add the SysML names, which CleanUpMetaType has no reverse for.
            switch (inType)
            {
                case "Class": inMetaType = "Logical"; break;
                case "State Machine": inMetaType = "Statechart"; break;
                case "SysML_Requirement": inMetaType = "SysML1.4::Requirement"; break;
                case "SysML_BlockDefinition": inMetaType = "SysML1.4::BlockDefinition"; break;
                default: inMetaType = inType; break;
            }

            mjEADiagram = diagramCollection.AddNew("", inMetaType);

            HandleEADiagram(true);

            // The background colour is only appended to mjStyle here. It reaches EA only when
            // Update later writes StyleEx.
            if (inType == "BPMN2.0::Business Process")
                AddStyleSetting($";BackColor={Desktop.NumberBGR(0x00FFEAC4)};");  // light blue: "#c4eaff"
        }

        /// <summary>
        /// Wraps a diagram that is already loaded, without saving it.
        /// </summary>
        public Diagram(EA.Diagram inEADiagram)
        {
            if (inEADiagram == null) return;
            mjEADiagram = inEADiagram;
            HandleEADiagram(false);
        }

        /// <summary>
        /// An ID of 0 is treated as no diagram. Lookup failures are logged and leave the defaults,
        /// so DiagramID stays 0.
        /// </summary>
        private void LoadDiagramFromID(int diagramID)
        {
            if (diagramID == 0) return;
            try
            {
                mjEADiagram = am.sw.GetDiagramByID(diagramID);
                HandleEADiagram(false);
            }
            catch (Exception e)
            {
                Logger.WriteError("Diagram(id)", e);
            }
        }

        /// <summary>
        /// On an exception it returns an instance built from ID 0, which reports Exists() as false.
        /// </summary>
        public static Diagram GetCurrentDiagram()
        {
            try
            {
                return new(am.sw.GetCurrentDiagram());
            }
            catch (Exception e)
            {
#pragma warning disable CS8604 // should never get a null here
                Logger.WriteError("GetCurrentDiagram", e);
                return new Diagram(0);
#pragma warning restore CS8604
            }
        }
        #endregion

        /// <summary>
        /// Depends only on DiagramID being non-zero. An instance built from JSON with a non-zero
        /// DID counts as existing even though it has no EA object.
        /// </summary>
        public bool Exists()
        {
            return DiagramID != 0;
        }

        /// <summary>
        /// Returns null when there is no EA object.
        /// </summary>
        public EA.Collection? GetDiagramObjects()
        {
            return mjEADiagram?.DiagramObjects;
        }

        /// <summary>
        /// Returns null when there is no EA object.
        /// </summary>
        public EA.Collection? GetDiagramLinks()
        {
            return mjEADiagram?.DiagramLinks;
        }

        #region HandleEADiagram
        /// <summary>
        /// save is true only when the diagram was just added to a collection. Its Update is what
        /// persists the new diagram before the IDs, dates and GUID are read back.
        /// </summary>
        private void HandleEADiagram(bool save)
        {
            if (mjEADiagram == null) return;

            if (save)
            {
                // Requirement diagrams are created with their tags shown.
                if (mjEADiagram.MetaType == "SysML1.4::Requirement") mjEADiagram.ExtendedStyle = "ShowTags=1;";
                mjEADiagram.Update();
            }

            // copy EA-diagram values into our object
            Name = mjEADiagram.Name;
            MetaType = mjEADiagram.Type;
            // If the user type lookup finds nothing, it returns "" and Type falls back to the raw
            // EA type.
            Type = am.GetUserDiagramType(mjEADiagram.MetaType, true);
            if (Type == "") Type = MetaType;

            Notes = Desktop.FormatNotes(mjEADiagram.Notes);
            DiagramID = mjEADiagram.DiagramID;
            PackageID = mjEADiagram.PackageID;
            ParentID = Desktop.FormatID(mjEADiagram.ParentID);
            CreatedDate = mjEADiagram.CreatedDate;
            ModifiedDate = mjEADiagram.ModifiedDate;
            mjDiagramGUID = mjEADiagram.DiagramGUID;
            mjStyle = mjEADiagram.StyleEx;
            // Must run after mjStyle is assigned, because CleanUpMetaType reads the style flags
            // from it.
            CleanUpMetaType();
        }

        /// <summary>
        /// Appends raw text, so the caller must supply the ';' delimiters, as in ";BackColor=...;".
        /// </summary>
        public void AddStyleSetting(string inSetting)
        {
            mjStyle += inSetting;
        }

        /// <summary>
        /// Pushes the editable fields to EA and logs whether this was an edit or a first save. It
        /// then copies back DiagramID, because a newly saved diagram gets its ID during Update.
        /// Failures are logged, recorded with Language.SetError and returned as false.
        /// </summary>
        private bool Update()
        {
            if (mjEADiagram == null) return false;
            try
            {
                // Evaluated before Update, because a new diagram's ID is 0 until it has been
                // saved.
                bool update = mjEADiagram.DiagramID != 0;

                mjEADiagram.Name = Name;
                mjEADiagram.Notes = Notes;
                mjEADiagram.PackageID = PackageID;
                mjEADiagram.ParentID = ParentID ?? 0;
                mjEADiagram.StyleEx = mjStyle;
                bool success = mjEADiagram.Update();
                ApiLog.Write_to_API_log("Diagram", mjEADiagram.DiagramID, update);
                DiagramID = mjEADiagram.DiagramID;
                return success;
            }
            catch (Exception e)
            {
                Logger.WriteError("Diagram.Update", e);
                Language.SetError(e);
                return false;
            }
        }

        /// <summary>
        /// First maps the EA type name to its JSON name, then scans the ';'-separated style for
        /// flags. For example, the style "SF=1;MDGDgm=X::Y" marks the diagram as a structure
        /// diagram and replaces Type with the lookup result for "X::Y", but only if that lookup is
        /// non-empty. When there are several MDGDgm entries, the last one that resolves wins.
        /// </summary>
        private void CleanUpMetaType()
        {
            string cleanMetaType;
            switch (Type) // Map to official JSON translation
            {
                case "Logical": cleanMetaType = "Class"; break;
                case "Statechart": cleanMetaType = "State Machine"; break;
                case "Collaboration": cleanMetaType = "Communication"; break; // Seems inconsistent in Sparx EA
                default: cleanMetaType = Type; break;
            }
            Type = cleanMetaType;

            string[] styles = mjStyle.Split(';');
            foreach (string style in styles)
            {
                if (style == "SF=1") isStructureDiagram = true;
                else if (style.StartsWith("MDGDgm="))
                {
                    // Split('=')[1] takes only the text between the first and second '='.
                    string tmpType = am.GetUserDiagramType(style.Split('=')[1], true);
                    Type = tmpType != "" ? tmpType : Type;
                }
            }
        }

        /// <summary>
        /// Opens the diagram by its current DiagramID.
        /// </summary>
        private void OpenDiagram()
        {
            am.sw.OpenDiagram(DiagramID);
        }
        /// <summary>
        /// Closes the diagram by its current DiagramID.
        /// </summary>
        private void CloseDiagram()
        {
            am.sw.CloseDiagram(DiagramID);
        }

        /// <summary>
        /// Called before the edits in PlaceElements, RemoveElements and ChangeConnectorVisibility,
        /// and between open and close in LayoutDiagram.
        /// </summary>
        public void Save()
        {
            am.sw.SaveDiagram(DiagramID);
            mjEADiagram?.DiagramObjects.Refresh(); // needed when we update layout in code and then open the diagram >> The modified positions are not shown
        }

        public void Reload()
        {
            // Sequence diagrams have their messages reordered before the reload, so the reload
            // shows the new order.
            if (MetaType == "Sequence") mjEADiagram?.ReorderMessages();
            am.sw.ReloadDiagram(DiagramID);
        }
        #endregion // HandleEADiagram

        #region Get diagram content
        /// <summary>
        /// Loads every element that has a diagram object on this diagram through a SQL join
        /// fragment, and attaches each element's bounding box. On a structure diagram, the item
        /// that is the parent element or belongs to the owning package is left out. That item is
        /// removed after the loop rather than inside it, so the collection is not changed while it
        /// is being enumerated.
        /// </summary>
        private ElementList GetSummaryOfElements()
        {
            string query = $"INNER JOIN t_diagramobjects d ON o.Object_ID = d.Object_ID WHERE d.Diagram_ID = {DiagramID}";
            ElementList objSummary = new(query);

            Element? owningElementItem = null;
            foreach (Element item in objSummary)
            {
                if (isStructureDiagram && (item.ElementID == (ParentID ?? 0) || item.ThisPackageID(PackageID)))
                {
                    owningElementItem = item;
                    continue;
                }
                item.BBox = GetDiagramObjectBBoxByElementID(item.ElementID);
            }
            // If several items match, only the last one found is removed.
            if (owningElementItem != null) objSummary.Remove(owningElementItem);

            return objSummary;
        }

        /// <summary>
        /// Converts EA's coordinates, where top and bottom are negative going down, into a positive
        /// y with width and height. For example, left 10, right 110, top -20 and bottom -70 give x
        /// 10, y 20, width 100 and height 50. A missing object or any exception gives null.
        /// </summary>
        private DiagramObjectBBoxInfo? GetDiagramObjectBBoxByElementID(int inElementID)
        {
            try
            {
                if (mjEADiagram == null) return null;
                EA.DiagramObject diaObject = mjEADiagram.GetDiagramObjectByID(inElementID, "");
                if (diaObject == null) return null;
                return new DiagramObjectBBoxInfo { x = diaObject.left, y = -diaObject.top, width = diaObject.right - diaObject.left, height = diaObject.top - diaObject.bottom };
            }
            catch { return null; }
        }

        /// <summary>
        /// Starts from the IDs of the links on this diagram that are not hidden, and builds the
        /// connector summary from those IDs while leaving out Sequence connectors.
        /// </summary>
        private ConnectorList GetSummaryOfConnectors()
        {
            if (mjEADiagram == null) return new ConnectorList("");

            // The comma delimiter matters, because the list's text is placed straight into the SQL
            // IN clause below.
            DistinctIntList visibleConnectorIDs = new("", ',');
            foreach (EA.DiagramLink diaLink in mjEADiagram.DiagramLinks)
                if (diaLink.IsHidden == false) visibleConnectorIDs.Add(diaLink.ConnectorID);

            // When the style contains DLKO=1, the IDs returned by the query for connectors without
            // a link row on this diagram are taken out of the visible set.
            if (mjEADiagram.StyleEx.Contains("DLKO=1")) // All connectors are hidden
            {
                PackageList parents = new($"SELECT c.Connector_ID AS CID FROM t_connector c WHERE NOT EXISTS (SELECT 1 FROM t_diagramlinks dl WHERE dl.DiagramID = {DiagramID} AND dl.ConnectorID = c.Connector_ID)");
                if (parents.IsNotEmpty())
                {
                    DistinctIntList hiddenConnectorIDs = parents.ToDistinctIntList();
                    visibleConnectorIDs.Remove(hiddenConnectorIDs);
                }
            }

            // Returning early avoids building an IN () clause with nothing in it.
            if (visibleConnectorIDs.Count == 0) return new ConnectorList("");

            return new ConnectorList($"WHERE  NOT c.Connector_Type = 'Sequence' AND c.Connector_ID IN ({visibleConnectorIDs})");
        }

        /// <summary>
        /// Returns the colour and width of the first link for this connector. It returns null if
        /// there is no such link or the style is empty.
        /// </summary>
        public DiagramLinkStyle? GetDiagramLinkStyleByConnectorID(int inConnectorID)
        {
            if (mjEADiagram == null) return null;
            foreach (EA.DiagramLink link in mjEADiagram.DiagramLinks)
            {
                if (link.ConnectorID == inConnectorID)
                {
                    DiagramLinkStyle linkStyle = new(link.LineColor, link.LineWidth, false);
                    if (linkStyle.IsEmpty()) return null;
                    return linkStyle;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the style of the first diagram object for this element. It returns null if there
        /// is no such object or its style is empty.
        /// </summary>
        public DiagramObjectStyle? GetDiagramObjectStyleByElementID(int inElementID) // getting the style of the DiagramObject
        {
            if (mjEADiagram == null) return null;
            foreach (EA.DiagramObject diaObject in mjEADiagram.DiagramObjects)
            {
                if (diaObject.ElementID == inElementID)
                {
                    DiagramObjectStyle diaObjectStyle = new DiagramObjectStyle(diaObject.Style);
                    if (diaObjectStyle.IsEmpty()) return null;
                    return diaObjectStyle;
                }
            }
            return null;
        }

        /// <summary>
        /// Changes only the first diagram object for this element. It does nothing, and reports
        /// nothing, when the element is not on the diagram.
        /// </summary>
        public void SetNodeStyle(Element inNodeStyleInfo)
        {
            if (mjEADiagram == null) return;
            foreach (EA.DiagramObject diagramObject in mjEADiagram.DiagramObjects)
            {
                if (diagramObject.ElementID == inNodeStyleInfo.ElementID)
                {
                    // new values that are null keep the current value
                    diagramObject.BorderColor = inNodeStyleInfo.Style?.BorderColor?.GetInt() ?? diagramObject.BorderColor;
                    diagramObject.FontColor = inNodeStyleInfo.Style?.FontColor?.GetInt() ?? diagramObject.FontColor;
                    diagramObject.BackgroundColor = inNodeStyleInfo.Style?.BackgroundColor?.GetInt() ?? diagramObject.BackgroundColor;
                    diagramObject.BorderLineWidth = inNodeStyleInfo.Style?.LineWidthInfo?.LineWidth ?? diagramObject.BorderLineWidth;
                    diagramObject.Update();
                    return;
                }
            }
        }

        /// <summary>
        /// Changes only the first link for this connector. It does nothing when the connector is
        /// not on the diagram.
        /// </summary>
        public void SetEdgeStyle(EdgeStyleInfo inEdgeStyleInfo)
        {
            if (mjEADiagram == null) return;
            foreach (EA.DiagramLink diagramLink in mjEADiagram.DiagramLinks)
            {
                if (diagramLink.ConnectorID == inEdgeStyleInfo.ConnectorID)
                {
                    // new values that are null keep the current value
                    diagramLink.LineColor = inEdgeStyleInfo.Style?.LineColor?.GetInt() ?? diagramLink.LineColor;
                    diagramLink.LineWidth = inEdgeStyleInfo.Style?.LineWidthInfo?.LineWidth ?? diagramLink.LineWidth;
                    diagramLink.Update();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null unless the fragment's AreMessagesInBroken check is true, so diagrams
        /// without such messages give a null entry in the Diagram.Get output.
        /// </summary>
        private Fragment? GetSendRcvMessages()
        {
            Fragment fragment = new(DiagramID);
            if (!fragment.AreMessagesInBroken()) return null;
            return fragment;
        }
        #endregion // Get diagram content

        #region Diagram actions
        /// <summary>
        /// Exports the diagram as a PNG next to a temp file name, reads it back as Base64, deletes
        /// both files and returns the data prefixed with "[image]". Path.GetTempFileName itself
        /// creates an empty file, which is why tempName is deleted as well. Errors return the
        /// unexpected-error text followed by the exception message.
        /// </summary>
        private string GetDiagramImage()
        {
            try
            {
                // The diagram is closed afterwards only when Main.OpenDiagramIDs exists and does
                // not list it.
                bool reOpen = Main.OpenDiagramIDs != null && !Main.OpenDiagramIDs.Contains(DiagramID);
                string tempName = Path.GetTempFileName();
                string prevPNG = tempName + ".png";
                am.sw.GetProjectInterface().PutDiagramImageToFile(mjDiagramGUID, prevPNG, 1);
                string image = Convert.ToBase64String(File.ReadAllBytes(prevPNG));
                File.Delete(prevPNG);
                File.Delete(tempName);
                if (reOpen) CloseDiagram();
                return "[image]" + image;
            }
            catch (Exception e)
            {
                return Language.ErrorMessage(Language.ErrorCode.UnexpectedError) + e.Message;
            }
        }

        /// <summary>
        /// An empty string means success, and a null elementID counts as success.
        /// </summary>
        private string? SelectElement(int? inElementID)
        {
            if (inElementID == null) return "";
            if (mjEADiagram == null)
                LoadDiagramFromID(DiagramID);
            if (mjEADiagram.FindElementInDiagram((int)inElementID)) return "";
            return Language.ErrorMessage(Language.ErrorCode.ElementNotInDiagram);
        }

        /// <summary>
        /// Moves or resizes the diagram object for an element. A new object is created only when x,
        /// y, width and height are all given. An existing object keeps its current size where width
        /// or height is missing. For example, an object with left 10 and right 110 that is placed
        /// at x 50 with no width gets left 50 and right 150. The width is measured before left
        /// moves.
        /// </summary>
        private void PlaceElement(int? inElementID, int? inX, int? inY, int? inWidth, int? inHeight, string inStyle)
        {
            if (inElementID == null) return; // broken JSON
            if (mjEADiagram == null)
                LoadDiagramFromID(DiagramID);

            // In EA y=top and y=bottom are negative!
            if (inY != null && inY > 0) inY = -inY;

            // if the element is not already on the diagram, create it
            EA.DiagramObject? diaObject = mjEADiagram.GetDiagramObjectByID((int)inElementID, "");

            if (diaObject == null)
            {
                // Without a full rectangle a new object is not created, and the call silently does
                // nothing.
                if (inX == null || inY == null || inWidth == null || inHeight == null) return;
                diaObject = mjEADiagram.DiagramObjects.AddNew("", "");
            }

            inWidth = inWidth ?? diaObject.right - diaObject.left;
            inHeight = inHeight ?? diaObject.top - diaObject.bottom;

            try
            {
                diaObject.ElementID = (int)inElementID;
                if (inX != null) diaObject.left = (int)(inX);
                if (inY != null) diaObject.top = (int)(inY);
                diaObject.right = diaObject.left + (int)(inWidth != null ? inWidth : 100);
                diaObject.bottom = diaObject.top - (int)(inHeight != null ? inHeight : 50);
                // Merges the requested style keys into the object's current style instead of
                // replacing it.
                diaObject.Style = SetDiagramObjectStyle(diaObject.Style, inStyle);
                diaObject.Update();
            }
            catch (Exception e)
            {
                // Failures are only logged. The caller still goes on to the next placement.
                Logger.WriteError("Diagram.PlaceElement", e);
            }
        }

        /// <summary>
        /// Merges key=value entries into a ';'-delimited style, and ignores entries that have no
        /// '='. For example, the original "BCol=1;VPartition=0" with "VPartition=1;" becomes
        /// "BCol=1;VPartition=1", because the old VPartition entry is removed and the new one is
        /// appended.
        /// </summary>
        private string SetDiagramObjectStyle(string inOriginalStyle, string inNewPartialStyle)
        {
            DelimList newStyle = new(inOriginalStyle, ';');
            DelimList newPartialStyle = new DelimList(inNewPartialStyle, ';');

            foreach (string style in newPartialStyle)
            {
                if (style.Contains("="))
                {
                    string[] splitstyle = style.Split('=');

                    foreach (string existingstyle in newStyle)
                    {
                        if (existingstyle.StartsWith(splitstyle[0] + "="))
                        {
                            newStyle.Remove(existingstyle);
                            // The break right after Remove ends the enumeration, so the list is
                            // not enumerated again after being changed.
                            break;
                        }
                    }
                    newStyle.Add(style);

                }
            }
            return newStyle.ToString();
        }

        #region Arrange and resize elements
        /// <summary>
        /// Opens, saves and closes the diagram so its current state is stored before EA's auto
        /// layout runs on the GUID. Statechart and Activity diagrams use a different layout style
        /// value.
        /// </summary>
        private void LayoutDiagram()
        {
            OpenDiagram();
            Save();
            CloseDiagram();

            int layoutStyle = 65536;
            if (MetaType == "Statechart" || MetaType == "Activity") layoutStyle = 131072;

            am.sw.GetProjectInterface().LayoutDiagramEx(mjDiagramGUID, layoutStyle, 4, 30, 30, false);
        }
        #endregion Arrange and resize elements

        #endregion Diagram actions

        #region Command functions
        /// <summary>
        /// Returns a JSON string on success, and an error message string or "" otherwise.
        /// Diagram.Create is handled before the diagramID check, because it may not have an ID yet.
        /// In the diagramIDs form, one missing diagram or an unknown command aborts the whole batch
        /// and discards any results collected so far. Exceptions are logged and returned as the
        /// unexpected-error text followed by the message.
        /// </summary>
        public static string? ExecuteCommand(JsonInfo inCommandInfo)
        {
            string commandName = inCommandInfo.GetCommand();
            JsonInfo outInfo = new(null);

            try
            {
                switch (commandName)
                {
                    case "Diagram.Create":
                        return VerifyDiagram(inCommandInfo);
                }

                // A diagramID is given
                if (inCommandInfo.ReadInfo("diagramID") != null)
                {
                    Diagram diagram = new(inCommandInfo.ReadInt("diagramID"));
                    if (!diagram.Exists()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotFound);

                    switch (commandName)
                    {
                        case "Diagram.GetImage":
                            return diagram.GetDiagramImage();

                        case "Diagram.PlaceElement":
                            return diagram.PlaceElements(inCommandInfo);

                        case "Diagram.SelectElement":
                            return diagram.SelectElement(inCommandInfo.ReadInt("elementID"));

                        case "Diagram.RemoveElement":
                            return diagram.RemoveElements(inCommandInfo);

                        // Runs EA's auto layout first and then Arranger on the result. Sequence
                        // diagrams are refused.
                        case "Diagram.Layout":
                            if (diagram.MetaType == "Sequence") return Language.ErrorMessage(Language.ErrorCode.DiagramTypeNotSupported);
                            diagram.LayoutDiagram();
                            diagram.Layout();
                            break;

                        case "Diagram.LayoutConnectors":
                            if (!diagram.CanLayoutConnectors()) return Language.ErrorMessage(Language.ErrorCode.DiagramTypeNotSupported);
                            diagram.Layout();
                            break;

                        case "Diagram.ChangeConnectorsVisibility":
                            if (diagram.MetaType == "Sequence") return Language.ErrorMessage(Language.ErrorCode.DiagramTypeNotSupported);
                            return diagram.ChangeConnectorVisibility(inCommandInfo);

                        default:
                            return Language.ErrorMessage(Language.ErrorCode.UnknownCommand);
                    }
                    // Layout and LayoutConnectors fall through to here and return an empty JSON
                    // object.
                    return outInfo.ToString();
                }

                // No diagramID is given
                List<JsonInfo?> diagramList = new();
                // Each array entry is read as a bare integer with an empty key.
                foreach (JsonItem diagramID in inCommandInfo.ReadItemArray("diagramIDs"))
                {
                    Diagram diagram = new(diagramID.ReadInt(""));
                    if (!diagram.Exists()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotFound);
                    JsonInfo diagramInfo = new(null);

                    switch (commandName)
                    {
                        case "Diagram.Get":
                            // The Get result combines the diagram's own properties with the
                            // element, connector and sequence message summaries.
                            diagramInfo.Add("Properties", diagram);
                            diagramInfo.Add("Summary of elements", diagram.GetSummaryOfElements());
                            diagramInfo.Add("Summary of connectors", diagram.GetSummaryOfConnectors());
                            diagramInfo.Add("Sequence messages", diagram.GetSendRcvMessages());
                            break;
                        case "Diagram.Open":
                            diagram.OpenDiagram();
                            diagramInfo.Add("Opened diagramID", diagram.DiagramID);
                            break;
                        case "Diagram.Reload":
                            diagram.Reload();
                            diagramInfo.Add("Reloaded diagramID", diagram.DiagramID);
                            break;

                        default:
                            return Language.ErrorMessage(Language.ErrorCode.UnknownCommand);
                    }
                    diagramList.Add(diagramInfo);
                }
                outInfo.Add("Diagrams", diagramList);
                return outInfo.ToString();
            }
            catch (Exception e)
            {
                Logger.WriteError("Diagram.ExecuteCommand", commandName + ": " + e.Message);
                return Language.ErrorMessage(Language.ErrorCode.UnexpectedError) + e.Message;
            }
        }

        #region PlaceElement
        /// <summary>
        /// Saves, places each requested element, then refreshes the objects and renumbers their
        /// Sequence values from 1 upward, in the order SortedIntList gives when keyed by area. Only
        /// objects whose Sequence has changed are updated. It finishes with a Reload.
        /// </summary>
        private string PlaceElements(JsonInfo inCommandInfo)
        {
            if (mjEADiagram == null) return Language.ErrorMessage(Language.ErrorCode.UnexpectedError);
            Save();
            foreach (JsonItem item in inCommandInfo.ReadItemArray("elementPlacements"))
            {
                string style = "";
                // The style is a comma list whose tokens may be quoted. For example,
                // "'VerticalPartition'" becomes "VPartition=1;", and unknown tokens are ignored.
                if (item.ReadString("style") != null)
                {
                    foreach (string s in new DelimList(item.ReadString("style"), ','))
                    {
                        switch (s.Trim('\''))
                        {
                            case "VerticalPartition":
                                style += "VPartition=1;"; // EA considers vertical as 1 ... odd
                                break;
                            case "HorizontalPartition":
                                style += "VPartition=0;"; // EA considers horzontal as 0 ... odd
                                break;
                            default:
                                break;
                        }
                    }
                }
                PlaceElement(item.ReadInt("elementID"), item.ReadInt("x"), item.ReadInt("y"), item.ReadInt("width"), item.ReadInt("height"), style);
            }
            // The refresh lets objects added by PlaceElement appear in the loop below.
            mjEADiagram.DiagramObjects.Refresh();

            SortedIntList elementIDsOrdered = new();
            foreach (EA.DiagramObject diaObject in mjEADiagram.DiagramObjects)
            {
                // The area comes from the EA coordinates, where top is above bottom. For example,
                // 100 wide by 50 high gives 5000.
                int elementSize = (diaObject.right - diaObject.left) * (diaObject.top - diaObject.bottom);
                elementIDsOrdered.Add(elementSize, diaObject.ElementID);
            }

            int num = 0;
            foreach (int elementID in elementIDsOrdered)
            {
                foreach (EA.DiagramObject diaObject in mjEADiagram.DiagramObjects)
                {
                    if (diaObject.ElementID == elementID)
                    {
                        num = num + 1;
                        if (diaObject.Sequence != num)
                        {
                            diaObject.Sequence = num;
                            diaObject.Update();
                        }
                    }
                }
            }

            Reload(); // EA requires a full dispose and reload of the diagram to refresh objects and center them
            return "";
        }
        #endregion

        #region RemoveElement
        /// <summary>
        /// Saves, collects the IDs to remove (an entry that is not a number becomes 0), deletes the
        /// matching diagram objects and then reloads. IDs that are not on the diagram are ignored.
        /// </summary>
        private string? RemoveElements(JsonInfo inCommandInfo)
        {
            if (mjEADiagram == null) return "";

            Save();

            DistinctIntList removeArray = new("", ';');
            foreach (JsonItem item in inCommandInfo.ReadItemArray("elementIDs"))
            {
                removeArray.Add(item.ReadInt("") ?? 0);
            }

            // Walks backwards so that each DeleteAt leaves the indices still to be visited
            // unchanged.
            for (short i = (short)(mjEADiagram.DiagramObjects.Count - 1); i >= 0; i--)
            {
                EA.DiagramObject? diaObject = mjEADiagram.DiagramObjects.GetAt(i);
                if (removeArray.Contains(diaObject.ElementID))
                {
                    mjEADiagram.DiagramObjects.DeleteAt(i, false);
                }
            }

            Reload(); // EA requires a full dispose and reload of the diagram to refresh objects and center them
            return "";
        }
        #endregion
        #region VerifyDiagram

        /// <summary>
        /// With a non-zero diagramID it edits that diagram, changing the owner IDs only when they
        /// are given. Otherwise it creates a new diagram under the owning element, or under the
        /// owning package when no element is given. The package must exist and must not be a model.
        /// In both cases it then applies the name and the description and saves with Update.
        /// </summary>
        private static string? VerifyDiagram(JsonInfo inCommandInfo)
        {
            // if we have a diagram ID, we need to check that the diag exists - if it doesn't we theoretically have an error
            // in any other case we can add it if we have a package that exists which we can place it in

            JsonInfo diagram = new(inCommandInfo.ReadInfo("diagramInfo"));
            int? diagramID = diagram.ReadInt("diagramID");
            Diagram newDiag;
            if (diagramID != null && diagramID != 0) // Edit existing diagram
            {
                newDiag = new(diagramID);
                // Missing owner values keep what was loaded. An unknown ID leaves the defaults,
                // and the check further down catches that.
                newDiag.PackageID = (int)(diagram.ReadInt("owningPackageID") ?? newDiag.PackageID);
                newDiag.ParentID = diagram.ReadInt("owningElementID") ?? newDiag.ParentID;
            }
            else // Create new diagram
            {
                int owningElementID = diagram.ReadInt(("owningElementID")) ?? 0;
                if (owningElementID == 0)
                {
                    Package package = new(diagram.ReadInt("owningPackageID"));
                    if (!package.Exists()) return Language.ErrorMessage(Language.ErrorCode.PackageNotFound);
                    if (package.IsModel()) return Language.ErrorMessage(Language.ErrorCode.PackageIsModel);
                    newDiag = package.AddDiagram(diagram.ReadString("type") ?? "");
                    if (!newDiag.Exists()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotSaved);
                    newDiag.PackageID = package.PackageID;
                    newDiag.ParentID = 0;
                }
                else
                {
                    Element element = new(owningElementID);
                    if (!element.Exists()) return Language.ErrorMessage(Language.ErrorCode.ElementNotFound);
                    newDiag = element.AddDiagram(diagram.ReadString("type") ?? "");
                    if (!newDiag.Exists()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotSaved);
                    newDiag.PackageID = element.PackageID;
                    newDiag.ParentID = owningElementID;
                }
            }

            if (!newDiag.Exists()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotFound);
            newDiag.Name = diagram.ReadString("name") ?? newDiag.Name;
            // The description arrives Base64-encoded. A null result keeps the current notes.
            newDiag.Notes = MathHelpers.Base64Decode(diagram.ReadString("description")) ?? newDiag.Notes;
            if (!newDiag.Update()) return Language.ErrorMessage(Language.ErrorCode.DiagramNotSaved);

            // Returns the saved diagram's properties under "diagramInfo".
            return new JsonInfo(null) { { "diagramInfo", newDiag } }.ToString();
        }
        #endregion VerifyDiagram

        #region Layout
        /// <summary>
        /// Delegates to Arranger, which receives this wrapper.
        /// </summary>
        public void Layout()
        {
            Arranger.arrangeDiagram(this);
        }

        /// <summary>
        /// Only these EA types allow connector layout. With no EA object every comparison is false,
        /// so it returns false.
        /// </summary>
        public bool CanLayoutConnectors()
        {
            if (mjEADiagram?.Type == "CompositeStructure" || mjEADiagram?.Type == "Logical" ||  mjEADiagram?.Type == "Component" || mjEADiagram?.Type == "Deployment" || mjEADiagram?.Type == "Object" || mjEADiagram?.Type == "Package")
            {
                return true;
            }
            return false;
        }

        #endregion Layout

        /// <summary>
        /// Saves the diagram, sets each listed link's hidden flag, then reloads. Entries that are
        /// not numbers are skipped. The first connector not found on the diagram ends the call with
        /// an error. Links already changed stay updated, and no Reload happens.
        /// </summary>
        private string ChangeConnectorVisibility(JsonInfo inCommandInfo)
        {
            bool? showHide = inCommandInfo.ReadBool("showHide");
            if (showHide == null) return Language.ErrorMessage(Language.ErrorCode.MissingParameter);
            // showHide true means show, so IsHidden is given the opposite value.
            showHide = showHide == true ? false : true;

            Save();
            foreach (JsonItem item in inCommandInfo.ReadItemArray("connectorIDs"))
            {
                int? conID = item.ReadInt("");
                if (conID != null)
                {
                    // The links are refreshed before each search, so every search reads their
                    // current state from EA.
                    mjEADiagram?.DiagramLinks.Refresh();
                    bool conFound = false;
                    for (short i = 0; i < mjEADiagram?.DiagramLinks.Count; i++)
                    {
                        EA.DiagramLink? diaLink = mjEADiagram.DiagramLinks.GetAt(i);
                        if (diaLink.ConnectorID == conID)
                        {
                            conFound = true;
                            diaLink.IsHidden = (bool)showHide;
                            diaLink.Update();
                            break;
                        }
                    }
                    // should never trigger as we should always be adding a valid connector;
                    if (!conFound)
                    {
                        return Language.ErrorMessage(Language.ErrorCode.ConnectorNotInDiagram);
                    }
                }
            }

            Reload(); // EA requires a full dispose and reload of the diagram to refresh objects and center them
            return "";
        }

        #endregion
    }
}
