/*
 * Wraps an EA connector, or a database row that describes one, in a JSON-serializable model whose
 * ends, direction and type name always read from the source to the target perspective. Three
 * constructors fill it: one from a query row with no live connector, one that adds a new connector
 * to a collection, and one that loads a connector by id. The row and id constructors both finish
 * in Initialize, which swaps the ends for aggregation and nesting types, maps the direction,
 * resolves the model type from the raw EA type and subtype, and looks up element names and
 * conveyed items. Save writes the model back, swapping the ends again, updating the connector and
 * then each end, and finally the SysML part and include/extend stereotype. A style passed to
 * ApplyStyle with a real diagram id is held back until ApplyPendingStyle hands the model to
 * DiagramInfo.
 */
using EA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;

namespace ModelQueries
{
    /// <summary>
    /// A wrapper for EA.Connector that safely handles error and deleted connectors.
    /// Adds an easier interface and methods and allows for better maintenance.
    /// </summary>
    internal class ConnectorModel
    {
        /// <summary>
        /// Read from the row or connector, and refreshed from the connector after every successful
        /// Save.
        /// </summary>
        [JsonPropertyName("connectorID")]
        public int ConnectorId { get; private set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Model-facing type name, derived from _eaType by ResolveType; it can differ from the raw
        /// EA type that ConnectorType returns.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [JsonPropertyName("stereotypes")]
        public string? Stereotypes { get; set; } = null;

        /// <summary>
        /// Used as the key when searching StereotypeInfo for conveyed items and separate stereotype
        /// tags.
        /// </summary>
        readonly private string _guid = "";

        [JsonPropertyName("description")]
        public string? Notes { get; set; }


        // Direction and multiplicity are always stored and changed from the source to the target perspective

        [JsonPropertyName("direction")]
        public string? Direction { get; set; }

        /// <summary>
        /// After Initialize this holds the model's source end; for Aggregation and Nesting types
        /// that is the end EA stores as the supplier.
        /// </summary>
        [JsonPropertyName("properties of source")]
        public AssociationEnd SourceProperties
        {
            get { return _sourceProperties; }
            set { _sourceProperties = value; }
        }

        [JsonPropertyName("properties of target")]
        public AssociationEnd TargetProperties
        {
            get { return _targetProperties; }
            set { _targetProperties = value; }
        }

        [JsonPropertyName("element name of source")]
        public string? SourceElementName { get; private set; }

        [JsonPropertyName("element name of target")]
        public string? TargetElementName { get; private set; }

        [JsonPropertyName("conveyed item")]
        public string? ConveyedItem { get; private set; }

        [JsonPropertyName("triggers")]
        public string? Triggers { get; private set; }
        [JsonPropertyName("guard condition")]
        public string? GuardCondition { get; private set; }

        [JsonPropertyName("linked feature of source")]
        public ElementReference? SourceFeature { get; private set; } = null;

        [JsonPropertyName("linked feature of target")]
        public ElementReference? TargetFeature { get; private set; } = null;

        [JsonPropertyName("style")]
        public LineStyle? Style { get; private set; } = null;

        [JsonPropertyName("path and style in diagram")]
        public ConnectorRouting? DiagramPath { get; set; } = null;

        /// <summary>
        /// Zero from the connector becomes null here, and Save only writes the value back when it
        /// is not null.
        /// </summary>
        [JsonIgnore]
        public int? DiagramId { get; set; } = null;

        [JsonIgnore]
        public int? SequenceNo { get; set; } = null;

        /// <summary>
        /// Only applied to the outgoing end by Save when the raw EA type is Collaboration.
        /// </summary>
        [JsonIgnore]
        public int? AggregationOverride { get; set; } = null;

        /// <summary>
        /// Raw EA connector type, fixed at construction; IsReversedDirection, IsMessage and the
        /// type switches all key on it rather than on Type.
        /// </summary>
        readonly private string _eaType = "";
        private string _type = "";
        private AssociationEnd _sourceProperties = new();
        private AssociationEnd _targetProperties = new();
        /// <summary>
        /// Null for models built from a query row, for an empty id, or when the lookup found
        /// nothing; every write path checks it first.
        /// </summary>
        private readonly EA.Connector? _connector;
        /// <summary>
        /// True only after the creating constructor, so the first Save logs an insert, and every
        /// later one logs an update.
        /// </summary>
        private bool _isNew = false;
        /// <summary>
        /// Set only by the creating constructor for the two SysML names; Save then creates a part
        /// property in the source block.
        /// </summary>
        private readonly bool _isSysmlAggregation;
        /// <summary>
        /// Non-zero only while a style waits to be applied through a diagram; see ApplyStyle and
        /// ApplyPendingStyle.
        /// </summary>
        private int _styleDiagramId;
        /// <summary>
        /// Set for BPMN association and flow types at creation and used by HasLineStyle when no
        /// style is passed.
        /// </summary>
        private string? _lineStyle;

        /// <summary>
        /// Parameterized constructor that initializes all of the properties with the given connector data.
        /// </summary>
        /// <param name="connector">The database row of the connector.</param>
        public ConnectorModel(StringPairList connector)
        {
            // No live connector is attached on this path, so Save returns false and the
            // tagged-value helpers get a null collection.
            _guid = connector.GetText("GID", "");
            Name = NullableConverter.EmptyToNull(connector.GetText("NM", ""));
            _eaType = connector.GetText("TP", "");
            Stereotypes = NullableConverter.EmptyToNull(connector.GetText("STE", ""));

            ConnectorId = connector.GetInt("CID", 0);

            Notes = NullableConverter.EmptyToNull(connector.GetValue("NT", ""));

            // Ends are filled in EA's stored order here; Initialize swaps them afterwards for
            // reversed types.
            SourceProperties.ElementId = connector.GetInt("SID", 0);
            TargetProperties.ElementId = connector.GetInt("EID", 0);
            SourceProperties.Name = NullableConverter.EmptyToNull(connector.GetText("RS", ""));
            TargetProperties.Name = NullableConverter.EmptyToNull(connector.GetText("RT", ""));
            SourceProperties.Multiplicity = NullableConverter.EmptyToNull(connector.GetText("MS", ""));
            TargetProperties.Multiplicity = NullableConverter.EmptyToNull(connector.GetText("MT", ""));
            SourceProperties.Scope = connector.GetText("SS", "");
            TargetProperties.Scope = connector.GetText("ST", "");

            // The last two row values go to Initialize as triggers and guard condition, which are
            // kept only for state and flow types.
            Initialize(connector.GetText("DR", ""), connector.GetText("SU", ""), connector.GetText("P1", ""), connector.GetText("P2", ""));
        }

        /// <summary>
        /// Creates a new connector in the EA.
        /// </summary>
        /// <param name="connector">The EA connector collection the new connector is added to.</param>
        /// <param name="connectorName">The type of the connector.</param>
        /// <exception cref="Exception">Forwards all exceptions that happened while creating a new connector.</exception>
        public ConnectorModel(EA.Collection connector, string connectorName)
        {
            // Brackets and single quotes are stripped first, then the lowercased name picks the
            // case while assignments keep the caller's casing; for example "[Realisation]" becomes
            // "Realisation", is renamed "Realization", and ToEaType maps it back to "Realisation".
            bool iscomposition = false;
            connectorName = connectorName.Replace("[", "").Replace("]", "").Replace("'", "");
            switch (connectorName.ToLower())
            {
                case "composition":
                    iscomposition = true;
                    break;
                case "sysml_composition":
                    iscomposition = true;
                    _isSysmlAggregation = true;
                    break;
                case "sysml_aggregation":
                    _isSysmlAggregation = true;
                    break;
                case "transition":
                    connectorName = "StateFlow";
                    break;
                case "sequence":
                    connectorName = "Message";
                    break;
                case "includes":
                    connectorName = "Include";
                    break;
                case "extends":
                    connectorName = "Extend";
                    break;
                case "realisation":
                    connectorName = "Realization";
                    break;
            }
            Type = connectorName;

            // The raw type must come from the normalized Type, because AddNew creates the
            // connector with it.
            _eaType = ToEaType();
            _connector = connector.AddNew("", _eaType);
            _isNew = true;
            // Both composition names add the Strong subtype and aggregation 2 on the supplier end;
            // the plain sysml_aggregation gets neither.
            if (iscomposition)
            {
                _connector.Subtype = "Strong";
                _connector.SupplierEnd.Aggregation = 2;
            }
            if (Type == "Include" || Type == "Extend") // do not change.
            {
                // Include becomes subtype "Includes" and Extend "Extends", the same values
                // ResolveType turns back into Include and Extend.
                _connector.Subtype = Type + "s";
            }

            if (Type.Contains("ArchiMate_"))
            {
                // This does nothing unless the new connector's stereotype is one of the two
                // ArchiMate aggregation names.
                ApplyArchimateAggregation();
            }
            else if (Type.StartsWith("BPMN2.0::"))
            {
                // BPMN connectors get a fixed forward direction on both the EA connector and the
                // model, plus a line style hint for HasLineStyle.
                _connector.Direction = "Source -> Destination";
                Direction = "from source to target";
                switch (Type)
                {
                    case "BPMN2.0::Association":
                    case "BPMN2.0::DataAssociation":
                    case "BPMN2.0::DataInputAssociation":
                    case "BPMN2.0::DataOutputAssociation":
                        _lineStyle = "OrthogonalSquare";
                        break;
                    case "BPMN2.0::MessageFlow":
                    case "BPMN2.0::SequenceFlow":
                    case "BPMN2.0::ConversationLink":
                        _lineStyle = "OrthogonalRounded";
                        break;
                }
            }
        }

        /// <summary>
        /// Initializes the internal EA connector with the given id and wraps it with an easier interface.
        /// </summary>
        /// <param name="id">The id of the connector in the EA database.</param>
        public ConnectorModel(int? id)
        {
            _guid = "";
            _eaType = "";
            _type = "";
            _sourceProperties = new();
            _targetProperties = new();
            // A null or zero id leaves an empty model whose HasConnector returns false.
            if (id == null || id == 0) { return; }

            // Any exception while reading is logged and swallowed, leaving the model only partly
            // filled.
            try
            {
                _connector = RepositoryLookup.FindConnector(id.GetValueOrDefault());
                if (_connector == null) { return; }
                _guid = _connector.ConnectorGUID;
                Name = NullableConverter.EmptyToNull(_connector.Name);
                _eaType = _connector.Type;

                ConnectorId = _connector.ConnectorID;

                Notes = NullableConverter.EmptyToNull(_connector.Notes);

                SourceProperties.ElementId = _connector.ClientID;
                TargetProperties.ElementId = _connector.SupplierID;
                SourceProperties.Name = NullableConverter.EmptyToNull(_connector.ClientEnd.Role);
                TargetProperties.Name = NullableConverter.EmptyToNull(_connector.SupplierEnd.Role);
                SourceProperties.Multiplicity = NullableConverter.EmptyToNull(_connector.ClientEnd.Cardinality);
                TargetProperties.Multiplicity = NullableConverter.EmptyToNull(_connector.SupplierEnd.Cardinality);
                SourceProperties.Scope = _connector.ClientEnd.Visibility;
                TargetProperties.Scope = _connector.SupplierEnd.Visibility;

                // Connector colour and width are the base style; for non-message types the current
                // diagram's link style is merged over them below.
                Style = new(_connector.Color, _connector.Width, true);

                DiagramId = NullableConverter.ZeroToNull(_connector.DiagramID);
                SequenceNo = NullableConverter.ZeroToNull(_connector.SequenceNo);

                if (!IsMessage())
                {
                    DiagramInfo diagram = DiagramInfo.FromCurrentDiagram();
                    if (diagram.HasId()) { MergeStyle(diagram.GetLinkStyle(ConnectorId)); }
                }

                // StyleEx is a semicolon list of name=value pairs; only LFSP and LFEP are read,
                // with the last character of the value dropped before the GUID lookup.
                string[] styleOptions = _connector.StyleEx.Split(';');

                foreach (string option in styleOptions)
                {
                    if (!option.Contains("=")) { continue; }
                    string name = option.Split('=')[0];
                    string value = option.Split('=')[1];
                    switch (name)
                    {
                        case "LFSP":
                            SourceFeature = ElementReference.FindByGuid(value.Substring(0, value.Length - 1));
                            break;
                        case "LFEP":
                            TargetFeature = ElementReference.FindByGuid(value.Substring(0, value.Length - 1));
                            break;
                        default:
                            break;
                    }
                }

                // The first two MiscData entries are passed as triggers and guard condition.
                Initialize(_connector.Direction, _connector.Subtype, _connector.MiscData[0], _connector.MiscData[1]);
            }
            catch (Exception e)
            {
                Logger.WriteError("Connector(id)", e);
            }
        }

        /// <summary>
        /// Shared final step of the row and id constructors; it relies on _eaType, _guid and the
        /// ends already being set.
        /// </summary>
        private void Initialize(string direction, string subtype, string triggers, string guardCondition)
        {
            bool reversed = false;
            // The swap and the reversed flag must go together, so DirectionMapper reads the stored
            // direction from the same perspective as the swapped ends.
            if (IsReversedDirection() == true)
            {
                // Reversed direction only concerns compositions and aggregations.
                AssociationEnd tmp = TargetProperties;
                TargetProperties = SourceProperties;
                SourceProperties = tmp;
                reversed = true;
            }
            Direction = DirectionMapper.ToDirectionKeyword(direction, reversed);
            ResolveType(subtype);

            // Triggers are kept only for state flows and transitions, guards also for control and
            // object flows; other types leave both null.
            switch (_eaType)
            {
                case "StateFlow":
                case "Transition":
                    Triggers = triggers;
                    GuardCondition = guardCondition;
                    break;
                case "ControlFlow":
                case "ObjectFlow":
                    GuardCondition = guardCondition;
                    break;
            }

            // Names are looked up after the swap, so SourceElementName matches SourceProperties.
            SourceElementName = NullableConverter.EmptyToNull(NameCache.Get(SourceProperties.ElementId));
            TargetElementName = NullableConverter.EmptyToNull(NameCache.Get(TargetProperties.ElementId));
            var dataraw = StereotypeInfo.Find("MOFProps", "connector property", "conveyed", _guid);
            // Returns once a conveyed item is found, either from MOFProps or from the itemProperty
            // tag, so the ArchiMate step below runs only for connectors without one.
            if (dataraw != null)
            {
                ConveyedItem = NameCache.Get(dataraw.Definition);
                return;
            }

            int conveyed = GetTaggedIntValue("itemProperty");
            if (conveyed != 0)
            {
                ConveyedItem = NameCache.Get(conveyed);
                return;
            }

            if (Type.Contains("ArchiMate_"))
            {
                ApplyArchimateAggregation();
            }
        }

        /// <summary>
        /// With an empty subtype it falls back to the live connector's subtype, or to an empty
        /// string when there is none, as for row-based models.
        /// </summary>
        internal void ResolveType(string subtype = "")
        {
            // Allows setting the type in differing situations

            subtype = subtype == "" ? _connector?.Subtype ?? "" : subtype;
            switch (_eaType)
            {
                // Aggregation with subtype "Strong" becomes Composition; any other subtype stays
                // Aggregation.
                case "Aggregation":
                    if (subtype == "Strong")
                    {
                        Type = "Composition";
                    }
                    else
                    {
                        // Could be sysml compo or aggregation but is differentiated in the constructor
                        Type = "Aggregation";
                    }
                    break;
                case "Realisation":
                    Type = "Realization";
                    break;
                case "Sequence":
                case "Collaboration":
                    // This mixup of sequence and collaboration is like this in EA and nothing we can do
                    Type = "Message";
                    break;
                case "StateFlow":
                case "Transition":
                    Type = "Transition";
                    break;
                case "UseCase":
                    // If includes/extend they have the additional stereotype
                    switch (subtype)
                    {
                        case "Includes":
                            Type = "Include";
                            break;
                        case "Extends":
                            Type = "Extend";
                            break;
                        default:
                            Type = "Use";
                            break;
                    }
                    break;
                default:
                    Type = _eaType;
                    break;
            }

            // UseCase connectors return before the stereotype lookup, so their Stereotypes value
            // stays as read.
            if (_eaType == "UseCase") { return; }

            // Some connectors contain the stereotype as a separate tag.

            var ds = StereotypeInfo.Find("Stereotypes", "connector property", "", _guid);
            if (ds != null)
            {
                var stereotypes = ds.ParseStereotypes();
                Stereotypes = NullableConverter.EmptyToNull(stereotypes.ToString());
                var sourceMetamodel = ((IEnumerable<string>)stereotypes).FirstOrDefault() ?? "";
                // The name after the namespace separator becomes the type with its first letter
                // upper-cased; for example "SysML1.4::block" splits into "SysML1.4", "" and
                // "block", giving Type "Block".
                if (sourceMetamodel.Contains("::"))
                {
                    string substitute = sourceMetamodel.Split(':')[2];
                    if (substitute != "")
                    {
                        substitute = char.ToUpper(substitute[0]) + substitute.Substring(1);
                        Type = substitute;
                    }
                }
            }
        }

        /// <returns>True if connector instance is valid. False if neither a connector nor a connector id is set.</returns>
        public bool HasConnector()
        {
            // A row-based model has no live connector but counts as present when its row carried a
            // non-zero id.
            return !(_connector == null && ConnectorId == 0);
        }

        private void ApplyArchimateAggregation()
        {
            // Need special care for archimate aggregation and composition types
            if (_connector == null) { return; }
            // Only the two ArchiMate aggregation stereotypes are handled; others return before any
            // change.
            if (_connector.Stereotype != "ArchiMate_Aggregation" && _connector.Stereotype != "ArchiMate_Composition") { return; }


            EA.ConnectorEnd c = _connector.ClientEnd;
            // The client end gets aggregation 1 for aggregation, 2 for composition, and the
            // direction is set to Unspecified on both the connector and the model.
            c.Aggregation = _connector.Stereotype switch
            {
                "ArchiMate_Aggregation" => 1,
                "ArchiMate_Composition" => 2,
                _ => 0
            };
            _connector.Direction = "Unspecified";
            Direction = DirectionMapper.ToDirectionKeyword("Unspecified", false);
        }

        /// <summary>
        /// Reset by each Save; holds messages for partial failures after the main update succeeded.
        /// </summary>
        [JsonIgnore]
        public string? UpdateError { get; private set; } = null;

        /// <returns>True, if the connector is valid and was written to the repository.</returns>
        public bool Save()
        {
            UpdateError = null;
            // Row-based and empty models cannot be saved and return false with no error set.
            if (_connector == null) { return false; }
            try
            {
                bool isUpdate = !_isNew;

                // Reversed types swap the ends back to EA's stored order before writing the
                // element ids.
                if (IsReversedDirection() == true)
                {
                    _connector.ClientID = TargetProperties.ElementId;
                    _connector.SupplierID = SourceProperties.ElementId;
                }
                else
                {
                    _connector.ClientID = SourceProperties.ElementId;
                    _connector.SupplierID = TargetProperties.ElementId;
                }

                // A null label keeps the connector's current direction; the keyword is then
                // derived again from what was stored, so the model matches the repository.
                _connector.Direction = DirectionMapper.ToDirectionLabel(Direction, IsReversedDirection()) ?? _connector.Direction;
                Direction = DirectionMapper.ToDirectionKeyword(_connector.Direction, IsReversedDirection());
                _connector.Name = Name;
                _connector.Notes = Notes;

                if (DiagramId != null) { _connector.DiagramID = DiagramId.GetValueOrDefault(); }
                if (SequenceNo != null) { _connector.SequenceNo = SequenceNo.GetValueOrDefault(); }
                if (Stereotypes != null) { _connector.StereotypeEx = EaReader.SwitchSysmlVersion(Stereotypes, false); }

                // A failed main update logs, records the EA error and returns false before any end
                // is written.
                if (_connector.Update() == false)
                {
                    Logger.WriteError("Connector.Update", _connector.GetLastError());
                    ErrorMessages.SetErrorOrDefault(_connector.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                    return false;
                }

                // Logged with the insert/update flag taken before _isNew is cleared.
                ModifyLog.LogChange("Connector", _connector.ConnectorID, isUpdate);
                _isNew = false;

                ConnectorId = _connector.ConnectorID; // Id will change when connector is removed and recreated from diagram.
                SourceElementName = NullableConverter.EmptyToNull(NameCache.Get(SourceProperties.ElementId));
                TargetElementName = NullableConverter.EmptyToNull(NameCache.Get(TargetProperties.ElementId));

                // cOut is the model's source end and cIn its target end; for reversed types these
                // are the supplier and client ends.
                EA.ConnectorEnd cOut, cIn;
                if (IsReversedDirection() == true)
                {
                    (cOut, cIn) = (_connector.SupplierEnd, _connector.ClientEnd);
                }
                else
                {
                    (cOut, cIn) = (_connector.ClientEnd, _connector.SupplierEnd);
                }

                cOut.Cardinality = SourceProperties.Multiplicity;
                cIn.Cardinality = TargetProperties.Multiplicity;

                cOut.Role = SourceProperties.Name;
                cIn.Role = TargetProperties.Name;

                cOut.Visibility = SourceProperties.Scope;
                cIn.Visibility = TargetProperties.Scope;

                // A null navigability from DirectionMapper keeps the end's current setting.
                cOut.Navigable = DirectionMapper.GetEndNavigability(Direction) ?? cOut.Navigable;
                cIn.Navigable = DirectionMapper.GetEndNavigabilityReversed(Direction) ?? cIn.Navigable;

                if (_eaType == "Collaboration")
                {
                    if (AggregationOverride != null)
                    {
                        cOut.Aggregation = AggregationOverride.GetValueOrDefault();
                    }
                }

                cOut.Update();
                bool successful = cIn.Update();
                bool successful2 = cOut.Update();
                // A failed end update is recorded in UpdateError, but Save still returns true;
                // when both fail, the outgoing end's error is reported.
                if (!successful2 || !successful)
                {
                    string err = (!successful2) ? cOut.GetLastError() : cIn.GetLastError();
                    Logger.WriteError("Connector.Update(ConnectorEnd)", err);
                    UpdateError = $"The connector ends (multiplicity/role/navigability) could not be saved. {err}";
                    // one alone failing is not enough to stop the process.
                }

                // Aggregation
                if (_isSysmlAggregation == true)
                {
                    // The flag passed is true for aggregation and false for composition, which
                    // carries the Strong subtype.
                    UpdateBlockPart(_connector.Subtype != "Strong");
                }

                // Include and Extend write their lowercase stereotype straight to the table; a
                // failure only adds to UpdateError.
                if (Type == "Include" || Type == "Extend")
                {
                    if (!SqlQueryResult.ExecuteSql($"UPDATE t_connector SET Stereotype = '{Type.ToLower()}' WHERE Connector_ID = {ConnectorId}"))
                    {
                        ErrorMessages.SetError(ErrorMessages.ErrorCode.UpdateFailed);
                        UpdateError = $"{UpdateError} The stereotype could not be saved. {ErrorMessages.TakeError()}".Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteError("Connector.Update", e);
                ErrorMessages.SetError(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aggregation and Nesting store their ends opposite to the model's source-to-target order.
        /// </summary>
        private bool IsReversedDirection()
        {
            return _eaType == "Aggregation" || _eaType == "Nesting";
        }

        /// <summary>
        /// Message types, both Sequence and Collaboration, take no diagram style: the id
        /// constructor skips the diagram merge, and ApplyStyle never defers.
        /// </summary>
        private bool IsMessage()
        {
            return _eaType == "Sequence" || _eaType == "Collaboration";
        }

        /// <summary>
        /// Raw EA type as stored, unlike the normalized Type property.
        /// </summary>
        internal string ConnectorType
        {
            get
            {
                return _eaType;
            }
        }

        /// <summary>
        /// Creates the part property of the target in the source block.
        /// </summary>
        /// <param name="direction">True, if the connector is not a composition.</param>
        private void UpdateBlockPart(bool direction)
        {
            // Returns without change when there is no live connector or the source element is
            // missing or not a block.
            if (_connector == null) { return; }
            ModelElement source = new(SourceProperties.ElementId);

            if (!source.IsValid()) { return; }
            if (source.MetaType.ToLower() != "block") { return; }
            source.CreatePart(TargetProperties.ElementId, _connector.ConnectorGUID, direction);
        }

        /// <summary>
        /// Applies the new form offset for the connector in the diagram, therfore moving its position.
        /// </summary>
        /// <param name="offsetInPx">The offset from the position when the ilst was created.</param>
        internal bool SaveGeometry(int offsetInPx)
        {
            // Returns false without a live connector; the write uses ConnectorId, so the connector
            // must already have an id.
            if (_connector == null) { return false; }
            // SX, SY, EX and EY start at "0" and keep this order; pairs found in MiscData[4]
            // overwrite them in place, and unknown keys are appended.
            List<KeyValuePair<string, string>> style = new()
            {
                new KeyValuePair<string, string>("SX", "0"),
                new KeyValuePair<string, string>("SY", "0"),
                new KeyValuePair<string, string>("EX", "0"),
                new KeyValuePair<string, string>("EY", "0")
            };
            // All connector styles contain the offset points.
            string connectorstyle = _connector.MiscData[4] ?? "";
            string[] stylevalues = connectorstyle.Split(';');

            foreach (string value in stylevalues)
            {
                if (!value.Contains("=")) { continue; }
                string key = value.Substring(0, value.IndexOf('='));
                // Everything after the first '=' is kept as the value.
                string valueContent = value.Substring(value.IndexOf('=') + 1);
                int idx = style.FindIndex(kvp2 => kvp2.Key == key);
                if (idx >= 0)
                {
                    style[idx] = new KeyValuePair<string, string>(key, valueContent);
                }
                else
                {
                    style.Add(new KeyValuePair<string, string>(key, valueContent));
                }
            }

            // SY becomes 35 minus the offset: an offset of 50 gives SY=-15, and with no other
            // stored keys the string is "SX=0;SY=-15;EX=0;EY=0;".
            int Y = -(offsetInPx - 35);
            int oldIndexY = style.FindIndex(kvp => kvp.Key == "SY");
            style[oldIndexY] = new KeyValuePair<string, string>("SY", Y.ToString());

            StringBuilder newConnectorStyle = new();
            foreach (var item in style)
            {
                newConnectorStyle.Append(item.Key + "=" + item.Value + ";");
            }

            Thread.Sleep(1000);
            // The style is written to the table directly, quotes escaped, not through the
            // connector object, and the SQL call's result is returned.
            return SqlQueryResult.ExecuteSql($"UPDATE t_connector SET PDATA5 = '{SqlQueryResult.EscapeSqlQuotes(newConnectorStyle.ToString())}' WHERE Connector_ID = {ConnectorId}");

        }

        /// <summary>
        /// Searches for a tagged value with the given key and returns its value, converted into an integer, if the property could null be found or could not be converted, 0 is returned.
        /// </summary>
        /// <param name="key">The tag whose value shoudl be fetched.</param>
        /// <returns>The integer of the fetched tag.</returns>
        public int GetTaggedIntValue(string key)
        {
            // Returns 0 when there is no live connector, no such tag, or the tag's first value has
            // no id.
            var prop = Property.FindProperty(_connector?.TaggedValues, key);
            if (prop?.Values == null || prop.Values.Count == 0) { return 0; }
            return prop.Values[0].Id ?? 0;
        }

        public bool MatchesTaggedValue(string act, string tag)
        {
            // Passes the connector's tagged values, or null without a live connector, to
            // Property.Set.
            return Property.Set(_connector?.TaggedValues, act, tag);
        }

        public bool MatchesTaggedValue(TaggedValue value)
        {
            return Property.Set(_connector?.TaggedValues, value);
        }

        /// <summary>
        /// Wraps the tagged values, or null when there is no live connector.
        /// </summary>
        internal Properties GetProperties()
        {
            return new Properties(_connector?.TaggedValues);
        }

        /// <summary>
        /// Reverse of ResolveType's renaming; for example "Containment" gives "Nesting", and
        /// unknown names go through EaReader.SwitchSysmlVersion.
        /// </summary>
        private string ToEaType()
        {
            switch (Type.ToLower())
            {
                case "containment":
                    return "Nesting";
                case "derive":
                    return "SysML1.4::DeriveReqt";
                case "satisfy":
                    return "SysML1.4::Satisfy";
                case "composition":
                case "sysml_composition":
                case "sysml_aggregation":
                    return "Aggregation";
                case "includes":
                case "extends":
                case "include":
                case "extend":
                    return "UseCase";
                case "message":
                    return "Sequence";
                case "realization":
                    return "Realisation";
                default:
                    return EaReader.SwitchSysmlVersion(Type, false);
            }
        }

        internal void SetDirectionFromType()
        {
            // Types not matched here keep their current Direction; the flow and trace checks both
            // run and set the same value.
            if (_eaType == "Dependency" || _eaType == "UseCase" || _eaType == "Realisation" || _eaType == "Generalization")
            {
                Direction = "from source to target";
                return;
            }
            if (_eaType == "Nesting")
            {
                Direction = "from target to source";
                return;
            }
            if (_eaType.ToLower().EndsWith("flow"))
            {
                Direction = "from source to target";
            }
            if (_eaType.ToLower().Contains("trace"))
            {
                Direction = "from source to target";
            }
        }

        internal bool HasLineStyle(string? lineStyle)
        {
            // A null argument falls back to the style chosen at creation; with neither,
            // MatchesLineStyle returns true.
            return MatchesLineStyle(lineStyle ?? _lineStyle);
        }

        private bool MatchesLineStyle(string? lineStyle)
        {
            if (lineStyle == null) { return true; }
            string tagValue;
            // Unknown style names are compared against an empty tag value.
            switch (lineStyle)
            {
                case "OrthogonalSquare":
                    tagValue = "orthogonalS";
                    break;
                case "OrthogonalRounded":
                    tagValue = "orthogonalR";
                    break;
                default:
                    tagValue = "";
                    break;
            }
            return MatchesTaggedValue("_lineStyle", tagValue);
        }

        public void ApplyStyle(LineStyle style, int diagramId)
        {
            // Each call first clears any deferred style, so only the latest diagram id is kept.
            _styleDiagramId = 0;
            if (_connector == null) { return; }
            Style = style;

            // A real diagram id on a non-message connector defers the style; -1, 0 or a message
            // type writes colour and width straight to the connector.
            if (diagramId != -1 && diagramId != 0 && !IsMessage())
            {
                // Applied later together with the diagram data.
                _styleDiagramId = diagramId;
                return;
            }

            if (Style.LineColor != null)
            {
                _connector.Color = Style.LineColor.ToPacked();
            }
            if (Style.Width != null)
            {
                _connector.Width = Style.Width.Width;
            }
        }

        /// <returns>True, if not outdated, or could be succesfully updated.</returns>
        public bool ApplyPendingStyle()
        {
            // Nothing deferred counts as success; the deferred id is not cleared here, so a second
            // call applies it again.
            if (_styleDiagramId == 0) { return true; } // No action required.
            DiagramInfo diagram = new(_styleDiagramId);
            if (!diagram.HasId())
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                return false;
            }
            return diagram.ApplyConnectorStyle(this);
        }

        internal void SetTransitionDetails(bool? async, bool? returnValue, string? paramsXML, string? returns)
        {
            if (_connector == null) { return; }
            // A value is written when one is given or when none is stored yet; a missing async
            // defaults to Synchronous.
            if (async != null || _connector.MiscData[0] == "")
            {
                if (async == true)
                {
                    _connector.TransitionEvent = "Asynchronous";
                }
                else
                {
                    _connector.TransitionEvent = "Synchronous";
                }
            }
            // Sets the IsReturn property to the given value, or false when none is given and none
            // is stored.
            if (returnValue != null || _connector.MiscData[3] == "")
            {
                foreach (EA.Property item in _connector.Properties)
                {
                    if (item.Name != "IsReturn") { continue; }
                    item.Value = returnValue ?? false;
                    break;
                }
            }

            if (_connector.MiscData[2] == "")
            {
                // "Create" or "Delete" is usually not parsed in XMI and not mapped responsibely either. Fix and discard the rest.
                _connector.TransitionAction = "Call";
            }

            // Existing retval and paramsDlg values are read before the guard is rebuilt, so null
            // arguments keep them; with a stored "retval=int;params=;paramsDlg=x;", returns null
            // and paramsXML "y", the guard becomes "retval=int;params=;paramsDlg=y;".
            string currentReturns = GetGuardParameter("retval");
            string currentParams = GetGuardParameter("paramsDlg");

            paramsXML ??= currentParams;
            returns ??= currentReturns;

            _connector.TransitionGuard = $"retval={returns};params=;paramsDlg={paramsXML};";
        }

        /// <summary>
        /// Returns the value of the given parameter in the transition guard.
        /// </summary>
        /// <param name="key">The name of the parameter.</param>
        /// <returns>The value of the parameter, or an empty string if it is not set.</returns>
        private string GetGuardParameter(string key)
        {
            // Callers must have checked _connector; a value only runs up to the next '=' in the
            // parameter.
            foreach (string param in _connector!.MiscData[1].Split(';'))
            {
                if (!param.Contains("=")) { continue; }
                if (param.Split('=')[0] != key) { continue; }
                return param.Split('=')[1];
            }
            return "";
        }

        public void MergeStyle(LineStyle? value)
        {
            // Empty or null styles leave Style unchanged.
            if (value == null) { return; }
            if (value.LineColor == null && value.Width == null) { return; }

            if (Style == null)
            {
                // A missing style starts as the -1, -1 placeholder, and then only the parts set in
                // value are copied over it.
                Style = new(-1, -1, false);
            }
            if (value.LineColor != null)
            {
                Style.LineColor = value.LineColor;
            }

            if (value.Width != null)
            {
                Style.Width = value.Width;
            }
        }
    }
}
