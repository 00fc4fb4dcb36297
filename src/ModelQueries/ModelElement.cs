/*
 * Wraps one element of an EA repository as a JSON-serializable object that can be read, created,
 * changed and written back. An instance is filled from a key/value row, from a live EA.Element, or
 * from an element ID, and `CompleteLoad` then derives the display type, stereotypes and classifier
 * name, and records the name in `NameCache`. The live handle in `repositoryElement` is loaded
 * lazily through `LoadById` before most writes. `Save` copies the public fields onto that handle
 * and calls `Update`, then patches `t_object` columns the API path does not reach with raw SQL.
 * Most failures are logged and reported through `ErrorMessages` as `false` or `null` results
 * rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EA;


namespace ModelQueries
{
    /// <summary>
    /// UML Element
    /// </summary>
    internal class ModelElement
    {
        #region プロパティ
        /// <summary>
        /// Live EA handle. It stays null for instances built from a key/value row until `LoadById`
        /// fetches it, and it is reset to null when creation fails. `LoadById` skips the lookup
        /// whenever it is already set, so repeated calls reuse the same handle.
        /// </summary>
        private Element repositoryElement;
        /// <summary>
        /// Set only by the private creating constructor after `AddNew`, and cleared after a
        /// successful `Save`. `Save` reads it before clearing it and passes the derived flag to
        /// `ModifyLog.LogChange`.
        /// </summary>
        private bool isCreated;
        /// <summary>
        /// Raw EA subtype number. `GetSubtypeMetaType` maps it to a display name, and the creating
        /// constructor writes it to the new element.
        /// </summary>
        private int subtype;
        private int elementId;
        /// <summary>
        /// Starts as an empty string rather than null, so the SQL built in `NormalizeMetaType`,
        /// `GetActionKind` and `SetClassifierGuid` always has a GUID operand.
        /// </summary>
        private string elementGuid = "";
        private string name = "";
        private string alias;
        /// <summary>
        /// Display type returned to callers, which differs from `elementType`. An empty value makes
        /// `IsValid` return false.
        /// </summary>
        private string metaType = "";
        private string stereotypeText;
        private string description;
        private string multiplicity;
        private int packageId;
        /// <summary>
        /// Null rather than 0 when the element has no owning element; `Load` converts an EA
        /// ParentID of 0 with `ZeroToNull`.
        /// </summary>
        private int? parentId;
        /// <summary>
        /// Null when no classifier is set. `Save` writes it to either PropertyType or ClassifierID
        /// depending on the EA type, and primitive IDs are written by GUID instead.
        /// </summary>
        private int? classifierId;
        private Bounds position;

        /// <summary>
        /// Element ID (stored in EA repository)
        /// </summary>
        [JsonPropertyName("elementID")]
        public int ElementId
        {
            // Private setter: the ID comes only from a load, from the key/value row, or from the
            // repository after a successful `Save`.
            get
            {
                return this.elementId;
            }
            private set
            {
                this.elementId = value;
            }
        }

        /// <summary>
        /// Not serialized. It is used as the key for `NameCache`, stereotype lookup and the
        /// GUID-based SQL in this class.
        /// </summary>
        private string ElementGuid
        {
            get
            {
                return this.elementGuid;
            }
            set
            {
                this.elementGuid = value;
            }
        }

        /// <summary>
        /// Element Name
        /// </summary>
        [JsonPropertyName("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Alias
        /// </summary>
        [JsonPropertyName("alias")]
        public string Alias
        {
            get
            {
                return this.alias;
            }
            internal set
            {
                this.alias = value;
            }
        }

        /// <summary>
        /// UML Type : "Class", "Activity", etc.
        /// </summary>
        [JsonPropertyName("type")]
        public string MetaType
        {
            get
            {
                return this.metaType;
            }
            private set
            {
                this.metaType = value;
            }
        }

        /// <summary>
        /// Stereotypes
        /// </summary>
        [JsonPropertyName("stereotypes")]
        public string Stereotypes
        {
            get
            {
                return this.stereotypeText;
            }
            set
            {
                this.stereotypeText = value;
            }
        }

        /// <summary>
        /// Description
        /// </summary>
        [JsonPropertyName("description")]
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        /// <summary>
        /// Multiplicity
        /// </summary>
        [JsonPropertyName("multiplicity")]
        public string Multiplicity
        {
            get
            {
                return this.multiplicity;
            }
            set
            {
                this.multiplicity = value;
            }
        }

        /// <summary>
        /// Owning Package ID
        /// </summary>
        [JsonPropertyName("owning packageID")]
        public int PackageId
        {
            get
            {
                return this.packageId;
            }
            internal set
            {
                this.packageId = value;
            }
        }

        /// <summary>
        /// Owning parent ID
        /// </summary>
        [JsonPropertyName("owning elementID")]
        public int? ParentId
        {
            // JSON name "owning elementID"; `Save` writes null as 0.
            get
            {
                return this.parentId;
            }
            internal set
            {
                this.parentId = value;
            }
        }

        /// <summary>
        /// Classifier ID
        /// </summary>
        [JsonPropertyName("elementID of classifier")]
        public int? ClassifierId
        {
            // For Ports, `Save` may replace this with the classifier of the referenced Port before
            // writing.
            get
            {
                return this.classifierId;
            }
            internal set
            {
                this.classifierId = value;
            }
        }

        /// <summary>
        /// Classifier name
        /// </summary>
        [JsonPropertyName("name of classifier")]
        public string ClassifierName { get; private set; }

        /// <summary>
        /// Linked diagram ID
        /// </summary>
        [JsonPropertyName("linked (navigable) diagramID")]
        public int? DiagramId { get; private set; }

        /// <summary>
        /// Position in the diagram
        /// </summary>
        [JsonPropertyName("position in the current diagram")]
        public Bounds Position
        {
            // Only assigned by callers; nothing in this class reads it.
            get
            {
                return this.position;
            }
            set
            {
                this.position = value;
            }
        }

        /// <summary>
        /// Creation date
        /// </summary>
        [JsonPropertyName("created date/time")]
        public DateTime? CreatedDate { get; private set; }

        /// <summary>
        /// Modification date
        /// </summary>
        [JsonPropertyName("last modified date/time")]
        public DateTime? ModifiedDate { get; private set; }

        /// <summary>
        /// Use case scenario
        /// </summary>
        [JsonPropertyName("use case scenario")]
        public TestScenario UseCaseScenario { get; private set; }

        /// <summary>
        /// Applied diagram appearance
        /// </summary>
        [JsonPropertyName("applied format")]
        public ElementStyle AppliedFormat { get; private set; }

        /// <summary>
        /// First miscellaneous data field of the element (`MiscData[0]`, or key "P1" in a row).
        /// Depending on the type it holds a linked diagram ID, a package reference ID, or a
        /// classifier GUID, so it must be set before `NormalizeMetaType` and `CompleteLoad` run.
        /// </summary>
        private string pdata1 = "";
        /// <summary>
        /// EA's own type string, such as "StateNode" or "Action". `NormalizeMetaType` switches on
        /// it, and it is what `AddNew` receives when creating. `CompleteLoad` may overwrite it with
        /// a qualified stereotype.
        /// </summary>
        private string elementType = "";
        /// <summary>
        /// "CallBehavior" or "CallOperation" when known. Empty means `NormalizeMetaType` must read
        /// it from the custom properties with `GetActionKind`.
        /// </summary>
        private string actionKind = "";
        /// <summary>
        /// GUID of the operation a CallOperationAction refers to. `NormalizeMetaType` fills it, and
        /// `CompleteLoad` resolves it into ClassifierId and ClassifierName.
        /// </summary>
        private string callClassifierGuid = "";

        /// <summary>
        /// Error message of the last save
        /// </summary>
        [JsonIgnore]
        public string SaveError { get; private set; }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Builds an instance from a query row without touching the EA API, so `repositoryElement`
        /// stays null. A null row leaves all fields at their defaults and skips `CompleteLoad`.
        /// </summary>
        public ModelElement(StringPairList obj)
        {
            if (obj == null)
                return;

            Name = obj.GetText("NM", "");
            elementType = obj.GetText("TP", "");
            MetaType = elementType;
            subtype = obj.GetInt("SU", 0);
            ElementId = obj.GetInt("OID", 0);
            ElementGuid = obj.GetText("GID", "");
            PackageId = obj.GetInt("PC", 0);
            // An empty "PID" or "CLID" text becomes null through `ParseNullableInt`, so the two
            // nullable IDs keep "absent" distinct from 0.
            ParentId = NullableConverter.ParseNullableInt(obj.GetText("PID", ""));
            ClassifierId = NullableConverter.ParseNullableInt(obj.GetText("CLID", ""));
            pdata1 = obj.GetText("P1", "");
            callClassifierGuid = obj.GetText("CGID", "");

            // CreatedDate is never set on this path, so `CompleteLoad` stops before loading the
            // use case scenario.
            this.CompleteLoad();
        }

        /// <summary>
        /// Wraps an existing EA.Element with the light load. That path sets the basic fields, the
        /// display type and the name cache, but not dates, classifier, stereotypes or format.
        /// Exceptions are logged and leave a partly filled instance.
        /// </summary>
        public ModelElement(Element eaElement = null)
        {
            if (eaElement == null)
                return;

            try
            {
                this.Load(eaElement, false);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element(eaElement)", ex);
            }
        }

        /// <summary>
        /// メタモデルプロファイルの要素を取得
        /// </summary>
        public static ModelElement FindOrCreate(Collection Elements, string name, string underscoredPp_type)
        {
            // EA側のクラスの(一つ目の)ステレオタイプとして指定した場合は、エスケープ文字を除去
            underscoredPp_type = underscoredPp_type.Replace("[", "").Replace("]", "").Replace("'", "");

            // The brackets and quotes are stripped before this check, so a call with null
            // `Elements` still runs `Replace` on the type string first.
            if (Elements == null)
            {
                return null;
            }

            // Only types that `UniqueTypeRegistry` reports as unique are reused from the element
            // cache. For other types every call creates a new element.
            if (UniqueTypeRegistry.IsUniqueType(underscoredPp_type))
            {
                // ステレオタイプ指定の場合はElementキャッシュから検索
                foreach (ModelElement element in ElementCollection.Find(name, true))
                {
                    // A cached element matches when either its display type or its stereotype text
                    // equals the cleaned type. For example, an input of "[Block]" becomes "Block"
                    // and matches an element whose MetaType is "Block".
                    if (element.MetaType == underscoredPp_type || element.Stereotypes == underscoredPp_type)
                    {
                        return element;
                    }
                }
            }

            // 見つからない場合は新規にメタモデルプロファイルの要素を作成
            return new ModelElement(Elements, underscoredPp_type);
        }

        /// <summary>
        /// Creates a new, not yet saved element in `Elements` from a loose type name. The switch
        /// maps the lowercased name to EA's type, subtype and display type. For example,
        /// "ActivityFinal" becomes "activityfinal", giving StateNode with subtype 101, and
        /// `GetSubtypeMetaType` returns "ActivityFinal". Unknown names fall to the default branch.
        /// </summary>
        private ModelElement(Collection Elements, string actual_type)
        {
            string iconStereotype = "";
            bool createChild = false;

            // Names differing only in case select the same branch. "fork", "join" and "fork/join"
            // all produce the same Synchronization element.
            switch (actual_type.ToLower())
            {
                // Requirements are the only case that sets `createChild`. Their element is saved
                // and fully reloaded right away, while every other type stays unsaved until
                // `Save`.
                case "sysml1.5::requirement":
                    this.elementType = "SysML1.4::Requirement";
                    this.metaType = "Requirement";
                    createChild = true;
                    break;
                case "block":
                    this.elementType = "SysML1.4::Block";
                    this.metaType = "Block";
                    break;
                case "interfaceblock":
                    this.elementType = "SysML1.4::InterfaceBlock";
                    this.metaType = "InterfaceBlock";
                    break;
                case "activityinitial":
                    this.elementType = "StateNode";
                    this.subtype = 100;
                    // `metaType` is still empty here, so any subtype without a mapped name would
                    // fall back to `elementType` inside `GetSubtypeMetaType`.
                    this.metaType = this.GetSubtypeMetaType();
                    break;
                case "activityfinal":
                    this.elementType = "StateNode";
                    this.subtype = 101;
                    this.metaType = this.GetSubtypeMetaType();
                    break;
                case "activityflowfinal":
                    this.elementType = "StateNode";
                    this.subtype = 102;
                    this.metaType = this.GetSubtypeMetaType();
                    break;
                case "stateinitial":
                case "initialstate":
                    this.elementType = "StateNode";
                    this.subtype = 3;
                    this.metaType = this.GetSubtypeMetaType();
                    break;
                case "statefinal":
                case "finalstate":
                    this.elementType = "StateNode";
                    this.subtype = 4;
                    this.metaType = this.GetSubtypeMetaType();
                    break;
                case "diagramgate":
                    this.elementType = "MessageEndpoint";
                    this.subtype = 2;
                    this.metaType = "DiagramGate";
                    break;
                case "fork/join":
                case "fork":
                case "join":
                    this.elementType = "Synchronization";
                    this.metaType = "Fork/Join";
                    break;
                case "merge":
                    this.elementType = "MergeNode";
                    this.metaType = "Merge";
                    break;
                case "bpmn2.0::startevent":
                    this.elementType = "Event";
                    this.metaType = "StartEvent";
                    iconStereotype = "BPMN2.0::StartEvent";
                    break;
                case "bpmn2.0::intermediateevent":
                    this.elementType = "Event";
                    this.metaType = "IntermediateEvent";
                    iconStereotype = "BPMN2.0::IntermediateEvent";
                    break;
                case "bpmn2.0::endevent":
                    this.elementType = "Event";
                    this.metaType = "EndEvent";
                    iconStereotype = "BPMN2.0::EndEvent";
                    break;
                case "callbehavioraction":
                    this.elementType = "Action";
                    this.metaType = "CallBehaviorAction";
                    this.actionKind = "CallBehavior";
                    break;
                case "calloperationaction":
                    this.elementType = "Action";
                    this.metaType = "CallOperationAction";
                    this.actionKind = "CallOperation";
                    break;
                default:
                    // Unlisted types keep the caller's spelling as the display type and pass the
                    // EA type through `SwitchSysmlVersion`.
                    this.elementType = EaReader.SwitchSysmlVersion(actual_type, false);
                    this.metaType = actual_type;
                    break;
            }

            try
            {
                this.repositoryElement = Elements.AddNew("", this.elementType);
                this.isCreated = true;

                // The stereotype is written only for plain types with no action kind. Only the
                // BPMN branches set `iconStereotype`, so the other plain types get an empty
                // stereotype.
                if (!this.elementType.Contains("::") && this.actionKind == "")
                {
                    this.repositoryElement.Stereotype = iconStereotype;
                }

                this.repositoryElement.Subtype = this.subtype;

                if (createChild)
                {
                    // Requirements are saved immediately so the reload can read the
                    // repository-assigned ID and GUID. On failure the handle is dropped, so
                    // `IsValid` returns false because `ElementId` is still 0.
                    if (!this.repositoryElement.Update())
                    {
                        Logger.WriteError("Element.New", this.repositoryElement.GetLastError());
                        ErrorMessages.SetErrorOrDefault(this.repositoryElement.GetLastError(), ErrorMessages.ErrorCode.CreateFailed);
                        this.repositoryElement = null;
                        return;
                    }

                    this.Load(this.repositoryElement, true);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.New", ex);
                ErrorMessages.SetError(ex);
                this.repositoryElement = null;
                return;
            }
        }

        /// <summary>
        /// A null ID becomes 0, which `LoadById` treats as "nothing to load", leaving an invalid
        /// instance.
        /// </summary>
        public ModelElement(int? ml)
        {
            this.LoadById(ml.GetValueOrDefault());
        }

        /// <summary>
        /// Full load by repository ID. It is skipped for ID 0 and when a handle is already held, so
        /// it never refreshes an existing handle. `Save`, `SetProperty`, `Clone`,
        /// `CreateConnector`, `CreateDiagram` and `ShowInProjectView` call it first, so an instance
        /// built from a row gets its handle on demand.
        /// </summary>
        private void LoadById(int ml)
        {
            if (ml == 0 || this.repositoryElement != null)
                return;

            try
            {
                this.Load(RepositoryLookup.FindElement(ml), true);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element(id)", ex);
            }
        }

        /// <summary>
        /// With `isAllProperties` false, only identity, names, notes, owner and multiplicity are
        /// copied, followed by the type normalization and name caching. The full path also reads
        /// dates, classifier, misc data and format, and then runs `CompleteLoad`.
        /// </summary>
        private void Load(Element eaElement = null, bool isAllProperties = true)
        {
            if (eaElement == null)
                return;

            // メンバ変数を保存
            this.repositoryElement = eaElement;

            this.ElementId = eaElement.ElementID;
            // Names are trimmed, and empty alias, notes and multiplicity become null so they
            // serialize as absent.
            this.Name = eaElement.Name.Trim();
            this.Alias = NullableConverter.EmptyToNull(eaElement.Alias);
            this.elementType = eaElement.Type; //エンティティ生成時にInvalidCastのため保持
            this.MetaType = eaElement.MetaType;
            this.subtype = eaElement.Subtype;
            this.Description = NullableConverter.EmptyToNull(eaElement.Notes);
            this.ElementGuid = eaElement.ElementGUID;
            this.PackageId = eaElement.PackageID;
            this.ParentId = NullableConverter.ZeroToNull(eaElement.ParentID);
            this.Multiplicity = NullableConverter.EmptyToNull(eaElement.Multiplicity);

            // 生成時はここまで。以下は基本-詳細時に取得。
            if (!isAllProperties)
            {
                this.NormalizeMetaType();
                NameCache.Set(this.ElementId, this.Name);
                NameCache.Set(this.ElementGuid, this.Name);
                return;
            }

            this.CreatedDate = eaElement.Created;
            this.ModifiedDate = eaElement.Modified;
            this.ClassifierId = NullableConverter.ZeroToNull(eaElement.ClassifierID);

            // 属性の場合はSysML1拡張の型検索結果で値を入れる
            if (eaElement.ClassifierID == 0){
                if (eaElement.PropertyType != 0)
                {
                    this.ClassifierId = eaElement.PropertyType;
                    this.ClassifierName = eaElement.PropertyTypeName;
                }
                else
                {
                    if (this.ClassifierName != "")
                    {
                        this.ClassifierName = eaElement.ClassifierName;
                        this.ClassifierId = PrimitiveTypeMap.NameToPrimitiveId(this.ClassifierName);
                    }
                }
            }

            // Must be read before `CompleteLoad`, which uses it for linked diagrams and for
            // GUID-based classifier lookup.
            this.pdata1 = eaElement.MiscData[0];
            this.AppliedFormat = new ElementStyle(this.ElementId);

            // If a diagram is current, that diagram's per-object style for this element is layered
            // over the element's own format through `MergeAppearance`.
            DiagramInfo diagram = DiagramInfo.FromCurrentDiagram();
            if (diagram.HasId())
            {
                this.MergeAppearance(diagram.GetObjectStyle(this.ElementId));
            }

            // `CreatedDate` has been set by this point, so `CompleteLoad` also loads the first use
            // case scenario.
            this.CompleteLoad();
        }
        #endregion

        /// <summary>
        /// Set UML Type
        /// </summary>
        internal void NormalizeMetaType()
        {
            // Converts EA's type into the display type callers see. Types not listed keep the
            // MetaType EA reported. Besides `MetaType`, some branches also set `DiagramId`,
            // `actionKind` or `callClassifierGuid`.
            switch (this.elementType)
            {
                case "Association":
                    this.MetaType = "N-ary Association";
                    break;
                case "Feature":
                    this.MetaType = "User Feature";
                    break;
                case "Sequence":
                    this.MetaType = "Object";
                    break;
                case "UMLDiagram":
                    this.MetaType = "Diagram Frame";
                    break;
                case "Package":
                case "StateNode":
                case "Text":
                    this.MetaType = this.GetSubtypeMetaType();
                    break;
                case "MessageEndpoint":
                    this.MetaType = this.subtype == 2 ? "DiagramGate" : "MessageEndpoint";
                    break;
                case "InteractionFragment":
                    // An empty display type makes `IsValid` false, so interaction fragments are
                    // never reported as valid elements.
                    this.MetaType = "";
                    break;
                case "Synchronization":
                    this.MetaType = "Fork/Join";
                    break;
                case "DecisionNode":
                    this.MetaType = "Decision";
                    break;
                case "MergeNode":
                    this.MetaType = "Merge";
                    break;
                case "InteractionOccurrence":
                    // For interaction occurrences, the misc data field holds the referenced
                    // diagram ID as text. Non-numeric text yields null.
                    this.DiagramId = NullableConverter.ParseNullableInt(this.pdata1);
                    break;
                case "Action":
                    if (this.actionKind == "")
                    {
                        // The kind is read from the stored custom properties only when it is
                        // unknown, so a kind chosen by the creating constructor is kept.
                        this.actionKind = this.GetActionKind();
                    }
                    if (this.actionKind == "CallBehavior")
                    {
                        this.MetaType = "CallBehaviorAction";
                        this.callClassifierGuid = "";
                    }
                    else if (this.actionKind == "CallOperation")
                    {
                        this.MetaType = "CallOperationAction";
                        // Reads the referenced operation's GUID directly from `t_object`, because
                        // `CompleteLoad` needs it to fill ClassifierId and ClassifierName. The
                        // GUID is escaped with `SqlQuote`.
                        SqlQueryResult xrefObject = new SqlQueryResult("SELECT Classifier_Guid FROM t_object WHERE ea_guid = " + SqlQuote(this.ElementGuid));
                        this.callClassifierGuid = xrefObject.ToString();
                        break;
                    }
                    break;
                case "ActionPin":
                    // Input and output pins are both reported as "ActionPin"; other pin meta types
                    // are left as EA gave them.
                    if (this.MetaType == "InputPin" || this.MetaType == "OutputPin")
                    {
                        this.MetaType = "ActionPin";
                    }
                    break;
            }
        }

        /// <summary>
        /// Set UML Litera
        /// </summary>
        private string GetSubtypeMetaType()
        {
            // Subtypes 8, 19 and 82 also carry a linked diagram ID in the misc data field. The
            // method therefore sets `DiagramId` as a side effect, even when the caller only wants
            // the name.
            if (this.subtype == 8 || this.subtype == 19 || this.subtype == 82)
            {
                this.DiagramId = NullableConverter.ParseNullableInt(this.pdata1);
            }

            // Known subtypes map to fixed names, such as 4 to "FinalState" and 100 to
            // "ActivityInitial". Any other subtype keeps the current display type, or the EA type
            // if the display type is empty. For example, a Package with subtype 0 and MetaType
            // "Package" stays "Package".
            return this.subtype switch {
                3 => "InitialState",
                4 => "FinalState",
                5 => "HistoryState",
                6 => "SynchronizeState",
                10 => "Junction",
                11 => "Choice",
                12 => "Terminate",
                13 => "EntryPoint",
                14 => "ExitPoint",
                15 => "DeepHistoryState",
                19 => "Hyperlink",
                20 => "PackageComponent",
                76 => "Legend",
                82 => "NavigationCell",
                100 => "ActivityInitial",
                101 => "ActivityFinal",
                102 => "ActivityFlowFinal",
                _ => this.metaType != "" ? this.metaType : this.elementType,
            };
        }

        /// <summary>
        /// Shared tail of the row constructor and the full load. `NormalizeMetaType` runs first
        /// because it fills `callClassifierGuid`, which is resolved below. The step order is:
        /// display type, name cache, stereotype override, classifier resolution, then the scenario.
        /// </summary>
        private void CompleteLoad()
        {
            this.NormalizeMetaType();
            NameCache.Set(this.ElementId, this.Name);
            NameCache.Set(this.ElementGuid, this.Name);

            // ステレオタイプの書き換え
            StereotypeInfo stereotypes = StereotypeInfo.Find("Stereotypes", "element property", "", this.ElementGuid);

            if (stereotypes != null)
            {
                DelimitedSet sa = stereotypes.ParseStereotypes();
                this.Stereotypes = NullableConverter.EmptyToNull(sa.ToString());
                string stereotype = sa.FirstOrDefault() ?? "";
                if (stereotype.Contains("::"))
                {
                    // `Split(':')` on a "::" name yields an empty middle part, so index 2 is the
                    // text after the qualifier. For example, "SysML1.4::requirement" gives
                    // "requirement", which sets elementType to the full name and metaType to
                    // "Requirement".
                    string sttype = stereotype.Split(':')[2];
                    if (sttype != "")
                    {
                        this.elementType = stereotype;
                        this.metaType = char.ToUpper(sttype[0]) + sttype.Substring(1);
                    }
                }
            }

            // Only CallOperation actions have this GUID. The operation it names replaces any
            // classifier set earlier, provided the operation lookup finds a nonzero ID.
            if (this.callClassifierGuid != "")
            {
                Operation classifierRef = new Operation(this.callClassifierGuid);

                if (classifierRef.OperationId != 0)
                {
                    this.ClassifierId =  classifierRef.OperationId;
                    this.ClassifierName = classifierRef.Name;
                }
            }

            // Names are taken from `NameCache`, so they resolve only for elements already loaded
            // in this process. A GUID in the misc data field is used only when no classifier ID or
            // name was set. A primitive's ID is taken from that GUID when it maps to one.
            if (this.ClassifierId.HasValue && this.ClassifierName == null)
            {
                this.ClassifierName = NameCache.Get(this.ClassifierId);
            }
            else if (GuidHelper.IsValidGuid(this.pdata1))
            {
                this.ClassifierName = NameCache.Get(this.pdata1);
                int primitiveId = PrimitiveTypeMap.GuidToPrimitiveId(this.pdata1);
                if (primitiveId != 0)
                {
                    this.ClassifierId = primitiveId;
                }
            }

            // `CreatedDate` is set only by the full load and by `Save`, so light loads and row
            // loads skip the scenario query.
            if (this.CreatedDate == null)
                return;

            this.UseCaseScenario = TestScenario.LoadFirst(this.ElementId);
        }

        /// <summary>
        /// An instance needs either a live handle or a nonzero ID, and a non-empty display type.
        /// Failed creation, ID 0 and interaction fragments all return false.
        /// </summary>
        public bool IsValid()
        {
            return (this.repositoryElement != null || this.ElementId != 0) && this.MetaType != "";
        }

        /// <summary>
        /// Package whose reference points to the given ID
        /// </summary>
        public bool IsPackageWithId(int id)
        {
            // For package elements, the misc data field is parsed as an integer reference.
            // Non-numeric or empty text returns false.
            return this.MetaType == "Package" && int.TryParse(this.pdata1, out var xrefIDInt) && xrefIDInt == id;
        }

        /// <summary>
        /// Search and create(default) metamodel Element
        /// </summary>
        public ModelElement FindChildElement(string name, string metatype)
        {
            // Requires a loaded handle, because it reads the child collection from
            // `repositoryElement` directly. Name and type are trimmed before the lookup or
            // creation in `FindOrCreate`.
            return ModelElement.FindOrCreate(this.repositoryElement.Elements, name.Trim(), metatype.Trim());
        }

        /// <summary>
        /// Search child diagrams
        /// </summary>
        internal DiagramCollection ChildrenQuery()
        {
            // The ID is an int formatted into the filter, so no quoting is needed.
            return new DiagramCollection(string.Format("WHERE ParentID = {0}", this.ElementId));
        }

        internal DiagramInfo GetCompositeDiagram()
        {
            // Returns null when there is no handle, no composite diagram, or the diagram object
            // has no ID.
            if (this.repositoryElement?.CompositeDiagram == null)
            {
                return null;
            }

            DiagramInfo diagram = new DiagramInfo(this.repositoryElement.CompositeDiagram);

            if (!diagram.HasId())
            {
                return null;
            }

            return diagram;
        }

        /// <summary>
        /// Search child elements
        /// </summary>
        internal ElementCollection ChildrenListQuery()
        {
            // Direct children only: the filter matches ParentID, not the package.
            return new ElementCollection(string.Format("WHERE ParentID = {0}", this.ElementId));
        }

        /// <summary>
        /// EA.Connector (through self)
        /// </summary>
        internal ConnectorCollection ConnectorsQuery()
        {
            // Connectors in which this element is at either end, excluding Sequence connectors.
            return new ConnectorCollection(string.Format("WHERE (Start_Object_ID = {0} OR End_Object_ID = {1}) AND NOT Connector_Type = 'Sequence'", this.ElementId, this.ElementId));
        }

        /// <summary>
        /// EA.Method
        /// </summary>
        internal OperationCollection MethodsQuery()
        {
            // Ordered by the stored position, then by name, for a stable listing.
            return new OperationCollection(string.Format("WHERE Object_ID = {0} ORDER BY Pos, Name", this.ElementId));
        }

        /// <summary>
        /// EA.Attribute
        /// </summary>
        internal AttributeCollection AttributesQuery()
        {
            return new AttributeCollection(string.Format("WHERE Object_ID = {0} ORDER BY Pos, Name", this.ElementId));
        }

        /// <summary>
        /// TaggedValue
        /// </summary>
        internal Properties GetTaggedValues()
        {
            // Requires a loaded handle. The ordinary tagged values are wrapped first, and the
            // custom properties are then added from the same element.
            Properties properties = new Properties(this.repositoryElement.TaggedValues);
            properties.LoadCustomProperties(this.repositoryElement);

            return properties;
        }

        /// <summary>
        /// EA.Diagram
        /// </summary>
        internal DiagramCollection DiagramsQuery()
        {
            // Lists diagrams that show this element directly, or that show any object whose PDATA1
            // holds this element's GUID or whose Classifier is this element's ID. The subqueries
            // refer to the outer diagram row as `d`.
            return new DiagramCollection(string.Format("WHERE EXISTS (SELECT 1 FROM t_diagramobjects do WHERE d.Diagram_ID = do.Diagram_ID AND do.Object_ID = {0}) OR EXISTS (SELECT 1 FROM t_diagramobjects do, t_object o WHERE d.Diagram_ID = do.Diagram_ID AND do.Object_ID = o.Object_ID AND (o.PDATA1 = '{1}' OR o.Classifier = {2}))", this.ElementId, this.ElementGuid, this.ElementId));
        }

        /// <summary>
        /// Move the element focus
        /// </summary>
        internal void ShowInProjectView()
        {
            // Loads the handle first, so an instance built from a row can still be shown.
            this.LoadById(this.ElementId);
            EaReader.ActiveRepository.ShowInProjectView(this.repositoryElement);
        }

        /// <summary>
        /// Update EA.Element
        /// </summary>
        public bool Save()
        {
            // `SaveError` is reset on each call. It is set only when the API update succeeds but
            // the extra column update fails, in which case `Save` still returns true.
            this.SaveError = null;

            try
            {
                this.LoadById(this.ElementId);
                // Captured before `isCreated` is cleared further down, so the change log receives
                // the state from before this save.
                var isNew = !this.isCreated; // 保存時に使用するため退避しておく

                if (this.repositoryElement.Locked)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.TargetLocked);
                    return false;
                }

                // An element cannot be its own parent. This case is written as owning element 0.
                if (this.ParentId == this.ElementId)
                {
                    this.ParentId = 0;
                }

                this.repositoryElement.Name = this.Name;
                this.repositoryElement.Alias = this.Alias;
                this.repositoryElement.Notes = this.Description;
                this.repositoryElement.PackageID = this.PackageId;
                this.repositoryElement.ParentID = this.ParentId.GetValueOrDefault();
                this.repositoryElement.Multiplicity = this.Multiplicity ?? "";
                // Collects "column = value" pairs that are written with one raw UPDATE after the
                // API save, for values the handle does not set here.
                var extendField = new DelimitedSet("", ',');
                // When a Port's classifier is itself a Port, the referenced Port's GUID goes to
                // PDATA3, and the classifier becomes that Port's own classifier.
                if (this.repositoryElement.Type == "Port")
                {
                    if (this.ClassifierId != null && this.ClassifierId > 0) {
                        ModelElement type = new ModelElement(this.ClassifierId);
                        if (type.IsValid() && type.MetaType == "Port")
                        {
                            extendField.AddItems("PDATA3 = " + SqlQuote(type.ElementGuid));
                            this.ClassifierId = type.ClassifierId;
                        }
                    }
                }

                // Primitive types are stored by GUID rather than by ID. Both ID fields are
                // cleared, and the GUID is written to Classifier_guid for activity parameters and
                // pins, or to PDATA1 for other types.
                var classifierGuid = PrimitiveTypeMap.PrimitiveIdToGuid(this.ClassifierId);
                if (classifierGuid != null)
                {
                    this.repositoryElement.ClassifierID = 0;
                    this.repositoryElement.PropertyType = 0;
                    if(this.elementType == "ActivityParameter" || this.elementType == "ActionPin")
                    {
                        extendField.AddItems("Classifier_guid = " + SqlQuote(classifierGuid));
                    }
                    else
                    {
                        extendField.AddItems("PDATA1 = " + SqlQuote(classifierGuid));
                    }
                }
                else
                {
                    // With no classifier, the GUID column that type uses is blanked so an earlier
                    // primitive type does not remain.
                    if (this.ClassifierId.GetValueOrDefault() == 0)
                    {
                        if (this.elementType == "ActivityParameter" || this.elementType == "ActionPin")
                        {
                            extendField.AddItems("Classifier_guid = ''");
                        }
                        else
                        {
                            extendField.AddItems("PDATA1 = ''");
                        }
                    }
                    // Ports and Parts keep their type in PropertyType; every other type uses
                    // ClassifierID.
                    switch (this.repositoryElement.Type)
                    {
                        case "Port":
                        case "Part":
                            this.repositoryElement.PropertyType = this.ClassifierId.GetValueOrDefault();
                            break;
                        default:
                            this.repositoryElement.ClassifierID = this.ClassifierId.GetValueOrDefault();
                            break;
                    }
                }

                if (this.Stereotypes != null)
                {
                    // Written only when Stereotypes is non-null, so a null value leaves the
                    // existing stereotype untouched. The same mapped text goes to both Stereotype
                    // and StereotypeEx.
                    this.repositoryElement.Stereotype = EaReader.SwitchSysmlVersion(this.Stereotypes, false);
                    this.repositoryElement.StereotypeEx = EaReader.SwitchSysmlVersion(this.Stereotypes, false);
                }

                // On failure the method returns false before the change log, the ID refresh and
                // the raw SQL, so nothing below runs for a failed update.
                if (!this.repositoryElement.Update())
                {
                    Logger.WriteError("Element.Update", this.repositoryElement.GetLastError());
                    ErrorMessages.SetErrorOrDefault(this.repositoryElement.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                    return false;
                }

                ModifyLog.LogChange("Element", this.repositoryElement.ElementID, isNew);

                this.isCreated = false;

                // ID and GUID are read back after `Update` because a newly added element gets them
                // only then. The UPDATE below needs this ID.
                this.ElementId = this.repositoryElement.ElementID;
                this.ElementGuid = this.repositoryElement.ElementGUID;
                NameCache.Set(this.ElementId, this.Name);
                NameCache.Set(this.ElementGuid, this.Name);
                this.CreatedDate = this.repositoryElement.Created;
                this.ModifiedDate = this.repositoryElement.Modified;

                if (!extendField.IsEmpty())
                {
                    // The column patch runs after the API update, which would otherwise be applied
                    // after it. A failure here keeps `Save` returning true and records the message
                    // in `SaveError`.
                    if (!SqlQueryResult.ExecuteSql(string.Format("UPDATE t_object SET {0} WHERE Object_ID = {1}", extendField, this.ElementId)))
                    {
                        ErrorMessages.SetError(ErrorMessages.ErrorCode.UpdateFailed);
                        this.SaveError = "The type (classifier) could not be saved. " + ErrorMessages.TakeError();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.Update", ex);
                ErrorMessages.SetError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the handle first, then writes one custom property through
        /// `Property.SetCustomProperty`.
        /// </summary>
        public bool SetProperty(TaggedValue tagName)
        {
            this.LoadById(this.ElementId);

            return Property.SetCustomProperty(this.repositoryElement, tagName);
        }

        public bool SetProperty(string tagName, string value)
        {
            this.LoadById(this.ElementId);

            // The null-conditional means that an element that could not be loaded passes null
            // tagged values to `Property.Set`.
            return Property.Set(this.repositoryElement?.TaggedValues, tagName, value);
        }

        /// <summary>
        /// Duplicate
        /// </summary>
        internal ModelElement Clone()
        {
            try
            {
                this.LoadById(this.ElementId);

                // The copy is persisted with `Update` before being wrapped. Its tagged values are
                // refreshed so the light-load constructor sees them.
                Element clone = this.repositoryElement.Clone();

                if (!clone.Update())
                {
                    Logger.WriteError("Element.Clone", clone.GetLastError());
                    ErrorMessages.SetErrorOrDefault(clone.GetLastError(), ErrorMessages.ErrorCode.CreateFailed);
                    return null;
                }

                clone.TaggedValues.Refresh();
                return new ModelElement(clone);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.Clone", ex);
                ErrorMessages.SetError(ex);
                return null;
            }
        }

        public ConnectorModel CreateConnector(string type, int? linkRefID)
        {
            // A null type or a missing target ID returns null before any repository access.
            if (type == null || !linkRefID.HasValue)
            {
                return null;
            }

            try
            {
                this.LoadById(this.ElementId);

                // The connector is only prepared here. This element is the source, `linkRefID` is
                // the target, and the caller is responsible for saving it.
                ConnectorModel connector = new ConnectorModel(this.repositoryElement.Connectors, type);
                connector.TargetProperties.ElementId = linkRefID.Value;
                connector.SourceProperties.ElementId = this.ElementId;

                return connector;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.CreateConnector", ex);
                ErrorMessages.SetError(ex);

                return null;
            }
        }

        /// <summary>
        /// Adds an unnamed Part under this element, typed by `type` through PropertyType. It needs
        /// a loaded handle and does not call `LoadById`, so an instance built from a row without a
        /// handle does nothing.
        /// </summary>
        public void CreatePart(int type, string name, bool isReference)
        {
            if (this.repositoryElement == null)
            {
                return;
            }

            try
            {
                Element element = this.repositoryElement.Elements.AddNew("", "Part");
                element.PropertyType = type;
                element.Name = "";
                if (!element.Update())
                {
                    Logger.WriteError("Element.CreatePart", element.GetLastError());
                    return;
                }

                // The flag is stored in the custom property text as -1 when `isReference` is true
                // and 0 otherwise.
                int v = isReference ? -1 : 0;
                // Adds a CustomProperties row with a new uppercase GUID, linked to the part's GUID
                // as client, with the given name as supplier. It must run after `Update`, which
                // assigns the ElementGUID used here.
                SqlQueryResult.ExecuteSql($"INSERT INTO t_xref (XrefID, Name, Type, Visibility, Partition, Description, Client, Supplier) VALUES ({SqlQuote(GuidHelper.CreateUpperGuid())}, 'CustomProperties', 'element property', 'Public', 0, '@PROP=@NAME=_connectorRef@ENDNAME;@TYPE=string@ENDTYPE;@VALU=<SOURCE>@ENDVALU;@PRMT=@ENDPRMT;@ENDPROP;@PROP=@NAME=isReference@ENDNAME;@TYPE=boolean@ENDTYPE;@VALU={v}@ENDVALU;@PRMT=@ENDPRMT;@ENDPROP;', {SqlQuote(element.ElementGUID)}, {SqlQuote(name)})");
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.CreatePart", ex);
            }
        }

        /// <summary>
        /// Create EA.Diagram
        /// </summary>
        public DiagramInfo CreateDiagram(string name)
        {
            // An empty name returns an empty diagram object instead of creating anything.
            // `CreateDiagram` does the same when the handle is missing or creation throws.
            if (name == "")
            {
                return new DiagramInfo(0);
            }

            this.LoadById(this.ElementId);

            try
            {
                if (this.repositoryElement == null)
                {
                    return new DiagramInfo(0);
                }

                return new DiagramInfo(this.repositoryElement.Diagrams, name);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.CreateDiagram", ex);
                ErrorMessages.SetError(ex);
                return new DiagramInfo(0);
            }
        }

        /// <summary>
        /// Reads the live collection from the handle, unlike `MethodsQuery`, which builds an SQL
        /// filter. Returns null without a handle.
        /// </summary>
        internal OperationCollection GetMethods()
        {
            if (this.repositoryElement == null)
            {
                return null;
            }

            return new OperationCollection(this.repositoryElement.Methods);
        }

        /// <summary>
        /// Live collection from the handle, the counterpart of `AttributesQuery`; null without a
        /// handle.
        /// </summary>
        internal AttributeCollection GetAttributes()
        {
            if (this.repositoryElement == null)
            {
                return null;
            }

            return new AttributeCollection(this.repositoryElement.Attributes);
        }

        internal bool IsRequirement()
        {
            // The stored type goes through the same `SwitchSysmlVersion` mapping used by the
            // creating constructor, then is compared with one qualified name.
            return EaReader.SwitchSysmlVersion(this.elementType, false) == "SysML1.4::Requirement";
        }

        /// <summary>
        /// Change Call Behavior Action type
        /// </summary>
        internal void SetAsAction(string operation)
        {
            // Changes only the handle and its custom property. Nothing here calls `Update`, so the
            // change is kept only when the element is saved later.
            this.repositoryElement.Type = "Action";
            this.SetActionKind(operation);
        }

        /// <summary>
        /// Change Call Operation Action type
        /// </summary>
        internal void UpdateClassifierGuid(string classifierGUID)
        {
            // Writes through SQL, bypassing the handle, then notifies EA that the element changed
            // through `AdviseElementChange`.
            this.SetClassifierGuid(classifierGUID);
            EaReader.ActiveRepository.AdviseElementChange(this.ElementId);
        }

        /// <summary>
        /// Update ActionKind
        /// </summary>
        private void SetActionKind(string kind)
        {
            // Only the first custom property named "kind" is changed. If none exists, nothing
            // happens.
            foreach (CustomProperty cp in this.repositoryElement.CustomProperties)
            {
                if (cp.Name == "kind")
                {
                    cp.Value = kind;
                    break;
                }
            }
        }

        /// <summary>
        /// Update Behavior
        /// </summary>
        private void SetClassifierGuid(string guid)
        {
            // Matches by element GUID. A stale or empty GUID updates no row.
            SqlQueryResult.ExecuteSql("UPDATE t_object SET Classifier_guid = " + SqlQuote(guid) + " WHERE ea_guid = " + SqlQuote(this.ElementGuid));
        }

        /// <summary>
        /// EA.CustomProperty
        /// </summary>
        private string GetActionKind()
        {
            // Reads the serialized custom properties of this element, keyed by GUID.
            SqlQueryResult xrefObject = new SqlQueryResult("SELECT Description FROM t_xref WHERE Name = 'CustomProperties' AND Client = " + SqlQuote(this.ElementGuid));

            if (!xrefObject.HasRows())
            {
                return "";
            }

            // The lazy `.*?` stops at the first `@ENDVALU;` after the ActionKind type. For
            // example, "@TYPE=ActionKind@ENDTYPE;@VALU=CallOperation@ENDVALU;" yields
            // "CallOperation". No match returns "".
            string pattern = @"@TYPE=ActionKind@ENDTYPE;@VALU=(?<value>.*?)@ENDVALU;";
            Match match = Regex.Match(xrefObject.ToString(), pattern);

            return match.Success ? match.Groups["value"].Value : "";
        }

        /// <summary>
        /// Export linked document
        /// </summary>
        internal string SaveLinkedDocument(string outputDir)
        {
            if (this.repositoryElement == null)
            {
                return "The element is not available.";
            }

            // The file is named after the element ID, such as `outputDir\42.rtf`. An empty string
            // means success; otherwise the message is EA's last error, or "" if that is null.
            return this.repositoryElement.SaveLinkedDocument(outputDir + @"\" + this.ElementId + ".rtf") ? "" : this.repositoryElement.GetLastError() ?? "";
        }

        /// <summary>
        /// Import linked document
        /// </summary>
        internal string LoadLinkedDocument(string inputDir)
        {
            if (this.repositoryElement == null)
            {
                return "The element is not available.";
            }

            // The file name follows the same ID-based pattern as the export. After a successful
            // import the element is updated, and each failure returns EA's error text, or a fixed
            // message when EA gives none.
            return this.repositoryElement.LoadLinkedDocument(inputDir + @"\" + this.ElementId + ".rtf") ? (this.repositoryElement.Update() ? "" : MessageOrDefault(this.repositoryElement.GetLastError(), "Failed to update the element.")) : MessageOrDefault(this.repositoryElement.GetLastError(), "Failed to import the linked document (the file may not exist).");
        }

        private static string MessageOrDefault(string message, string defaultMessage)
        {
            if (!string.IsNullOrEmpty(message))
            {
                return message;
            }

            return defaultMessage;
        }

        private static string SqlQuote(string value)
        {
            // Wraps the text in single quotes and doubles any quote inside it, with null treated
            // as empty. For example, a'b becomes 'a''b'.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Theme differences
        /// </summary>
        public void MergeAppearance(ElementStyle appProperties)
        {
            // An empty or null style changes nothing, so `AppliedFormat` keeps its current value,
            // which may be null.
            if (appProperties == null || (appProperties.BorderColor == null && appProperties.BorderWidth == null && appProperties.BackgroundColor == null && appProperties.TextColor == null))
            {
                return;
            }

            if (this.AppliedFormat == null)
            {
                // Created on demand so that later, non-null parts can be layered on.
                this.AppliedFormat = new ElementStyle(-1, -1, -1, -1, false);
            }

            // Each part is copied only when set, so a diagram style with only a border color keeps
            // the element's other colors and width.
            if (appProperties.BorderColor != null)
            {
                this.AppliedFormat.BorderColor = appProperties.BorderColor;
            }

            if (appProperties.BackgroundColor != null)
            {
                this.AppliedFormat.BackgroundColor = appProperties.BackgroundColor;
            }

            if (appProperties.TextColor != null)
            {
                this.AppliedFormat.TextColor = appProperties.TextColor;
            }

            if (appProperties.BorderWidth != null)
            {
                this.AppliedFormat.BorderWidth = appProperties.BorderWidth;
            }
        }

        internal bool SetLinkedDiagram(int compositeID)
        {
            if (this.repositoryElement == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
                return false;
            }

            string compositeGUID = "";
            // ID 0 passes an empty GUID to `SetCompositeDiagram`. Any other ID must resolve to a
            // diagram with a GUID, or the call fails with InvalidDiagramId.
            if (compositeID != 0)
            {
                DiagramInfo diagram = new DiagramInfo(compositeID);
                if (!diagram.HasId() || diagram.Guid == "")
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                    return false;
                }

                compositeGUID = diagram.Guid;
            }

            try
            {
                if (!this.repositoryElement.SetCompositeDiagram(compositeGUID))
                {
                    Logger.WriteError("Element.SetLinkedDiagram", this.repositoryElement.GetLastError());
                    ErrorMessages.SetErrorOrDefault(this.repositoryElement.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Element.SetLinkedDiagram", ex);
                ErrorMessages.SetError(ex);

                return false;
            }
        }

        internal bool ApplyDiagramAppearance(int diagramID)
        {
            // Nothing to apply counts as success. Only an unknown diagram ID returns false before
            // delegating to the diagram.
            if (this.repositoryElement == null || this.AppliedFormat == null)
            {
                return true;
            }

            DiagramInfo diagram = new DiagramInfo(diagramID);
            if (!diagram.HasId())
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                return false;
            }

            return diagram.ApplyElementStyle(this);
        }

        internal void ApplyAppearance()
        {
            if (this.repositoryElement == null || this.AppliedFormat == null)
            {
                return;
            }

            // Each color or width part is pushed separately, and only when set. Colors are
            // converted with `ToPacked` before being passed to `SetAppearance`.
            if (this.AppliedFormat.BackgroundColor != null)
            {
                this.repositoryElement.SetAppearance(1, 0, this.AppliedFormat.BackgroundColor.ToPacked());
            }

            if (this.AppliedFormat.TextColor != null)
            {
                this.repositoryElement.SetAppearance(1, 1, this.AppliedFormat.TextColor.ToPacked());
            }

            if (this.AppliedFormat.BorderColor != null)
            {
                this.repositoryElement.SetAppearance(1, 2, this.AppliedFormat.BorderColor.ToPacked());
            }

            if (this.AppliedFormat.BorderWidth != null)
            {
                this.repositoryElement.SetAppearance(1, 3, this.AppliedFormat.BorderWidth.Width);
            }
        }
    }
}
