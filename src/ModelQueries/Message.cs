/*
 * Represents a sequence-diagram message as a JSON-serialisable object and keeps message order on
 * connectors. FromConnectorSnapshot maps snapshot fields, turning empty strings and zero IDs into
 * null so they serialise as null. ForDiagram collects the diagram's Collaboration connectors
 * through MessageOrder and adds the linked association ID. FindAssociationId looks up the
 * association between two elements in either direction, and ResetMessageOrder renumbers sequence
 * numbers from 1 in the given order.
 */
using Sequencing;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModelQueries
{
  class Message : ModelBase
  {
    /// <summary>
    /// Attributes fix the JSON key names, some of which contain spaces, such as "return value".
    /// </summary>
    [JsonPropertyName("connectorID")]
    public int ConnectorId { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("arguments")]
    public string Arguments { get; set; }
    [JsonPropertyName("return value")]
    public string ReturnValue { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("order in diagram")]
    public int? OrderInDiagram { get; set; }
    [JsonPropertyName("sender elementID")]
    public int SenderElementId { get; set; }
    [JsonPropertyName("receiver elementID")]
    public int ReceiverElementId { get; set; }
    [JsonPropertyName("related operationID")]
    public int? RelatedOperationId { get; set; }
    [JsonPropertyName("isReturnMessage")]
    public bool IsReturnMessage { get; set; }
    [JsonPropertyName("isAsynchronousMessage")]
    public bool IsAsynchronousMessage { get; set; }
    [JsonPropertyName("linked association connectorID")]
    public int? LinkedAssociationConnectorId { get; set; }
    [JsonPropertyName("offsetFromLink")]
    public int? OffsetFromLink { get; set; }
    public static Message FromConnectorSnapshot(ConnectorSnapshot info)
    {
      // Sender and receiver map from the client and supplier IDs, IsReturnMessage from IsFlagged,
      // and an OperationId of 0 becomes null.
      Message message = new Message
      {
        ConnectorId = info.ConnectorId,
        Name = NullableConverter.EmptyToNull(info.MessageName),
        ReturnValue = NullableConverter.EmptyToNull(info.ReturnValue),
        SenderElementId = info.ClientId,
        ReceiverElementId = info.SupplierId,
        IsReturnMessage = info.IsFlagged,
        IsAsynchronousMessage = info.IsAsynchronous,
        OrderInDiagram = info.SequenceNo,
        Arguments = NullableConverter.EmptyToNull(info.Parameters),
        Description = NullableConverter.EmptyToNull(info.Notes),
        RelatedOperationId = NullableConverter.ZeroToNull(info.OperationId)
      };
      // A "void" return value is treated as having no return value.
      if (message.ReturnValue == "void")
        message.ReturnValue = null;

      return message;
    }
    public static List<Message> ForDiagram(int diagramId)
    {
      var messages = new List<Message>();
      // The query returns Collaboration connectors on this diagram, with SeqNo as IDX and
      // Connector_ID as OID, and the loop visits the IDs MessageOrder yields.
      var connectorIDs = new MessageOrder($"SELECT SeqNo AS IDX, Connector_ID AS OID FROM t_connector WHERE Connector_Type = 'Collaboration' AND DiagramID = {diagramId}");
      foreach (int connectorID in connectorIDs)
      {
        var connector = RepositoryLookup.FindConnector(connectorID);
        // Connectors that cannot be found are skipped without a report.
        if (connector == null)
          continue;
        // Linked association ID.
        var info = FromConnectorSnapshot(new ConnectorSnapshot(connector));
        // The linked association ID is read from the client end's Aggregation value, and 0 becomes
        // null.
        info.LinkedAssociationConnectorId = NullableConverter.ZeroToNull(connector.ClientEnd.Aggregation);
        messages.Add(info);
      }
      return messages;
    }
    /// <summary>
    /// メッセージに関連したアソシエーションのコネクタIDを取得
    /// </summary>
    /// <param name="client">クライアント要素ID</param>
    /// <param name="supplier">サプライヤ要素ID</param>
    /// <returns>コネクタID(存在しない場合は0)</returns>
    public static int FindAssociationId(int client, int supplier)
    {
      // MIN picks the lowest ID when several associations join the two elements, in either
      // direction; for example, IDs 12 and 7 give 7. If the result text does not parse as an
      // integer, the method returns 0.
      if (!int.TryParse(new SqlQueryResult($"SELECT MIN(Connector_ID) AS CID FROM t_connector WHERE Connector_Type = 'Association' AND ((Start_Object_ID = {client} AND End_Object_ID = {supplier}) OR (Start_Object_ID = {supplier} AND End_Object_ID = {client}))").ToString(), out int id))
        return 0;
      return id;
    }
    /// <summary>
    /// コネクタに格納されたシーケンス番号を並べなおし、重複を除く
    /// </summary>
    public static bool ResetMessageOrder(MessageOrder orderedIdList)
    {
      // The result stays true only if every save that was needed succeeded; failures are logged
      // and the loop goes on.
      bool success = true;
      int idx = 0;
      foreach (int connectorID in orderedIdList)
      {
        ConnectorModel table = new ConnectorModel(connectorID);
        // idx is incremented before the comparison so numbering starts at 1. Stored values 1, 3, 3
        // become 1, 2, 3, and only the second connector is saved.
        idx++;
        if (table.SequenceNo != idx)
        {
          table.SequenceNo = idx;
          if (!table.Save())
          {
            Logger.WriteError($"Message.ResetMessageOrder", $"ConnectorID={connectorID}");
            success = false;
          }
        }
      }
      return success;
    }
  }
}
