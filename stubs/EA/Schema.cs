// Stand-in for EA's automation API: the model file's tables, their keys and how their rows refer to each other.
using System;
using System.Linq;

namespace EA
{
    /// <summary>
    /// One model table: its key column, and whether rows get an ea_guid and creation/modification dates.
    /// </summary>
    internal sealed record TableInfo(string Name, string Key, bool HasGuid, bool HasDates)
    {
        /// <summary>
        /// Every model table, owners before the rows they own, so copies can map keys in one pass.
        /// </summary>
        public static readonly TableInfo[] All =
        {
            new TableInfo("t_package", "Package_ID", true, true),
            new TableInfo("t_object", "Object_ID", true, true),
            new TableInfo("t_diagram", "Diagram_ID", true, true),
            new TableInfo("t_attribute", "ID", true, false),
            new TableInfo("t_operation", "OperationID", true, false),
            new TableInfo("t_operationparams", "ParamID", true, false),
            new TableInfo("t_objectproperties", "PropertyID", true, false),
            new TableInfo("t_attributetag", "PropertyID", true, false),
            new TableInfo("t_operationtag", "PropertyID", true, false),
            new TableInfo("t_objectscenarios", "ScenarioID", true, false),
            new TableInfo("t_objectpartitions", "PartitionID", false, false),
            new TableInfo("t_connector", "Connector_ID", true, false),
            new TableInfo("t_connectortag", "PropertyID", true, false),
            new TableInfo("t_diagramobjects", "Instance_ID", false, false),
            new TableInfo("t_diagramlinks", "Instance_ID", false, false),
            new TableInfo("t_xref", "XrefID", false, false),
        };

