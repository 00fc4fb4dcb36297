/*
 * Wraps one diagram from the EA object model, loaded by GUID, by ID, from a key/value list, from
 * an existing diagram object, or newly added to a collection, and exposes it as a
 * JSON-serializable record. ReadProperties copies the live diagram into the fields and
 * NormalizeType maps metatypes to display names and reads style flags; SaveChanges writes the
 * editable fields back. The other methods read or change what the diagram shows: element positions
 * and styles, connector routes, visibility and styles, and collaboration message geometry. Most of
 * them need the live diagram and return early, or return null or NotFound, when it is absent, as
 * it is for instances built from a key/value list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace ModelQueries
{
    internal class DiagramInfo
    {
        #region FIELDS
        /// <summary>
        /// Live diagram object; null when the lookup failed, the ID was null or 0, or the instance
        /// came from a StringPairList, and every method that uses it checks for this first.
        /// </summary>
        private EA.Diagram _Diagram;
        /// <summary>
        /// True only between creation by the collection constructor and the first successful
        /// SaveChanges, so the change log records the first save as a new item rather than an
        /// update.
        /// </summary>
        private bool _IsNew; //created through a collection
        /// <summary>
        /// Set only by the collection constructor; DeleteIfCreated needs it to remove a diagram
        /// this instance created.
        /// </summary>
        private EA.Collection _Collection;
        /// <summary>
        /// Only ever set to true, by NormalizeType when the style holds the exact entry;
        /// GetDiagramObjects then leaves the parent element or owning package out of its result.
        /// </summary>
        private bool _HasSf; //has style: "SF=1"
        private int _Diagram_ID;
        private string _Notes;
        private int _Package_ID;
        private int? _Parent_ID;
        private DateTime? _CreatedDate;
        private DateTime? _ModifiedDate;
        /// <summary>
        /// Cache filled on first use by GetAggregationConnectorIds and never cleared, so links
        /// added later are not reflected.
        /// </summary>
        private IdSet _AggregationConnectorIds;
        /// <summary>
        /// Length of a message arrow in BuildMessageGeometry; edges 1 and 2 add it to the start
        /// offset, edges 3 and 4 subtract it.
        /// </summary>
        private const int MessageLength = 30;
        /// <summary>
        /// Gap added above the largest existing message offset when no offset is given.
        /// </summary>
        private const int MessageSpacing = 30;
        /// <summary>
        /// Local copy of the diagram's StyleEx; AppendStyle changes only this copy, and it reaches
        /// the diagram only through SaveChanges.
        /// </summary>
        private string _Style = "";
        private string _Guid = "";
        private string _Name = "";
        private string _Type = "";
        private string _DiagramType = "";
        #endregion

        [JsonPropertyName("diagramID")]
        public int DiagramId
        {
            get { return _Diagram_ID; }
            set { _Diagram_ID = value; }
        }

        [JsonIgnore]
        public string Guid
        {
            get { return _Guid; }
            set { _Guid = value; }
        }

        [JsonPropertyName("name")]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Display name of the kind of diagram, such as "Class" instead of "Logical"; only
        /// ReadProperties, the StringPairList constructor and NormalizeType set it, and SaveChanges
        /// does not write it back.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type
        {
            get { return _Type; }
            private set { _Type = value; }
        }

        [JsonPropertyName("description")]
        public string Notes
        {
            get { return _Notes; }
            set { _Notes = value; }
        }

        [JsonPropertyName("owning PackageID")]
        public int PackageId
        {
            get { return _Package_ID; }
            set { _Package_ID = value; }
        }

        /// <summary>
        /// Null means no owning element; ReadProperties turns a ParentID of 0 into null and
        /// SaveChanges turns null back into 0.
        /// </summary>
        [JsonPropertyName("owning ElementID")]
        public int? ParentId
        {
            get { return _Parent_ID; }
            set { _Parent_ID = value; }
        }

        [JsonPropertyName("created date/time")]
        public DateTime? CreatedDate
        {
            get { return _CreatedDate; }
            set { _CreatedDate = value; }
        }

        [JsonPropertyName("last modified date/time")]
        public DateTime? ModifiedDate
        {
            get { return _ModifiedDate; }
            set { _ModifiedDate = value; }
        }

        /// <summary>
        /// The diagram's raw Type, not passed through NormalizeType; Reload and GetMessages test
        /// this value, not Type.
        /// </summary>
        [JsonIgnore]
        public string DiagramType
        {
            get { return _DiagramType; }
            set { _DiagramType = value; }
        }

        /// <summary>
        /// If the lookup or the read throws, the error is only logged and the instance keeps its
        /// defaults, so DiagramId stays 0 and HasId returns false.
        /// </summary>
        public DiagramInfo(string guid)
        {
            try
            {
                _Diagram = RepositoryLookup.FindDiagramByGuid(guid);
                ReadProperties(false);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram(guid)", ex);
            }
        }
        /// <summary>
        /// A null ID gives an empty instance here, and LoadById does the same for 0.
        /// </summary>
        public DiagramInfo(int? diagramId)
        {
            if (!diagramId.HasValue)
            {
                return;
            }
            LoadById(diagramId.Value);
        }
        /// <summary>
        /// Fills the fields from short keys without touching the repository, so no diagram object
        /// is attached and calls that need one return early. DiagramType is copied before
        /// NormalizeType runs, so it keeps the unmapped value while Type gets the display name.
        /// </summary>
        public DiagramInfo(StringPairList n)
        {
            if (n == null)
            {
                return;
            }
            Name = n.GetText("NM", "");
            Type = n.GetText("TP", "");
            DiagramType = Type;
            DiagramId = n.GetInt("DID", 0);
            PackageId = n.GetInt("PC", 0);
            ParentId = NullableConverter.ParseNullableInt(n.GetText("PID", ""));
            Guid = n.GetText("GID", "");
            _Style = n.GetText("SE", "");
            NormalizeType();
        }
        /// <summary>
        /// Adds a new diagram to the collection. The requested type has brackets and single quotes
        /// removed and is mapped to a metatype, the reverse of the mapping in NormalizeType, so
        /// Type reads back as requested; for example "Class" is stored as "Logical" and reported
        /// again as "Class". ReadProperties(true) then calls Update, which stores the new diagram
        /// and gives it an ID.
        /// </summary>
        public DiagramInfo(EA.Collection c, string t)
        {
            t = t.Replace("[", "").Replace("]", "").Replace("'", "");

            if (c == null)
            {
                return;
            }

            string mdgDgm;
            switch (t)
            {
                case ("Class"):
                    mdgDgm = "Logical";
                    break;
                case ("State Machine"):
                    mdgDgm = "Statechart";
                    break;
                case ("Communication"):
                    mdgDgm = "Collaboration";
                    break;
                case ("SysML_Requirement"):
                    mdgDgm = ("SysML1.4::Requirement");
                    break;
                case ("SysML_BlockDefinition"):
                    mdgDgm = ("SysML1.4::BlockDefinition");
                    break;
                default:
                    // Every other name, BPMN types included, goes through SwitchSysmlVersion in
                    // the forward direction.
                    mdgDgm = EaReader.SwitchSysmlVersion(t, false);
                    break;
            }

            _Collection = c;
            _Diagram = c.AddNew("", mdgDgm);
            _IsNew = true;
            ReadProperties(true);
            if (t == "BPMN2.0::Business Process")
            {
                AppendStyle("");
            }
        }
        public DiagramInfo(EA.Diagram diagram)
        {
            if (diagram == null)
            {
                return;
            }
            _Diagram = diagram;
            ReadProperties(false);
        }
        /// <summary>
        /// ID 0 is treated as "no diagram" and skipped; lookup errors are logged, not thrown, and
        /// leave the live diagram as it was.
        /// </summary>
        private void LoadById(int diagramId)
        {
            if (diagramId == 0)
            {
                return;
            }
            try
            {
                _Diagram = RepositoryLookup.FindDiagram(diagramId);
                ReadProperties(false);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram(id)", ex);
            }
        }
        /// <summary>
        /// Both a failed call and a null current diagram give an empty instance whose HasId returns
        /// false, so callers must check it rather than expect an exception.
        /// </summary>
        public static DiagramInfo FromCurrentDiagram()
        {
            try
            {
                return new DiagramInfo(EaReader.ActiveRepository.GetCurrentDiagram());
            }
            catch (Exception ex)
            {
                Logger.WriteError("GetCurrentDiagram", ex);
                return new DiagramInfo(0);
            }
        }
        /// <summary>
        /// DiagramId is 0 when nothing was loaded and after DeleteIfCreated has removed the
        /// diagram.
        /// </summary>
        public bool HasId()
        {
            return DiagramId != 0;
        }
        /// <summary>
        /// With isNew the diagram is first stored through Update; requirement diagrams get
        /// ShowTags=1 before that. A failed Update is logged and recorded as the current error, but
        /// the properties are still read.
        /// </summary>
        private void ReadProperties(bool isNew)
        {
            if (_Diagram == null) return;
            if (isNew)
            {
                if (_Diagram.MetaType == ("SysML1.4::Requirement"))
                {
                    _Diagram.ExtendedStyle = ("ShowTags=1;");
                }
                if (!_Diagram.Update())
                {
                    Logger.WriteError("Diagram.SetProperties", _Diagram.GetLastError());
                    ErrorMessages.SetErrorOrDefault(_Diagram.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                }
            }
            Name = _Diagram.Name;
            DiagramType = _Diagram.Type;
            // The metatype, passed through SwitchSysmlVersion in the reverse direction, takes
            // precedence; when that yields an empty string the plain diagram type is used, and
            // NormalizeType may later replace both with the MDGDgm style entry.
            Type = EaReader.SwitchSysmlVersion(_Diagram.MetaType, true);
            if (Type == "")
            {
                Type = DiagramType;
            }
            Notes = NullableConverter.EmptyToNull(_Diagram.Notes);
            DiagramId = _Diagram.DiagramID;

            PackageId = _Diagram.PackageID;
            ParentId = NullableConverter.ZeroToNull(_Diagram.ParentID);
            CreatedDate = _Diagram.CreatedDate;
            ModifiedDate = _Diagram.ModifiedDate;
            Guid = _Diagram.DiagramGUID;
            _Style = _Diagram.StyleEx;
            NormalizeType();
        }
        /// <summary>
        /// The text is appended as given, with no separator added, and has no effect on the diagram
        /// until SaveChanges.
        /// </summary>
        public void AppendStyle(string sf)
        {
            _Style += sf;
        }
        /// <summary>
        /// Writes name, notes, package, parent and style back and calls Update. On success the
        /// change is logged as an update unless the diagram was created by this instance and not
        /// yet saved, after which it counts as existing; on failure the error is recorded and false
        /// is returned.
        /// </summary>
        internal bool SaveChanges()
        {
            if (_Diagram == null) return false;
            try
            {
                bool is_update = !_IsNew;
                _Diagram.Name = Name;
                _Diagram.Notes = Notes;
                _Diagram.PackageID = PackageId;
                _Diagram.ParentID = ParentId ?? 0;
                _Diagram.StyleEx = _Style;
                if (!_Diagram.Update())
                {
                    Logger.WriteError("Diagram.Update", _Diagram.GetLastError());
                    ErrorMessages.SetErrorOrDefault(_Diagram.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                    return false;
                }
                ModifyLog.LogChange("Diagram", _Diagram.DiagramID, is_update);
                _IsNew = false;
                // The ID is read back from the diagram after the successful Update.
                DiagramId = _Diagram.DiagramID;
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.Update", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
        }


        /// <summary>
        /// Maps the metatypes "Logical", "Statechart" and "Collaboration" to their display names,
        /// then scans the semicolon-separated style. "SF=1" sets the frame flag, and an MDGDgm
        /// entry replaces Type with its converted value unless the conversion yields an empty
        /// string; for example "MDGDgm=X;SF=1" sets the flag and uses the conversion of X.
        /// </summary>
        private void NormalizeType()
        {
            string ss;
            switch (Type)
            {
                case ("Logical"):
                    ss = ("Class");
                    break;
                case ("Statechart"):
                    ss = ("State Machine");
                    break;
                case ("Collaboration"):
                    ss = ("Communication");
                    break;
                default:
                    ss = Type;
                    break;
            }
            Type = ss;
            string[] t = _Style.Split(';');   //To array once for speedup
            for (short i = 0; i < t.Length; i++)
            {
                if (t[i] == ("SF=1"))
                {
                    _HasSf = true;
                }
                else if (t[i].StartsWith(("MDGDgm=")))
                {
                    // Only the text between the first and second '=' is used as the value.
                    string s1 = EaReader.SwitchSysmlVersion(t[i].Split('=')[1], true);
                    Type = ((s1 != "") ? s1 : Type);
                }
            }
        }

        internal void Open()
        {
            EaReader.ActiveRepository.OpenDiagram(DiagramId);
        }
        internal void Close()
        {
            EaReader.ActiveRepository.CloseDiagram(DiagramId);
        }
        /// <summary>
        /// Refreshing the objects afterwards lets later loops over DiagramObjects see what the
        /// repository now holds.
        /// </summary>
        public void Save()
        {
            EaReader.ActiveRepository.SaveDiagram(DiagramId);
            _Diagram?.DiagramObjects.Refresh();
        }
        /// <summary>
        /// For sequence diagrams the messages are reordered before reloading; any exception from
        /// that step is swallowed so the reload still happens.
        /// </summary>
        public void Reload()
        {
            if (DiagramType == "Sequence")
            {
                try
                {
                    _Diagram?.ReorderMessages();
                }
                catch
                {
                }
            }
            EaReader.ActiveRepository.ReloadDiagram(DiagramId);
        }

        /// <summary>
        /// Queries every element placed on this diagram and attaches its bounds. When the frame
        /// flag is set, an element that is the parent element or the owning package is dropped from
        /// the result instead; it is removed after the loop so the collection is not changed while
        /// being enumerated, and if several match only the last one is removed.
        /// </summary>
        internal ElementCollection GetDiagramObjects()
        {
            ElementCollection se = new ElementCollection(string.Format("INNER JOIN t_diagramobjects d ON o.Object_ID = d.Object_ID WHERE d.Diagram_ID = {0}", DiagramId));
            ModelElement sf = null;
            foreach (ModelElement nk in se)
            {
                if (_HasSf)
                {
                    if (nk.ElementId == (ParentId ?? 0) || nk.IsPackageWithId(PackageId))
                    {
                        sf = nk;
                        continue;
                    }
                }
                nk.Position = GetPosition(nk.ElementId);
            }
            if (sf != null)
            {
                se.Remove(sf);
            }
            return se;
        }
        /// <summary>
        /// Converts the object's rectangle to bounds with Y negated and height as top minus bottom;
        /// for example top -100 and bottom -150 give Y 100 and height 50. Null is returned when
        /// there is no diagram, no object for the element, or any exception.
        /// </summary>
        private Bounds GetPosition(int elementId)
        {
            try
            {
                if (_Diagram == null)
                {
                    return null;
                }

                EA.DiagramObject dio = _Diagram.GetDiagramObjectByID(elementId, "");
                return (dio == null) ? null : new Bounds
                {
                    X = dio.left,
                    Y = -dio.top,
                    Width = dio.right - dio.left,
                    Height = dio.top - dio.bottom
                };
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Collects the connectors shown on the diagram and returns them with their routing. The ID
        /// list always holds visible links; with the DLKO=1 style it also holds connectors between
        /// two objects on the diagram that have no link record at all. Sequence and collaboration
        /// connectors are excluded, and an empty ID list returns an empty collection instead of a
        /// query with an empty IN list.
        /// </summary>
        internal ConnectorCollection GetLinkGeometries()
        {
            if (_Diagram == null)
            {
                return new ConnectorCollection("");
            }
            IdSet diagramConnectorIds = new IdSet("", ',');
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                if (!dl.IsHidden)
                {
                    diagramConnectorIds.Add(dl.ConnectorID);
                }
            }

            if (_Diagram.StyleEx.Contains("DLKO=1"))
            {
                SqlQueryResult db = new SqlQueryResult(string.Format("SELECT c.Connector_ID AS CID FROM t_connector c WHERE NOT EXISTS (SELECT 1 FROM t_diagramlinks dl WHERE dl.DiagramID = {0} AND dl.ConnectorID = c.Connector_ID) AND EXISTS (SELECT 1 FROM t_diagramobjects a, t_diagramobjects b WHERE a.Diagram_ID = {0} AND a.Object_ID = c.Start_Object_ID AND b.Diagram_ID = {0} AND b.Object_ID = c.End_Object_ID)", DiagramId));
                if (db.HasRows())
                {
                    IdSet connectorIds = db.GetIntValues();
                    diagramConnectorIds.AddRange(connectorIds);
                }
            }

            if (diagramConnectorIds.Count == 0)
            {
                return new ConnectorCollection("");
            }

            var cn = new ConnectorCollection($"WHERE  NOT c.Connector_Type = 'Sequence' AND NOT c.Connector_Type = 'Collaboration' AND c.Connector_ID IN ({diagramConnectorIds})");

            // Hidden links are walked too, but their connectors are not in the queried collection,
            // so FindById returns null and they are skipped; connectors added through DLKO have no
            // link record and so get no routing.
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                ConnectorModel conn = cn.FindById(dl.ConnectorID);
                if (conn == null)
                {
                    continue;
                }
                conn.DiagramPath = new ConnectorRouting
                {
                    RoutingStyle = ConnectorRouting.ToStyleName(dl.LineStyle)
                };
                if (dl.Path != "")
                {
                    conn.DiagramPath.Path = new RoutePath();
                    // The path is a semicolon-separated list of points, and each part, including
                    // any empty part after a trailing separator, is handed to AddParsedPoint.
                    foreach (string f in dl.Path.Split(';'))
                    {
                        conn.DiagramPath.Path.AddParsedPoint(f);
                    }
                }
            }

            return cn;
        }
        /// <summary>
        /// Uses the first link for the connector; both a missing link and a style with nothing set
        /// give null, so callers cannot tell the two apart.
        /// </summary>
        public LineStyle GetLinkStyle(int connectorId)
        {
            if (_Diagram == null)
            {
                return null;
            }

            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                if (dl.ConnectorID == connectorId)
                {
                    var res = new LineStyle(dl.LineColor, dl.LineWidth, false);
                    if (res.IsEmpty())
                    {
                        return null; //set them null to get minimum response
                    }
                    return res;
                }
            }

            return null;
        }
        /// <summary>
        /// Uses the first diagram object for the element and parses its style string; both a
        /// missing object and an empty style give null.
        /// </summary>
        public ElementStyle GetObjectStyle(int elementId)
        {
            if (_Diagram == null)
            {
                return null;
            }

            foreach (EA.DiagramObject dio in _Diagram.DiagramObjects)
            {
                if (dio.ElementID == elementId)
                {
                    ElementStyle res = new ElementStyle(dio.Style);
                    if (res.IsEmpty())
                    {
                        return null; //set them null to get minimum response
                    }
                    return res;
                }
            }

            return null;
        }
        /// <summary>
        /// Saves the diagram first, then sets colours and border width on the element's first
        /// diagram object; each property missing from the applied format keeps its current value.
        /// The finally block reloads the diagram on every path after the save, including an update
        /// failure, an element not on the diagram, and exceptions.
        /// </summary>
        public bool ApplyElementStyle(ModelElement el)
        {
            if (_Diagram == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                return false;
            }

            Save();
            try
            {
                foreach (EA.DiagramObject dio in _Diagram.DiagramObjects)
                {
                    if (dio.ElementID == el.ElementId)
                    {
                        dio.BorderColor = el.AppliedFormat?.BorderColor?.ToPacked() ?? dio.BorderColor;
                        dio.FontColor = el.AppliedFormat?.TextColor?.ToPacked() ?? dio.FontColor;
                        dio.BackgroundColor = el.AppliedFormat?.BackgroundColor?.ToPacked() ?? dio.BackgroundColor;
                        dio.BorderLineWidth = el.AppliedFormat?.BorderWidth?.Width ?? dio.BorderLineWidth;
                        if (!dio.Update())
                        {
                            Logger.WriteError("Diagram.ApplyElementStyle", dio.GetLastError());
                            ErrorMessages.SetErrorOrDefault(dio.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                            return false;
                        }
                        return true;
                    }
                }
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ElementNotInDiagram);
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.ApplyElementStyle", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            finally
            {
                Reload();
            }
        }
        /// <summary>
        /// Works like ApplyElementStyle for the connector's first link, setting only line colour
        /// and width. The links are refreshed after the save so a link placed since they were last
        /// loaded is found.
        /// </summary>
        public bool ApplyConnectorStyle(ConnectorModel conn)
        {
            if (_Diagram == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                return false;
            }

            Save();
            try
            {
                _Diagram.DiagramLinks.Refresh();
                foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
                {
                    if (dl.ConnectorID == conn.ConnectorId)
                    {
                        dl.LineColor = conn.Style?.LineColor?.ToPacked() ?? dl.LineColor;
                        dl.LineWidth = conn.Style?.Width?.Width ?? dl.LineWidth;
                        if (!dl.Update())
                        {
                            Logger.WriteError("Diagram.ApplyConnectorStyle", dl.GetLastError());
                            ErrorMessages.SetErrorOrDefault(dl.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                            return false;
                        }
                        return true;
                    }
                }
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ElementNotInDiagram);
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.ApplyConnectorStyle", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            finally
            {
                Reload();
            }
        }
        internal Fragment GetFragment()
        {
            return Fragment.ForDiagram(DiagramId);
        }
        /// <summary>
        /// Returns null, not an empty list, unless the raw diagram type is "Collaboration"; each
        /// message gets its offset from the geometry of its own link, which is null when there is
        /// no link or no recognised edge.
        /// </summary>
        internal List<Message> GetMessages()
        {
            if (DiagramType != "Collaboration")
            {
                return null;
            }

            List<Message> messages = Message.ForDiagram(DiagramId);
            foreach (Message message in messages)
            {
                message.OffsetFromLink = GetMessageOffset(message.ConnectorId);
            }
            return messages;
        }
        /// <summary>
        /// Exports the diagram as a PNG to a temporary name, reads it as Base64 and deletes both
        /// the exported file and the empty file that GetTempFileName created. When a list of open
        /// diagram IDs exists and this diagram is not in it, the diagram is closed afterwards; when
        /// there is no list it is left as it is.
        /// </summary>
        internal string GetImageBase64()
        {
            bool is_temporary = (Main.OpenDiagramIds != null) && !Main.OpenDiagramIds.Contains(DiagramId);

            string tempName = Path.GetTempFileName();
            string fileName = tempName + ".png";
            EaReader.ActiveRepository.GetProjectInterface().PutDiagramImageToFile(Guid, fileName, 1);
            string base64 = Convert.ToBase64String(File.ReadAllBytes(fileName));
            File.Delete(fileName);
            File.Delete(tempName);
            if (is_temporary)
            {
                Close();
            }
            return base64;
        }

        /// <summary>
        /// Loads the diagram by ID if needed and returns false when that still yields none.
        /// </summary>
        internal bool HasElement(int elementId)
        {
            if (_Diagram == null)
            {
                LoadById(DiagramId);
            }
            return _Diagram != null && _Diagram.FindElementInDiagram(elementId);
        }

        /// <summary>
        /// Places or moves an element and returns an empty string on success or an error text. A
        /// positive top is negated to match the diagram's coordinates, so top 100 with height 50
        /// gives top -100 and bottom -150. An element not yet on the diagram needs all four
        /// geometry values; for one already there, missing width or height keeps the current size
        /// and missing left or top keeps the current corner. Style entries are merged into the
        /// existing style.
        /// </summary>
        internal string PlaceElement(int elementId, int? left, int? top, int? width, int? height, string style)
        {
            if (_Diagram == null)
            {
                LoadById(DiagramId);
            }

            if (top.HasValue && (top > 0))
            {
                top = -top;
            }

            try
            {
                EA.DiagramObject dio = _Diagram.GetDiagramObjectByID(elementId, "");
                if ((dio == null) && (!left.HasValue || !top.HasValue || !width.HasValue || !height.HasValue))
                {
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.RequiredDataMissing);
                }
                else if (dio == null)
                {
                    dio = _Diagram.DiagramObjects.AddNew("", "");
                }

                width ??= dio.right - dio.left;
                height ??= dio.top - dio.bottom;
                dio.ElementID = elementId;
                if (left.HasValue)
                {
                    dio.left = left.Value;
                }
                if (top.HasValue)
                {
                    dio.top = top.Value;
                }
                dio.right = dio.left + width.Value;
                dio.bottom = dio.top - height.Value;
                string currentStyle = dio.Style;
                dio.Style = GetChangedStyle(currentStyle, style);
                if (!dio.Update())
                {
                    string err = dio.GetLastError();
                    return (err != "") ? err : ("Failed to place the element.");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.PlaceElement", ex);
                return (ex.Message != "") ? ex.Message : ("Failed to place the element.");
            }

            return "";
        }

        /// <summary>
        /// Merges key=value entries into the current style: for each entry of the new style, the
        /// first current entry with the same key is removed and the new one added, so "LWth=3"
        /// replaces "LWth=2" and leaves other entries alone. New entries without '=' are ignored.
        /// </summary>
        private string GetChangedStyle(string currentStyle, string style)
        {
            DelimitedSet cur = new DelimitedSet(currentStyle, ';');
            foreach (string k in new DelimitedSet(style, ';'))
            {
                if (k.Contains("="))
                {
                    string key = k.Split('=')[0];
                    foreach (string j in cur)
                    {
                        if (j.StartsWith(key + "="))
                        {
                            cur.RemoveItem(j);
                            break;
                        }
                    }
                    cur.AddItems(k);
                }
            }
            return cur.ToString();
        }

        /// <summary>
        /// Gives the diagram objects Sequence values 1, 2, 3 and so on in the order the map yields
        /// their element IDs, with the objects' areas, width times height, as its keys. Only
        /// objects whose Sequence changes are updated, and a failed update is logged while the loop
        /// goes on.
        /// </summary>
        internal void ArrangeBySize()
        {
            if (_Diagram == null)
            {
                return;
            }

            _Diagram.DiagramObjects.Refresh();
            // Sort by size
            IdValueMap sizedElementIds = new IdValueMap();
            foreach (EA.DiagramObject dio in _Diagram.DiagramObjects)
            {
                // Top is greater than bottom in these coordinates, so the area is positive; for
                // example a 100 by 50 object gives 5000.
                int size = (dio.right - dio.left) * (dio.top - dio.bottom);
                sizedElementIds.AddAtNextFreeKey(size, dio.ElementID);
            }
            int order = 0;
            foreach (int elementId in sizedElementIds)
            {
                foreach (EA.DiagramObject dio in _Diagram.DiagramObjects)
                {
                    if (dio.ElementID == elementId)
                    {
                        order++;
                        if (dio.Sequence != order)
                        {
                            dio.Sequence = order;
                            if (!dio.Update())
                            {
                                Logger.WriteError("Diagram.ArrangeElementOrderBySize", dio.GetLastError());
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Deletes only the first diagram object for the element and returns false when there is
        /// none or no diagram is loaded.
        /// </summary>
        internal bool RemoveElement(int elementId)
        {
            if (_Diagram == null)
            {
                return false;
            }

            for (short i = 0; i < _Diagram.DiagramObjects.Count; i++)
            {
                EA.DiagramObject dio = _Diagram.DiagramObjects.GetAt(i);
                if (elementId == dio.ElementID)
                {
                    _Diagram.DiagramObjects.DeleteAt(i, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the diagram only if this instance created it through a collection and it has an
        /// ID. On success DiagramId becomes 0, so a second call returns false and HasId reports no
        /// diagram; exceptions are logged and give false.
        /// </summary>
        internal bool DeleteIfCreated()
        {
            if ((_Collection == null) || (DiagramId == 0))
            {
                return false;
            }
            try
            {
                _Collection.Refresh();
                for (short i = 0; i < _Collection.Count; i++)
                {
                    EA.Diagram created = _Collection.GetAt(i);
                    if (created.DiagramID == DiagramId)
                    {
                        _Collection.DeleteAt(i, false);
                        _Collection.Refresh();
                        DiagramId = 0;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.DeleteCreated", ex);
            }
            return false;
        }

        /// <summary>
        /// Despite the name, the flag says whether the link should be shown, and IsHidden is set to
        /// its opposite. Only the first link for the connector is changed, and the error text is
        /// filled only when the update fails.
        /// </summary>
        internal PlaceResult SetLinkHidden(int connectorId, bool visible, out string error)
        {
            error = "";
            if (_Diagram == null)
            {
                return PlaceResult.NotFound;
            }

            _Diagram.DiagramLinks.Refresh();
            for (short i = 0; i < _Diagram.DiagramLinks.Count; i++)
            {
                EA.DiagramLink dl = _Diagram.DiagramLinks.GetAt(i);
                if (dl.ConnectorID == connectorId)
                {
                    dl.IsHidden = !visible;
                    if (!dl.Update())
                    {
                        string err = dl.GetLastError();
                        error = (err != "") ? err : ("failed to update");
                        return PlaceResult.Failed;
                    }
                    return PlaceResult.Ok;
                }
            }
            return PlaceResult.NotFound;
        }

        /// <summary>
        /// Returns the IDs of aggregation and nesting connectors among all links on the diagram,
        /// hidden ones included. The result is computed once and cached, an empty set included; the
        /// query runs only when the diagram has links, which avoids an empty IN list.
        /// </summary>
        private IdSet GetAggregationConnectorIds()
        {
            if (_AggregationConnectorIds != null)
            {
                return _AggregationConnectorIds;
            }

            _AggregationConnectorIds = new IdSet("", ';');
            if (_Diagram == null)
            {
                return _AggregationConnectorIds;
            }
            IdSet diagramConnectorIds = new IdSet("", ',');
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                diagramConnectorIds.Add(dl.ConnectorID);
            }
            if (diagramConnectorIds.Count > 0)
            {
                SqlQueryResult m = new SqlQueryResult(String.Format(
                    "SELECT Connector_ID FROM t_connector WHERE (Connector_Type = 'Aggregation' OR Connector_Type = 'Nesting') " +
                    "AND Connector_ID IN ({0})", diagramConnectorIds));
                _AggregationConnectorIds = m.GetIntValues();
            }
            return _AggregationConnectorIds;
        }

        /// <summary>
        /// Writes message geometry for a connector relative to a link. The edge comes from
        /// GetMessageEdge; without an offset the next free one is used. A link record is created
        /// when the connector has none, and the links are refreshed afterwards so FindDiagramLink
        /// sees it.
        /// </summary>
        internal PlaceResult SetMessagePosition(int connectorId, int elementId, int linkId, int? offset)
        {
            if (_Diagram == null)
            {
                return PlaceResult.NotFound;
            }

            try
            {
                int edge = GetMessageEdge(elementId, linkId);
                string geo = BuildMessageGeometry(edge, offset ?? GetNextMessageOffset(connectorId, linkId));

                EA.DiagramLink dl = FindDiagramLink(connectorId);
                if (dl == null)
                {
                    dl = _Diagram.DiagramLinks.AddNew("", "");
                    dl.ConnectorID = connectorId;
                }
                dl.Geometry = geo;
                if (!dl.Update())
                {
                    ErrorMessages.SetErrorOrDefault(dl.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                    return PlaceResult.Failed;
                }
                _Diagram.DiagramLinks.Refresh();
                return PlaceResult.Ok;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Diagram.SetMessagePosition", ex);
                ErrorMessages.SetError(ex);
                return PlaceResult.Failed;
            }
        }

        internal int? GetMessageOffset(int connectorId)
        {
            return GetGeometryOffset(FindDiagramLink(connectorId)?.Geometry);
        }

        /// <summary>
        /// Edges are numbered 1 to 4 and default to 1 when the relationship is not found. An EDGE
        /// value in the link's geometry takes precedence over the one worked out from element
        /// positions. Seen from the supplier end, the edge flips to the opposite one, 1 with 3 and
        /// 2 with 4; any other value is returned unchanged.
        /// </summary>
        private int GetMessageEdge(int elementId, int linkId)
        {
            EA.Connector rel = RepositoryLookup.FindConnector(linkId);
            if (rel == null)
            {//Relationship not found
                return 1;
            }
            int edge = 0;
            int? ed = GetGeometryValue(FindDiagramLink(linkId)?.Geometry, ("EDGE"));
            edge = ed ?? GetEdgeFromPositions(rel.ClientID, rel.SupplierID);

            if (rel.ClientID != elementId)
            {
                switch (edge)
                {
                    case 1:
                        edge = 3;
                        break;
                    case 3:
                        edge = 1;
                        break;
                    case 2:
                        edge = 4;
                        break;
                    case 4:
                        edge = 2;
                        break;
                }
            }
            return edge;
        }

        //Determine the edge from the relative positions of the two elements
        private int GetEdgeFromPositions(int clientId, int supplierId)
        {
            EA.DiagramObject from = _Diagram?.GetDiagramObjectByID(clientId, "");
            EA.DiagramObject to = _Diagram?.GetDiagramObjectByID(supplierId, "");
            if (from == null || to == null)
            {//Diagram object not found for some reason
                return 1;
            }
            // The centres use integer division, so odd sums round toward zero.
            int xof = (to.left + to.right) / 2 - (from.left + from.right) / 2;
            int yof = (to.top + to.bottom) / 2 - (from.top + from.bottom) / 2;

            // A vertical difference at least as large as the horizontal one gives edge 1 or 3,
            // ties included; for example centres at (0,0) and (10,-50) give yof -50, so edge 1.
            if (Math.Abs(yof) >= Math.Abs(xof))
            {
                if (yof > 0)
                {
                    return 3;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (xof < 0)
                {
                    return 4;
                }
                else
                {
                    return 2;
                }
            }
        }

        /// <summary>
        /// Edges 1 and 3 put the offset on X, edges 2 and 4 on Y, and the end point lies
        /// MessageLength further on, forward for edges 1 and 2 and backward for 3 and 4. For
        /// example edge 3 with offset 60 gives "EDGE=3;SX=60;SY=0;EX=30;EY=0;".
        /// </summary>
        private static string BuildMessageGeometry(int edge, int sof)
        {
            int eof = (edge == 1 || edge == 2) ? MessageLength : -MessageLength;
            if (edge == 1 || edge == 3)
            {
                return string.Format("EDGE={0};SX={1};SY=0;EX={2};EY=0;", edge, sof, sof + eof);
            }
            else
            {
                return string.Format("EDGE={0};SX=0;SY={1};EX=0;EY={2};", edge, sof, sof + eof);
            }
        }

        //Largest offset among the other collaboration messages, plus spacing
        private int GetNextMessageOffset(int connectorId, int aggregation)
        {
            // Starts at 0, so the first message gets offset 30 and negative offsets never raise
            // the maximum; with existing offsets 30 and 60 the result is 90. Only other links
            // whose connector is a collaboration with a client-end Aggregation equal to the second
            // argument are counted.
            int y = 0;
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                if (dl.ConnectorID != connectorId)
                {
                    EA.Connector rel = RepositoryLookup.FindConnector(dl.ConnectorID);
                    if (rel != null && rel.Type == "Collaboration" && rel.ClientEnd.Aggregation == aggregation)
                    {
                        int? dlY = GetGeometryOffset(dl.Geometry);
                        if (dlY.HasValue && dlY.Value > y)
                        {
                            y = dlY.Value;
                        }
                    }
                }
            }
            return y + MessageSpacing;
        }

        /// <summary>
        /// Returns SX for edges 1 and 3 and SY for edges 2 and 4; a missing or other EDGE gives
        /// null.
        /// </summary>
        private static int? GetGeometryOffset(string geometry)
        {
            int? edge = GetGeometryValue(geometry, "EDGE");
            if (edge == 1 || edge == 3)
            {
                return GetGeometryValue(geometry, "SX");
            }
            else if (edge == 2 || edge == 4)
            {
                return GetGeometryValue(geometry, "SY");
            }
            return null;
        }

        /// <summary>
        /// Uses the first semicolon-separated part that starts with the key followed by '='; a
        /// value that is not an integer gives null without looking further, so "EDGE=x;EDGE=2"
        /// yields null.
        /// </summary>
        private static int? GetGeometryValue(string geometry, string prop)
        {
            if (geometry == null)
            {
                return null;
            }

            foreach (string part in geometry.Split(';'))
            {
                if (part.StartsWith(prop + "="))
                {
                    if (!int.TryParse(part.Substring(prop.Length + 1), out int val))
                    {
                        return null;
                    }
                    return val;
                }
            }
            return null;
        }

        /// <summary>
        /// Refreshes the links on every call so a link added through the collection is found, and
        /// returns the first one for the connector.
        /// </summary>
        private EA.DiagramLink FindDiagramLink(int connectorId)
        {
            if (_Diagram == null)
            {
                return null;
            }

            _Diagram.DiagramLinks.Refresh();
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                if (dl.ConnectorID == connectorId)
                {
                    return dl;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the line style and bend points of the connector's first link; a null style or null
        /// point list leaves that part unchanged, and an empty list clears the path. Points at
        /// (0,0) are skipped and y is negated. For aggregation and nesting connectors each point is
        /// put in front, so (10,20),(30,40) give "30:-40;10:-20;" instead of "10:-20;30:-40;".
        /// </summary>
        internal PlaceResult SetLinkLayout(int connectorId, string lineStyle, IReadOnlyList<(int, int)> points)
        {
            if (_Diagram == null)
            {
                return PlaceResult.NotFound;
            }

            bool reversed = GetAggregationConnectorIds().Contains(connectorId);
            foreach (EA.DiagramLink dl in _Diagram.DiagramLinks)
            {
                if (dl.ConnectorID == connectorId)
                {
                    if (lineStyle != null)
                    {
                        dl.LineStyle = ConnectorRouting.ParseLineStyle(lineStyle);
                    }
                    if (points != null)
                    {
                        string p = "";
                        foreach ((int x, int y) in points)
                        {
                            if (x != 0 || y != 0)
                            {
                                if (reversed)
                                {
                                    p = $"{x}:{-y};{p}";
                                }
                                else
                                {
                                    p = $"{p}{x}:{-y};";
                                }
                            }
                        }
                        dl.Path = p;
                    }
                    if (!dl.Update())
                    {
                        ErrorMessages.SetErrorOrDefault(dl.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                        return PlaceResult.Failed;
                    }
                    return PlaceResult.Ok;
                }
            }
            return PlaceResult.NotFound;
        }

        /// <summary>
        /// Outcome of the placement and link methods; NotFound covers both a missing diagram and a
        /// connector with no link on it.
        /// </summary>
        internal enum PlaceResult
        {
            Ok = 0,
            NotFound = 1,
            Failed = 2,
        }
    }
}
