/*
 * Wraps repository connectors and operations in collections. ConnectorCollection is filled once
 * from t_connector through a SQL tail and is then searched by id. OperationCollection works in one
 * of two modes: rows read from t_operation through SQL, or a live EA.Collection of methods that it
 * refreshes, extends, searches and renumbers. The position helpers rely on the live collection.
 * ResetPositions writes each new Pos back to the repository and to the matching cached Operation.
 */
using System;using System.Collections.Generic;using System.Collections.ObjectModel;namespace ModelQueries {
internal class ConnectorCollection : Collection<ConnectorModel> {
private const string sqlConnectors = "SELECT c.Name AS NM, c.Connector_Type AS TP, c.Subtype AS SU, c.Connector_ID AS CID, c.ea_guid AS GID, c.Stereotype AS STE, c.Start_Object_ID AS SID, c.End_Object_ID AS EID, c.Direction AS DR, c.PDATA1 AS P1, c.PDATA2 AS P2, c.PtStartY AS SY, c.SourceRole AS RS, c.DestRole AS RT, c.SourceCard AS MS, c.DestCard AS MT, c.SourceAccess AS SS, c.DestAccess AS ST, c.IsBold AS WI, c.LineColor AS CLR FROM t_connector c";
public ConnectorCollection(string whereClause = "") {
// An empty clause gives an empty collection. Unlike DiagramCollection, each row is added without
// filtering out entries that lack an id.
if (!(whereClause == "")) {
SqlQueryResult rst = new SqlQueryResult("SELECT c.Name AS NM, c.Connector_Type AS TP, c.Subtype AS SU, c.Connector_ID AS CID, c.ea_guid AS GID, c.Stereotype AS STE, c.Start_Object_ID AS SID, c.End_Object_ID AS EID, c.Direction AS DR, c.PDATA1 AS P1, c.PDATA2 AS P2, c.PtStartY AS SY, c.SourceRole AS RS, c.DestRole AS RT, c.SourceCard AS MS, c.DestCard AS MT, c.SourceAccess AS SS, c.DestAccess AS ST, c.IsBold AS WI, c.LineColor AS CLR FROM t_connector c " + whereClause);
IEnumerator<StringPairList> enumerator = rst.GetRows();
try {
while (enumerator.MoveNext()) {
StringPairList current = enumerator.Current;
Add(new ConnectorModel(current));
}
} finally {
enumerator.Dispose();
}
}
}
/// <summary>
/// Linear scan: the first connector with a matching id wins, and null means no such connector is
/// loaded.
/// </summary>
public ConnectorModel FindById(int id) {
foreach (var connector in this) {
if (connector.ConnectorId == id) {
return connector;
}
}
return null;
}
}
internal class OperationCollection : Collection<Operation> {
private const string sqlOperations = "SELECT Name AS NM, Type AS TP, Scope AS SC, Stereotype AS ST, Notes AS NT, OperationID AS OID, Classifier AS CID, Pos AS PO, ea_guid AS GID, Style AS ALI FROM t_operation";
/// <summary>
/// Set only by the EA.Collection constructor; it is null when the collection was built from SQL
/// rows.
/// </summary>
private readonly EA.Collection eaCollection;
public OperationCollection(string check) {
SqlQueryResult rst = new SqlQueryResult("SELECT Name AS NM, Type AS TP, Scope AS SC, Stereotype AS ST, Notes AS NT, OperationID AS OID, Classifier AS CID, Pos AS PO, ea_guid AS GID, Style AS ALI FROM t_operation " + check);
IEnumerator<StringPairList> enumerator = rst.GetRows();
try {
while (enumerator.MoveNext()) {
StringPairList current = enumerator.Current;
Add(new Operation(current));
}
} finally {
enumerator.Dispose();
}
}
public OperationCollection(EA.Collection collect) {
this.eaCollection = collect;
// Refreshed on construction so later scans see the repository's current methods.
this.eaCollection.Refresh();
}
internal int GetMaxPos() {
// Returns -1 when there is no live collection or it has no methods; for example, Pos values 0, 2
// and 5 give 5.
if (eaCollection == null) return -1;
int rtn = -1;
foreach (EA.Method mo in eaCollection) {
if (mo.Pos > rtn) rtn = mo.Pos;
}
return rtn;
}
internal MessageOrder BuildPositionMap() {
MessageOrder rtn = new MessageOrder("");
foreach (EA.Method mo in eaCollection) {
// Each method's id is placed at the slot given by its own Pos.
rtn.InsertAt(mo.Pos, mo.MethodID);
}
return rtn;
}
internal Operation AddOperation(string name) {
// The method is created through the live collection's AddNew, and the defaults below are then set
// on the wrapper.
Operation op = new Operation(eaCollection.AddNew(name, ""), true);
op.Notes = "";
op.ReturnType = "void";
op.Stereotype = "";
op.ClassifierId = 0;
op.Visibility = "Public";
return op;
}
internal void Reload() {
eaCollection.Refresh();
}
internal Operation FindByMethodId(int? id) {
if (eaCollection == null) return null;
if (id == null) return null;
foreach (EA.Method mo in eaCollection) {
// Returns a new wrapper on each call, not an entry already held in this collection.
if (mo.MethodID == id) return new Operation(mo, false);
}
return null;
}
internal void ResetPositions(MessageOrder array) {
if (eaCollection == null) return;
// ix follows the index within array even when an id matches no method, so array [7, 3] sets method
// 7 to Pos 0 and method 3 to Pos 1.
int ix = -1;
foreach (int id in array) {
ix++;
foreach (EA.Method mo in eaCollection) {
if (mo.MethodID == id) {
// The method is already in place, so both the repository write and the cache update are skipped.
if (mo.Pos == ix) break;
mo.Pos = ix;
// A failed Update is only logged, and the cached entry below is still changed.
if (!mo.Update()) Logger.WriteError("Operations.ResetPos", mo.GetLastError());
// The cached Operation entries are kept in step with the repository so later reads of
// Position match what was saved.
foreach (Operation op in this) {
if (op.OperationId == mo.MethodID) {
op.Position = ix;
break;
}
}
break;
}
}
}
}
}
}