        public static TableInfo Get(string name)
        {
            return All.First(table => string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Owner: the row belongs to the target (deleted and copied with it). Attached: deleted with the
    /// target, but does not make the row part of a copy. Link: a plain reference, only remapped in a copy.
    /// </summary>
    internal enum ReferenceKind
    {
        Owner,
        Attached,
        Link,
    }

    /// <summary>
    /// A column of Table holding a key of Target.
    /// </summary>
    internal sealed record Reference(string Table, string Column, string Target, ReferenceKind Kind)
    {
        public static readonly Reference[] All =
        {
            new Reference("t_package", "Parent_ID", "t_package", ReferenceKind.Owner),
            new Reference("t_object", "Package_ID", "t_package", ReferenceKind.Owner),
            new Reference("t_object", "ParentID", "t_object", ReferenceKind.Owner),
            new Reference("t_object", "Classifier", "t_object", ReferenceKind.Link),
            new Reference("t_object", "CompositeDiagram_ID", "t_diagram", ReferenceKind.Link),
            new Reference("t_diagram", "Package_ID", "t_package", ReferenceKind.Owner),
            new Reference("t_diagram", "ParentID", "t_object", ReferenceKind.Owner),
            new Reference("t_attribute", "Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_operation", "Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_operationparams", "OperationID", "t_operation", ReferenceKind.Owner),
            new Reference("t_objectproperties", "Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_attributetag", "ElementID", "t_attribute", ReferenceKind.Owner),
            new Reference("t_operationtag", "ElementID", "t_operation", ReferenceKind.Owner),
            new Reference("t_objectscenarios", "Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_objectpartitions", "Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_connector", "Start_Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_connector", "End_Object_ID", "t_object", ReferenceKind.Owner),
            new Reference("t_connector", "DiagramID", "t_diagram", ReferenceKind.Link),
            new Reference("t_connectortag", "ElementID", "t_connector", ReferenceKind.Owner),
            new Reference("t_diagramobjects", "Diagram_ID", "t_diagram", ReferenceKind.Owner),
            new Reference("t_diagramobjects", "Object_ID", "t_object", ReferenceKind.Attached),
            new Reference("t_diagramlinks", "DiagramID", "t_diagram", ReferenceKind.Owner),
            new Reference("t_diagramlinks", "ConnectorID", "t_connector", ReferenceKind.Attached),
        };
    }

    internal static class Schema
    {
        /// <summary>
        /// Column names follow the project's SQL. Text columns default to '' and colours to -1, so rows
        /// written by the stand-in never read as null.
        /// </summary>
        public const string Create = @"
CREATE TABLE IF NOT EXISTS t_package (
    Package_ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT DEFAULT '', Parent_ID INTEGER DEFAULT 0,
    Notes TEXT DEFAULT '', TPos INTEGER DEFAULT 0, ea_guid TEXT DEFAULT '',
    CreatedDate TEXT DEFAULT '', ModifiedDate TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_object (
    Object_ID INTEGER PRIMARY KEY AUTOINCREMENT, Object_Type TEXT DEFAULT '', Name TEXT DEFAULT '',
    Alias TEXT DEFAULT '', Note TEXT DEFAULT '', Package_ID INTEGER DEFAULT 0, ParentID INTEGER DEFAULT 0,
    Stereotype TEXT DEFAULT '', NType INTEGER DEFAULT 0, Classifier INTEGER DEFAULT 0,
    Classifier_guid TEXT DEFAULT '', PDATA1 TEXT DEFAULT '', PDATA2 TEXT DEFAULT '', PDATA3 TEXT DEFAULT '',
    PDATA4 TEXT DEFAULT '', PDATA5 TEXT DEFAULT '', Multiplicity TEXT DEFAULT '',
    Backcolor INTEGER DEFAULT -1, Fontcolor INTEGER DEFAULT -1, Bordercolor INTEGER DEFAULT -1,
    BorderWidth INTEGER DEFAULT 0, CompositeDiagram_ID INTEGER DEFAULT 0, LinkedDocument TEXT DEFAULT '',
    Locked INTEGER DEFAULT 0, TPos INTEGER DEFAULT 0, ea_guid TEXT DEFAULT '',
    CreatedDate TEXT DEFAULT '', ModifiedDate TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_diagram (
    Diagram_ID INTEGER PRIMARY KEY AUTOINCREMENT, Package_ID INTEGER DEFAULT 0, ParentID INTEGER DEFAULT 0,
    Diagram_Type TEXT DEFAULT '', Name TEXT DEFAULT '', Notes TEXT DEFAULT '', StyleEx TEXT DEFAULT '',
    ExtendedStyle TEXT DEFAULT '', TPos INTEGER DEFAULT 0, ea_guid TEXT DEFAULT '',
    CreatedDate TEXT DEFAULT '', ModifiedDate TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_diagramobjects (
    Instance_ID INTEGER PRIMARY KEY AUTOINCREMENT, Diagram_ID INTEGER DEFAULT 0, Object_ID INTEGER DEFAULT 0,
    RectTop INTEGER DEFAULT 0, RectLeft INTEGER DEFAULT 0, RectRight INTEGER DEFAULT 0,
    RectBottom INTEGER DEFAULT 0, Sequence INTEGER DEFAULT 0, ObjectStyle TEXT DEFAULT '');
-- LineStyle 3 is LinkLineStyle.LineStyleCustomLine.
CREATE TABLE IF NOT EXISTS t_diagramlinks (
    Instance_ID INTEGER PRIMARY KEY AUTOINCREMENT, DiagramID INTEGER DEFAULT 0, ConnectorID INTEGER DEFAULT 0,
    Geometry TEXT DEFAULT '', Path TEXT DEFAULT '', Hidden INTEGER DEFAULT 0, LineStyle INTEGER DEFAULT 3,
    LineColor INTEGER DEFAULT -1, LineWidth INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS t_connector (
    Connector_ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT DEFAULT '', Direction TEXT DEFAULT 'Unspecified',
    Notes TEXT DEFAULT '', Connector_Type TEXT DEFAULT '', Subtype TEXT DEFAULT '',
    Start_Object_ID INTEGER DEFAULT 0, End_Object_ID INTEGER DEFAULT 0, Stereotype TEXT DEFAULT '',
    PDATA1 TEXT DEFAULT '', PDATA2 TEXT DEFAULT '', PDATA3 TEXT DEFAULT '', PDATA4 TEXT DEFAULT '',
    PDATA5 TEXT DEFAULT '', LineColor INTEGER DEFAULT -1, IsBold INTEGER DEFAULT 0,
    DiagramID INTEGER DEFAULT 0, SeqNo INTEGER DEFAULT 0, StyleEx TEXT DEFAULT '',
    PtStartX INTEGER DEFAULT 0, PtStartY INTEGER DEFAULT 0, PtEndX INTEGER DEFAULT 0, PtEndY INTEGER DEFAULT 0,
    SourceRole TEXT DEFAULT '', DestRole TEXT DEFAULT '', SourceCard TEXT DEFAULT '', DestCard TEXT DEFAULT '',
    SourceAccess TEXT DEFAULT 'Public', DestAccess TEXT DEFAULT 'Public',
    SourceAggregation INTEGER DEFAULT 0, DestAggregation INTEGER DEFAULT 0,
    SourceNavigable TEXT DEFAULT 'Unspecified', DestNavigable TEXT DEFAULT 'Unspecified',
    ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_attribute (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, Object_ID INTEGER DEFAULT 0, Name TEXT DEFAULT '',
    Type TEXT DEFAULT '', Scope TEXT DEFAULT 'Public', Stereotype TEXT DEFAULT '', Notes TEXT DEFAULT '',
    [Default] TEXT DEFAULT '', Classifier INTEGER DEFAULT 0, Pos INTEGER DEFAULT 0,
    LowerBound TEXT DEFAULT '1', UpperBound TEXT DEFAULT '1', Style TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_operation (
    OperationID INTEGER PRIMARY KEY AUTOINCREMENT, Object_ID INTEGER DEFAULT 0, Name TEXT DEFAULT '',
    Type TEXT DEFAULT '', Scope TEXT DEFAULT 'Public', Stereotype TEXT DEFAULT '', Notes TEXT DEFAULT '',
    Classifier TEXT DEFAULT '', Pos INTEGER DEFAULT 0, Style TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_operationparams (
    ParamID INTEGER PRIMARY KEY AUTOINCREMENT, OperationID INTEGER DEFAULT 0, Name TEXT DEFAULT '',
    Type TEXT DEFAULT '', Notes TEXT DEFAULT '', Pos INTEGER DEFAULT 0, Classifier TEXT DEFAULT '',
    ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_objectproperties (
    PropertyID INTEGER PRIMARY KEY AUTOINCREMENT, Object_ID INTEGER DEFAULT 0, Property TEXT DEFAULT '',
    Value TEXT DEFAULT '', Notes TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_attributetag (
    PropertyID INTEGER PRIMARY KEY AUTOINCREMENT, ElementID INTEGER DEFAULT 0, Property TEXT DEFAULT '',
    VALUE TEXT DEFAULT '', NOTES TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_operationtag (
    PropertyID INTEGER PRIMARY KEY AUTOINCREMENT, ElementID INTEGER DEFAULT 0, Property TEXT DEFAULT '',
    VALUE TEXT DEFAULT '', NOTES TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_connectortag (
    PropertyID INTEGER PRIMARY KEY AUTOINCREMENT, ElementID INTEGER DEFAULT 0, Property TEXT DEFAULT '',
    VALUE TEXT DEFAULT '', NOTES TEXT DEFAULT '', ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_objectscenarios (
    ScenarioID INTEGER PRIMARY KEY AUTOINCREMENT, Object_ID INTEGER DEFAULT 0, Scenario TEXT DEFAULT '',
    ScenarioType TEXT DEFAULT '', EValue INTEGER DEFAULT 0, Notes TEXT DEFAULT '', XMLContent TEXT DEFAULT '',
    ea_guid TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_objectpartitions (
    PartitionID INTEGER PRIMARY KEY AUTOINCREMENT, Object_ID INTEGER DEFAULT 0, Name TEXT DEFAULT '',
    Size INTEGER DEFAULT 0, Pos INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS t_xref (
    XrefID TEXT PRIMARY KEY, Name TEXT DEFAULT '', Type TEXT DEFAULT '', Visibility TEXT DEFAULT '',
    Partition TEXT DEFAULT '', Description TEXT DEFAULT '', Client TEXT DEFAULT '', Supplier TEXT DEFAULT '',
    Behavior TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS t_baseline (
    BaselineID INTEGER PRIMARY KEY AUTOINCREMENT, ea_guid TEXT DEFAULT '', Package_GUID TEXT DEFAULT '',
    Version TEXT DEFAULT '', Notes TEXT DEFAULT '', CreatedDate TEXT DEFAULT '', Content TEXT DEFAULT '');
";
    }
}
