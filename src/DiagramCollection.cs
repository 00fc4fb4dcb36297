/*
 * Loads rows from the repository's t_diagram table into a collection of DiagramInfo, either
 * through a caller-supplied SQL tail or through the ids in Main.OpenDiagramIds. Both paths add
 * each row through AddVisible, which drops entries without an id.
 */
using System;using System.Collections.Generic;using System.Collections.ObjectModel;namespace ModelQueries {
internal class DiagramCollection : Collection<DiagramInfo> {
private const string sqlDiagrams = "SELECT Name AS NM, Diagram_Type AS TP, Diagram_ID AS DID, Package_ID AS PC, StyleEx AS SE, ParentID AS PID, ea_guid AS GID FROM t_diagram d";
public DiagramCollection(string wh = "") {
// An empty filter leaves the collection empty instead of loading every diagram. Otherwise the text
// is appended after a space, so it must be a complete clause such as a WHERE.
if (!(wh == "")) {
SqlQueryResult rst = new SqlQueryResult("SELECT Name AS NM, Diagram_Type AS TP, Diagram_ID AS DID, Package_ID AS PC, StyleEx AS SE, ParentID AS PID, ea_guid AS GID FROM t_diagram d " + wh);
IEnumerator<StringPairList> enumerator = rst.GetRows();
try {
while (enumerator.MoveNext()) {
StringPairList current = enumerator.Current;
AddVisible(new DiagramInfo(current));
}
} finally {
enumerator.Dispose();
}
}
}
public static DiagramCollection LoadByIds() {
DiagramCollection diagrams = new DiagramCollection();
// Null or empty id text yields an empty collection instead of a query with an empty IN list.
if (Main.OpenDiagramIds == null) return diagrams;
if (Main.OpenDiagramIds.ToString() == "") return diagrams;
SqlQueryResult rst = new SqlQueryResult(string.Format("{0} WHERE Diagram_ID IN ({1})", "SELECT Name AS NM, Diagram_Type AS TP, Diagram_ID AS DID, Package_ID AS PC, StyleEx AS SE, ParentID AS PID, ea_guid AS GID FROM t_diagram d", Main.OpenDiagramIds));
IEnumerator<StringPairList> enumerator = rst.GetRows();
try {
while (enumerator.MoveNext()) {
StringPairList current = enumerator.Current;
diagrams.AddVisible(new DiagramInfo(current));
}
} finally {
enumerator.Dispose();
}
return diagrams;
}
public void AddVisible(DiagramInfo diag) {
if (diag == null) return;
if (!diag.HasId()) return;
base.Add(diag);
}
}
}
