/*
 * Builds JSON-serializable model objects from EA repository data: element and border styles,
 * connector routing, test scenarios with their steps, and GUID-based element references.
 * Repository rows come from SqlQueryResult queries as StringPairList rows of column-alias/value
 * pairs, read with GetText, GetValue and GetInt, which fall back to defaults when a key is missing
 * or not numeric. Style values are built either from numeric columns or from a semicolon-separated
 * attribute string, and unusable widths are dropped as null. Scenarios for one object are loaded
 * in three passes over the same query so that cross-references between scenarios and steps can be
 * resolved. Small static helpers map primitive type GUIDs to ids and names and create or check
 * brace-wrapped GUID strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using EA;

namespace ModelQueries
{
    /// <summary>
    /// Border width plus the scope it applies to; instances are only made through Create, which
    /// returns null when the width should not be written at all.
    /// </summary>
    internal class BorderWidth
    {
        /// <summary>
        /// Serialized as "width"; after Create it holds a value from 1 to 5 or a negative value, or
        /// any non-zero value up to 5 when zero-width styles are allowed.
        /// </summary>
        [JsonPropertyName("width")]
        public int Width
        {
            get;
            set;
        }
        [JsonPropertyName("scope")]
        public string Scope { get; set; }

        /// <summary>
        /// Private so that every instance passes the range checks in Create; a null scope falls
        /// back to Defaults.DefaultScope.
        /// </summary>
        private BorderWidth(int? _width, string _scope)
        {
            Width = _width ?? 1;
            Scope = _scope ?? Defaults.DefaultScope;

        }
        /// <summary>
        /// Returns null for null, 0 or anything above 5, and, when _allowZeroWidth is false, also
        /// for 1 and -1. For example, Create(3, null, false) gives width 3 with the default scope,
        /// while Create(1, s, false) and Create(6, s, true) both give null.
        /// </summary>
        public static BorderWidth Create(int? _width, string _scope, bool _allowZeroWidth)
        {
            // 接続線太さが0、又は5を超える場合は作成しない
            if (_width == null || _width == 0 || _width > 5) { return null; }
            // 接続先太さが0かつ、接続線太さの設定をしない場合は作成しない
            if (!_allowZeroWidth)
            {
                // Width 1 is treated here the same as "not set", so callers that pass false never
                // emit a width-1 style.
                if (_width == 1 || _width == -1)
                {
                    return null;
                }
            }

            // Negative widths other than -1 pass both checks and are kept as they are.
            return new BorderWidth(_width, _scope);
        }
    }

    /// <summary>
    /// Ordered list of connector points built from "x:y" text; the y value is negated when stored.
    /// </summary>
    internal class RoutePath : List<RoutePoint>
    {
        /// <summary>
        /// Parses a single point. For example, "120:45" adds RoutePoint(120, -45). Blank text,
        /// fewer than two parts or a non-integer part adds nothing, and any parts after the second
        /// are ignored.
        /// </summary>
        public void AddParsedPoint(string strPoints)
        {
            // 空の場合は処理を抜ける
            if (strPoints.Trim().Length == 0) { return; }
            // 座標に分割する
            string[] pxy = strPoints.Split(':');
            // x座標、y座標が空、又数値でない場合は処理を抜ける
            if (pxy.Length < 2 || !int.TryParse(pxy[0], out int x) || !int.TryParse(pxy[1], out int y)) { return; }
            // 座標Listに登録する
            Add(new RoutePoint(x, -y));
        }

    }

    /// <summary>
    /// Routing style name and optional point path for a connector, serialized as "routingStyle" and
    /// "path"; Path stays null until it is assigned.
    /// </summary>
    internal class ConnectorRouting
    {
        private string m_styleType = "";
        private RoutePath m_route = null;
        [JsonPropertyName("routingStyle")]
        public string RoutingStyle
        {
            get { return m_styleType; }
            set { m_styleType = value; }
        }
        [JsonPropertyName("path")]
        public RoutePath Path
        {
            get { return m_route; }
            set { m_route = value; }
        }
        /// <summary>
        /// Maps every listed EA line style to its JSON name; any other value, including styles not
        /// listed, becomes "Bezier".
        /// </summary>
        public static string ToStyleName(LinkLineStyle _ea_linestyle)
        {
            // 引数：接続先のEA線スタイル
            // 戻値：接続線スタイルjsonのrouteStyleに設定する文字列
            switch (_ea_linestyle)
            {
                case LinkLineStyle.LineStyleDirect: return "Direct";
                case LinkLineStyle.LineStyleAutoRouting: return "AutoRouting";
                case LinkLineStyle.LineStyleCustomLine: return "Custom";
                case LinkLineStyle.LineStyleTreeVertical: return "TreeStyle Vertical";
                case LinkLineStyle.LineStyleTreeHorizontal: return "TreeStyle Horizontal";
                case LinkLineStyle.LineStyleLateralVertical: return "Lateral Vertical";
                case LinkLineStyle.LineStyleLateralHorizontal: return "Lateral Horizontal";
                case LinkLineStyle.LineStyleOrthogonalSquare: return "OrthogonalSquare";
                case LinkLineStyle.LineStyleOrthogonalRounded: return "OrthogonalRounded";
                default: return "Bezier";
            }
        }

        /// <summary>
        /// Only "OrthogonalSquare" and "OrthogonalRounded" map to their own styles; every other
        /// name, including "Direct", "AutoRouting" and the tree and lateral names from ToStyleName,
        /// maps to LineStyleCustomLine, so only the two orthogonal styles keep their style through
        /// a ToStyleName/ParseLineStyle round trip.
        /// </summary>
        public static LinkLineStyle ParseLineStyle(string _linestyle)
        {
            // 引数：接続線スタイルjsonのrouteStyleの文字列
            // 戻値：EAの線スタイルのEnum
            switch (_linestyle)
            {
                case "Default": return LinkLineStyle.LineStyleCustomLine;
                case "OrthogonalSquare": return LinkLineStyle.LineStyleOrthogonalSquare;
                case "OrthogonalRounded": return LinkLineStyle.LineStyleOrthogonalRounded;
                default: return LinkLineStyle.LineStyleCustomLine;       // Bezier もここで作る　EAのデフォルトに合わせてCustomにする。
            };
        }
        public ConnectorRouting()
        {


        }
    }

    /// <summary>
    /// Border, background and text colours plus border width of an element; each property is null
    /// when not set, and IsEmpty reports when all four are null.
    /// </summary>
    internal class ElementStyle
    {
        [JsonPropertyName("borderColor")]
        public ScopedColor BorderColor { get; set; }
        [JsonPropertyName("backgroundColor")]
        public ScopedColor BackgroundColor { get; set; }
        [JsonPropertyName("textColor")]
        public ScopedColor TextColor { get; set; }
        [JsonPropertyName("borderWidth")]
        public BorderWidth BorderWidth { get; set; }
        /// <summary>
        /// Builds from packed integer colour values and a raw line width already read from the
        /// database; _addkey only selects the scope that is applied to all four values.
        /// </summary>
        public ElementStyle(int _linkColor, int _gfcolor, int _fontColor, int _lwidth, bool _addkey) // dbを直接読んでインスタンス生成するコンストラクタ
        {
            string scope = Defaults.ScopeFromFlag(_addkey);

            BorderColor = ScopedColor.FromPacked(_linkColor, scope);
            BackgroundColor = ScopedColor.FromPacked(_gfcolor, scope);
            TextColor = ScopedColor.FromPacked(_fontColor, scope);

            // [EA挙動] 初期値は線0を指定してくる
            // [EA挙動] 当初値を気にして、常に設定しようとするとjsonの挙動に問題ありになるので、
            // 値が設定されたということは、何かEAの設定を操作したいと考えているということで、
            // valueが入っていたら、そこで初めてコンストラクトする対応とする。
            // つまり、デフォルトに設定する場合は、MCPの値判定前に処理している通り、1を入力する必要がある。

            BorderWidth = BorderWidth.Create(_lwidth, scope, false);
        }

        /// <summary>
        /// Parses an attribute string such as "LCol=255;BCol=16777215;LWth=2". Only LCol, BCol,
        /// BFol (text colour) and LWth with integer values are used; other keys and non-numeric
        /// values are skipped, and a repeated key overwrites the earlier one.
        /// </summary>
        public ElementStyle(string _attr) // 属性情報をdbから読んでインスタンス生成するコンストラクタ
        {
            string scope = Defaults.ScopeFromFlag(false);

            // Segments without "=" are ignored, so empty segments left by a trailing ";" do no
            // harm.
            foreach (string buf in _attr.Split(';')) // 1つめのネストループ ｛｝で囲われたデータをbufにsplit
            {
                if (buf.Contains("="))
                {
                    // Only the text before the first and between the first and second "=" is used;
                    // anything after a second "=" is dropped.
                    String key = buf.Split('=')[0];
                    String vstring = buf.Split('=')[1];
                    if (Int32.TryParse(vstring, out int vint))
                    {
                        switch (key)
                        {
                            case "LCol":
                                BorderColor = ScopedColor.FromPacked(vint, scope);
                                break;
                            case "BFol":
                                TextColor = ScopedColor.FromPacked(vint, scope);
                                break;
                            case "BCol":
                                BackgroundColor = ScopedColor.FromPacked(vint, scope);
                                break;
                            case "LWth":
                                // LWth=1 gives a null BorderWidth because Create is called with
                                // zero width not allowed.
                                BorderWidth = BorderWidth.Create(vint, scope, false);
                                break;
                            default:
                                continue;

                        };
                    }
                }
            }
        }

        /// <summary>
        /// Reads the style columns of one t_object row by Object_ID; when no row exists, every
        /// property stays null and IsEmpty returns true.
        /// </summary>
        public ElementStyle(int _objectId) // object idだけださせる
        {
            SqlQueryResult eaSQL = new SqlQueryResult($"SELECT Backcolor AS BCLR, BorderWidth AS WI, Fontcolor AS TCLR, Bordercolor AS DCLR FROM t_object WHERE Object_ID = {_objectId}");
            if (!eaSQL.HasRows()) { return; }
            string scope = Defaults.ScopeFromFlag(true);
            StringPairList obj = eaSQL.GetFirstRow();

            // A missing or non-numeric column reads as 0; a width of 0 makes Create return null.
            BorderColor = ScopedColor.FromPacked(obj.GetInt("DCLR", 0), scope);
            BackgroundColor = ScopedColor.FromPacked(obj.GetInt("BCLR", 0), scope);
            TextColor = ScopedColor.FromPacked(obj.GetInt("TCLR", 0), scope);
            BorderWidth = BorderWidth.Create(obj.GetInt("WI", 0), scope, false);
        }

        /// <summary>
        /// Takes already-built parts as given; any of them may be null.
        /// </summary>
        public ElementStyle(ScopedColor _borderColor, ScopedColor _bgColor, ScopedColor _textColor, BorderWidth _borderWidth)
        {
            BorderColor = _borderColor;
            BackgroundColor = _bgColor;
            TextColor = _textColor;
            BorderWidth = _borderWidth;
        }

        public bool IsEmpty()
        {
            return (BorderColor == null && BackgroundColor == null && TextColor == null && BorderWidth == null);
        }
    }

    /// <summary>
    /// Key/value list for one query row that keeps insertion order and ignores an empty key, a "0"
    /// key and any repeated key, so the first value added for a key is the one kept.
    /// </summary>
    internal class StringPairList : IEnumerable<StringPair>
    {
        private readonly List<StringPair> _pairs = new List<StringPair>();
        /// <summary>
        /// Mirrors the keys in _pairs and gives Add its duplicate check; Clear, Add and Set keep
        /// both collections in step.
        /// </summary>
        private readonly HashSet<string> _uniqueKeywords = new HashSet<string>();

        public void Clear()
        {
            _pairs.Clear();
            _uniqueKeywords.Clear();
        }


        /// <summary>
        /// Returns silently instead of throwing when a key is rejected, so callers cannot tell
        /// whether the pair was stored.
        /// </summary>
        public void Add(string _KEY, string _VALUE)
        {
            // _KEY が空白の時 または　"0"　の時は、追加しない
            if (_KEY == "" || _KEY == "0")
            {
                return;
            }

            // キーを追加できなかった場合は終了
            if (_uniqueKeywords.Add(_KEY) == false)
            {
                return; // 既存のタグ名はスキップ
            }

            // リストに追加
            _pairs.Add(new StringPair(_KEY, _VALUE));
        }

        public bool ContainsKey(string _val)
        {
            return _uniqueKeywords.Contains(_val);
        }

        /// <summary>
        /// Linear search on key; removes leading and trailing carriage returns and line feeds only,
        /// so spaces and inner line breaks are kept. GetValue returns the same value untouched.
        /// </summary>
        public string GetText(string Key, string defaultValue = "")
        {
            // 引数:　_KEY　：　探す値
            // 　　　defaultValue : 見つからなかった場合の初期値
            // 戻値： 見つからない場合は、デフォルト値　見つかった場合は、Keyに紐づく値（前後の改行を除く）を返す
            foreach (var pair in _pairs)
            {
                if (pair.Key == Key)
                {
                    return pair.Value.Trim(new[] { '\r', '\n' });
                }
            }
            return defaultValue; // 一致するものが無かったらデフォルト値を返す
        }
        public string GetValue(string Key, string defaultValue = "")
        {
            // 引数:　_KEY　：　探す値
            // 　　　defaultValue : 見つからなかった場合の初期値
            // 戻値： 見つからない場合は、デフォルト値　見つかった場合は、Keyに紐づく値を返す
            foreach (var pair in _pairs)
            {
                if (pair.Key == Key)
                {
                    return pair.Value;
                }
            }
            return defaultValue; // 一致するものが無かったらデフォルト値を返す
        }

        /// <summary>
        /// Returns defaultValue both when the key is missing and when its value is not an integer,
        /// so a stored "abc" and a missing key look the same to the caller.
        /// </summary>
        public int GetInt(string Key, int defaultValue = 0)
        {
            foreach (var pair in _pairs)
            {
                if (pair.Key == Key)
                {
                    // 数値として解釈できる場合は数値を返す
                    if (int.TryParse(pair.Value, out int value))
                    {
                        return value;
                    }
                    else
                    {
                        return defaultValue; // 数値でない場合はデフォルト値を返す
                    }
                }
            }
            return defaultValue; // 一致しない場合はデフォルト値を返す
        }

        /// <summary>
        /// Replaces a value by removing the existing pair and adding it again, so the updated key
        /// moves to the end of the enumeration order. The break is needed because the list is
        /// changed inside the foreach.
        /// </summary>
        public void Set(string key, string value)
        {
            // まず指定されたキーが存在するかどうかを検索
            foreach (var pair in _pairs)
            {
                if (pair.Key == key)
                {
                    _pairs.Remove(pair);
                    _uniqueKeywords.Remove(key);
                    break;
                }
            }
            // Add still applies its key rules, so Set with an empty or "0" key removes nothing and
            // stores nothing.
            Add(key, value);
        }

        /// <summary>
        /// Reverse lookup: returns the first key, in insertion order, whose value equals _val and
        /// whose key parses as an integer. Pairs with non-numeric keys are skipped even when the
        /// value matches.
        /// </summary>
        public string FindKey(string _val)
        {
            // 引数:　_VALUE　：　探す値
            // 　　　valueだけ、複数値で同じ値のものがありうるので、返す値は、見つかった値のKeyを返す
            // 戻値： 見つからない場合は、空白""　見つかった場合は、Valueに紐づく数値のKeyを返す
            foreach (var pair in _pairs)
            {
                if (pair.Value == _val)
                {
                    // 数値として解釈できる場合はKeyを返す
                    if (int.TryParse(pair.Key, out int value))
                    {
                        return pair.Key;
                    }
                }
            }
            return ""; // 一致しない場合は空白を返す

        }

        public System.Collections.Generic.IEnumerator<StringPair> GetEnumerator()
        {
            return _pairs.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }

    internal partial class MultiplicityRange
    {
        /// <summary>
        /// Both ends are kept as strings, so open ends are stored as empty strings rather than
        /// numbers.
        /// </summary>
        private string m_startEnum;
        private string m_endEnum;
        public string From
        {
            get { return m_startEnum; }
            private set { m_startEnum = value; }
        }
        public string To
        {
            get { return m_endEnum; }
            private set { m_endEnum = value; }
        }
        public MultiplicityRange(string _strStart, string _strEnd)
        {
            // 引数：開始、終了の文字列
            // 戻値：なし
            From = _strStart ?? "";
            To = _strEnd ?? "";

        }
        /// <summary>
        /// Examples: null gives 1..1, "2" gives 2..2, "3..5" gives From "3" and To "5", and "3.."
        /// gives From "3" and To "".
        /// </summary>
        public MultiplicityRange(string _pattern)
        {
            // 引数：文字列
            // 戻値：なし
            // パターン指定
            // 　null　：　先頭から1
            // 　1　：　先頭から1
            // 　2　：　先頭から2
            // 　3..5　：　先頭から3　“3,4,5”
            // 　3..　：　先頭から3　“3,4,5,...”

            if (_pattern == null) // nullならば、最初だけ表示する
            {
                From = "1";
                To = "1";
                return;
            }
            if (_pattern.Contains(".."))
            {
                // Splitting "3..5" on '.' gives ["3", "", "5"], so index 2 is the end value; "3.."
                // gives ["3", "", ""].
                From = _pattern.Split('.')[0];
                To = _pattern.Split('.')[2];
                return;
            }
            From = _pattern;
            To = _pattern;
        }

        /// <summary>
        /// Collapses ranges: equal ends give a single value ("2"), an empty To gives From ("3.."
        /// prints as "3"), an empty From gives To, and anything else prints as "From..To".
        /// </summary>
        public override string ToString()
        {
            if (From == To)
            {
                return From ?? "";
            }
            if (To == "")
            {
                return From ?? "";
            }
            if (From == "")
            {
                return To ?? "";
            }
            return From + ".." + To;
        }

    }

    /// <summary>
    /// Three lookups and a list over the same five primitive types, with ids -1 to -5 paired
    /// consistently with their GUID strings and names.
    /// </summary>
    internal class PrimitiveTypeMap
    {
        /// <summary>
        /// Unknown GUIDs return 0; the comparison is exact and case-sensitive.
        /// </summary>
        public static int GuidToPrimitiveId(string eaDataType)
        {
            switch(eaDataType)
            {
                case "{EABOOL00-B653-4f3c-A010-30205D67F5F5}": return -1;
                case "{EAINT000-B653-4f3c-A010-30205D67F5F5}": return -2;
                case "{EAREAL00-4339-434b-BC17-A5E1FDC63F6C}": return -3;
                case "{EASTRING-B653-4f3c-A010-30205D67F5F5}": return -4;
                case "{EAUNAT00-B653-4f3c-A010-30205D67F5F5}": return -5;
                default: return 0;
            }
        }
        /// <summary>
        /// Returns null for null or any id outside -1 to -5.
        /// </summary>
        public static string PrimitiveIdToGuid(int? _guid)
        {
            switch (_guid)
            {
                case -1: return "{EABOOL00-B653-4f3c-A010-30205D67F5F5}";
                case -2: return "{EAINT000-B653-4f3c-A010-30205D67F5F5}";
                case -3: return "{EAREAL00-4339-434b-BC17-A5E1FDC63F6C}";
                case -4: return "{EASTRING-B653-4f3c-A010-30205D67F5F5}";
                case -5: return "{EAUNAT00-B653-4f3c-A010-30205D67F5F5}";
                default: return null;
            }
        }
        public static int NameToPrimitiveId(string _value)
        {
            switch (_value)
            {
                case "Boolean" : return -1;
                case "Integer" : return -2;
                case "Real" : return -3;
                case "String" : return -4;
                case "UnlimitedNatural" : return -5;
                default: return 0;
            }
        }
        /// <summary>
        /// Yields GUID/name pairs in the same order as the ids -1 to -5.
        /// </summary>
        public static IEnumerable<StringPair> GetPrimitiveTypes()
        {
            yield return new StringPair("{EABOOL00-B653-4f3c-A010-30205D67F5F5}", "Boolean");
            yield return new StringPair ("{EAINT000-B653-4f3c-A010-30205D67F5F5}", "Integer");
            yield return new StringPair ("{EAREAL00-4339-434b-BC17-A5E1FDC63F6C}", "Real");
            yield return new StringPair ("{EASTRING-B653-4f3c-A010-30205D67F5F5}", "String");
            yield return new StringPair ("{EAUNAT00-B653-4f3c-A010-30205D67F5F5}", "UnlimitedNatural");

        }
    }

    /// <summary>
    /// Immutable key/value pair; the setters are private and only the constructor assigns them.
    /// </summary>
    internal class StringPair
    {
        public string Key { get; private set; } = "";
        public string Value { get; private set; } = "";

        public StringPair(string _KEY, string _value)
        {
            Key = _KEY;
            Value = _value;
        }
    }

    /// <summary>
    /// Scenario with ordered steps, serialized to JSON; the GUID is kept private and only exposed
    /// through GetId, so it is not written as a property.
    /// </summary>
    internal class TestScenario
    {
        /// <summary>
        /// Default for ActionAfterFinish; ScenarioList uses it to detect scenarios whose finish
        /// action was changed by a step extension.
        /// </summary>
        public const string DefaultFinishAction = "End this scenario";
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
        [JsonPropertyName("steps")]
        public StepList Steps
        {
            get;
        } = new StepList();
        [JsonPropertyName("action after finish this scenario")]
        public string ActionAfterFinish { get; set; } = DefaultFinishAction;
        private readonly string m_guid;
        public TestScenario(string _name, string _type, string _desc, string _guid)
        {
            this.Name = _name;
            this.Type = _type;
            this.Description = _desc;
            m_guid = _guid;
        }

        public string GetId() { return m_guid; }
        /// <summary>
        /// Loads all scenarios of the object, including steps and cross-links, and returns the one
        /// ordered first by EValue, or null when there is none.
        /// </summary>
        public static TestScenario LoadFirst(int _objectID)
        {
            ScenarioList scenarios = new ScenarioList(_objectID);

            return scenarios.GetFirst();
        }

        /// <summary>
        /// Parses the scenario XML and appends one ScenarioStep per step element; an empty string
        /// adds nothing. Extension links are resolved through _list, so every scenario must already
        /// be in _list before this runs.
        /// </summary>
        public void LoadSteps(ScenarioList _list, string _buf)
        {
            if (_buf == "")
            {
                return;
            }
            // buf には、XMLの文字列が入っているので、XMLをパースして、各行を追加する。
            XElement doc = XElement.Parse(_buf);
            // Descendants finds step elements at any depth, in document order.
            var stepElements = doc.Descendants("step");
            foreach (XElement eStep in stepElements)
            {
                // Trigger "0" or a missing trigger gives "System"; any other value gives "User".
                ScenarioStep stp = new ScenarioStep(eStep.Attribute("guid")?.Value ?? "")
                {
                    Action = eStep.Attribute("name")?.Value ?? "",
                    Number = eStep.Attribute("level")?.Value ?? "",
                    StepOperator = (eStep.Attribute("trigger")?.Value ?? "0") == "0" ? "System". Replace("\"","\\\"") : "User".Replace("\"", "\\\""),
                };

                // Each extension that points to a known scenario GUID is attached to this step,
                // and that scenario's finish action becomes the join value, which the ScenarioList
                // constructor later turns into a step number.
                var extensionElements = eStep.Elements("extension"); //stpに子供のXMLがあるかチェック
                foreach (XElement eExte in extensionElements)
                {
                    //子供がいたら 
                    //  1．　Stepの子供に、リストの要素に飛んでいるものが見つかったら、jsonにそのまま文字列を書く
                    //   2. 見つからなかったら、何も追加しない
                    if (stp.ExtendedScenarios == null)
                    {
                        // ScenarioList(0) runs no query, so this gives an empty list;
                        // ExtendedScenarios stays null for steps without extension elements.
                        stp.ExtendedScenarios = new ScenarioList(0);
                    }
                    var eID = eExte.Attribute("guid").Value;
                    var scenario = (_list.FindScenario(eID));
                    if (scenario != null)
                    {
                        string eName = eExte.Attribute("join")?.Value.Trim() ?? "";
                        scenario.ActionAfterFinish = eName;
                        stp.ExtendedScenarios.Add(scenario);
                    }
                }
                Steps.Add(stp);
            }
        }
    }

    /// <summary>
    /// Typed collection of steps, serialized in order.
    /// </summary>
    internal class StepList : System.Collections.ObjectModel.Collection<ScenarioStep>
    {
    }

    /// <summary>
    /// Scenarios of one object. The constructor loads them, FindScenario and GetFirst read the
    /// private _list, and entries added through the collection's Add are stored separately from
    /// _list.
    /// </summary>
    internal class ScenarioList : System.Collections.ObjectModel.Collection<TestScenario>
    {
        /// <summary>
        /// Linear GUID lookup; returns null when no scenario in _list has that id.
        /// </summary>
        public TestScenario FindScenario(string _Key)
        {
            foreach (TestScenario e in _list)
            {
                if (e.GetId() == _Key) { return e; }
            }
            return null;
        }
        private readonly List<TestScenario> _list = new List<TestScenario>();
        /// <summary>
        /// An id of 0 returns an empty list without touching the database.
        /// </summary>
        public ScenarioList(int _OID)
        {
            if (_OID == 0) return;
            // Rows are ordered by EValue, which sets the order of _list and therefore which
            // scenario GetFirst returns.
            SqlQueryResult eaSQL = new SqlQueryResult($"SELECT Scenario AS SC, ScenarioType AS TY, NOTES AS NT, XMLContent AS XM, ea_guid AS GU FROM t_objectscenarios WHERE Object_ID = {_OID} ORDER BY EValue");
            if (!eaSQL.HasRows()) { return; }
            {
                // dbから取り出したシナリオの数だけループして、リストにScenarioを突っ込む
                using (var dbEnum = eaSQL.GetRows())
                {
                    while (dbEnum.MoveNext())
                    {
                        StringPairList obj = dbEnum.Current;
                        TestScenario dTemp = new TestScenario(
                            obj.GetText("SC", "")
                            , obj.GetText("TY", "")
                            , obj.GetValue("NT", "")
                             , obj.GetText("GU", "")
                             );
                        _list.Add(dTemp);
                    }
                }
            }
            {
                // 再びdbから取り出して、シナリオステップとシナリオを突合する。なぜかというと、ステップに出てくる次シナリオは、シナリオ個数分ないと突合できないから、ここで作った。
                using (var dbEnum = eaSQL.GetRows())
                {
                    // Second pass over the same rows: steps are loaded only after every scenario
                    // exists, so extension links to scenarios later in the order can be found.
                    while (dbEnum.MoveNext())
                    {
                        StringPairList obj = dbEnum.Current;
                        FindScenario(obj.GetText("GU", "")).LoadSteps(this, obj.GetText("XM", ""));
                    }
                }
            }

            // Third pass: a finish action that holds a step GUID is rewritten as "Go to step
            // number N" using that step's Number; if no step matches, the stored text is left as
            // it is.
            foreach (var e0 in _list)
            {
                if (e0.ActionAfterFinish != TestScenario.DefaultFinishAction)
                {
                    var e1 = FindStepByGuid(e0.ActionAfterFinish);
                    if (e1 != null)
                    {
                        e0.ActionAfterFinish = $"Go to step number {e1.Number}";
                    }
                }
            }

        }
        /// <summary>
        /// Searches the steps of every scenario in _list and returns the first step with that GUID,
        /// or null.
        /// </summary>
        private ScenarioStep FindStepByGuid(string _strGUID)
        {
            foreach (var scenario in _list)
            {
                var buf = scenario.Steps;
                foreach (var step in buf)
                {
                    if (step.GetGuid() == _strGUID)
                    {
                        return step;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing on an empty list.
        /// </summary>
        public TestScenario GetFirst()
        {
            if (_list.Count == 0)
            {
                return null;
            }
            return _list.First();

        }

    }

    /// <summary>
    /// One scenario step as serialized to JSON; the GUID is kept private and only read through
    /// GetGuid, for example by FindStepByGuid.
    /// </summary>
    internal class ScenarioStep
    {

        private string _number = "";
        /// <summary>
        /// Defaults to "User", but LoadSteps always sets it to "System" or "User" from the trigger
        /// attribute.
        /// </summary>
        private string _stepOperator = "User";
        private string _name = "";

        private readonly string _guid;
        private ScenarioList _extendedScenarios;

        public ScenarioStep(string _guid)
        {
            this._guid = _guid;
        }
        [JsonPropertyName("number")]
        public string Number
        {
            get { return _number; }
            set { _number = value; }
        }

        [JsonPropertyName("step operator")]
        public string StepOperator
        {
            get { return _stepOperator; }
            set { _stepOperator = value; }
        }

        [JsonPropertyName("action")]
        public string Action
        {
            get { return _name; }
            set { _name = value; }
        }

        [JsonPropertyName("scenarios extened from this step")]
        public ScenarioList ExtendedScenarios
        {
            get { return _extendedScenarios; }
            set { _extendedScenarios = value; }
        }
        public string GetGuid()
        {
            return this._guid;
        }
    }

    /// <summary>
    /// Name, type, id and error of a repository item found by GUID, serialized as "name", "type",
    /// "id" and "error".
    /// </summary>
    internal class ElementReference
    {
        private string m_objectType = "";
        private string m_name = "";
        private int? m_idf;
        private string m_error = "";
        [JsonPropertyName("name")]
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        [JsonPropertyName("type")]
        public string Type
        {
            get { return m_objectType; }
            set { m_objectType = value; }
        }
        [JsonPropertyName("id")]
        public int? Id
        {
            get { return m_idf; }
            set { m_idf = value; }
        }
        [JsonPropertyName("error")]
        public string Error
        {
            get { return m_error; }
            set { m_error = value; }
        }

        /// <summary>
        /// Looks the GUID up in packages, elements, diagrams, attributes and operations with one
        /// query; it returns null for a null or badly formed GUID, for no match, or for an unknown
        /// type tag.
        /// </summary>
        public static ElementReference FindByGuid(string _guid)
        {
            // 引数：GUIDで検索するオブジェクトのGUID
            // 戻値：idが見つかった場合は、ElementReference、見つからなかった場合はnull
            if (_guid == null) { return null;}        // nullならば、負け
            if (!GuidHelper.IsValidGuid(_guid)) { return null; }  // EAでセッティングされているか分からない形式の時は、負け
            // Doubling single quotes keeps the GUID inside the quoted SQL literal.
            string safeGuid = _guid.Replace("'", "''");
            // Each branch tags its rows with FT so the switch below can tell which table the match
            // came from; OID is aliased so every branch fills the same column.
            SqlQueryResult eaSQL = new SqlQueryResult($"SELECT 'Pkg' AS FT, Name AS NM, Package_ID AS OID FROM t_package WHERE ea_guid = '{safeGuid}' UNION ALL SELECT 'Obj' AS FT, Name AS NM, Object_ID AS OID FROM t_object WHERE ea_guid = '{safeGuid}' UNION ALL SELECT 'Dgm' AS FT, Name AS NM, Diagram_ID AS OID FROM t_diagram WHERE ea_guid = '{safeGuid}' UNION ALL SELECT 'Att' AS FT, Name AS NM, [ID] AS OID FROM t_attribute WHERE ea_guid = '{safeGuid}' UNION ALL SELECT 'Ope' AS FT, Name AS NM, OperationID AS OID FROM t_operation WHERE ea_guid = '{safeGuid}';");
            if (!eaSQL.HasRows()) { return null; }                  //見つからない場合は負け
            // Only the first returned row is used when more than one table matches.
            StringPairList result = eaSQL.GetFirstRow();                           // 見つかった場合
            ElementReference objIdentifier = new ElementReference();
            switch (result.GetText("FT", ""))
            {
                case  "Obj": objIdentifier.m_objectType = "Element"; break;
                case "Pkg": objIdentifier.m_objectType = "Package"; break;
                case "Dgm": objIdentifier.m_objectType = "Diagram"; break;
                case "Att": objIdentifier.m_objectType = "Attribute"; break;
                case "Ope": objIdentifier.m_objectType = "Operation"; break;
                default: return null;
            }
            objIdentifier.m_name = result.GetText("NM", "");
            // A non-numeric OID would give 0 rather than null.
            objIdentifier.m_idf = result.GetInt("OID", 0);
            return objIdentifier;
        }


    }

    /// <summary>
    /// GUID string helpers for the brace-wrapped form used in the repository.
    /// </summary>
    internal class GuidHelper
    {
        /// <summary>
        /// Checks only the length (38) and the surrounding braces, not the hex digits or hyphen
        /// positions. A null argument throws, which is why FindByGuid checks for null first.
        /// </summary>
        static public bool IsValidGuid(string _guid)
        {
            // 引数：_guid:検査対象の文字列
            // 戻値： EA10以降のGUIDとして正しい場合 true
            if (_guid.Length != 38) { return false; }
            if (!_guid.StartsWith("{") || !_guid.EndsWith("}")) { return false; }
            return true;
        }

        /// <summary>
        /// Guid.NewGuid() is formatted in lowercase "D" form inside braces, then split on '-' into
        /// five groups. Groups 0, 1, 3 and 4 are upper-cased, and group 2 keeps the case produced
        /// by the formatting before the groups are joined again.
        /// </summary>
        static public string CreateUpperGuid()
        {
            // 引数：なし
            // 戻値： 新しいGUID
            string[] vs = String.Format("{{{0}}}", Guid.NewGuid()).Split('-'); // guid作成
            vs[0] = vs[0].ToUpper();
            vs[1] = vs[1].ToUpper();
            vs[3] = vs[3].ToUpper(); // 大文字化
            vs[4] = vs[4].ToUpper();
            return String.Join("-", vs); // GUIDに再結合して戻す

        }
    }
}
