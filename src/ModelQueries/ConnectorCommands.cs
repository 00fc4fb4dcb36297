/*
 * Handles connector commands from JSON requests. Execute dispatches "Connector.Get", which reads
 * connectors by ID, and "Connector.Create", which builds or updates one connector per
 * "connectorInfo" item. For each item, Develop either loads an existing connector (nonzero
 * connectorID) or creates a new one from the source element toward the target element. It then
 * copies fields, applies style, saves and checks follow-up settings. Every outcome is added to a
 * shared ResultReport that is returned as JSON, so a single item can leave several failure entries
 * as well as a success entry.
 */
using System;
using System.Linq;
using System.Security.Policy;
using System.Text;

namespace ModelQueries
{
  static class ConnectorCommands
  {
    public static string Execute(JsonRequest request)
    {
      // The command is read before the try block so the catch handler can include it in the error
      // text.
      string cmd = request.GetCommand();
      try
      {
        switch (cmd)
        {
          case "Connector.Get":
            return Get(request);
          case "Connector.Create":
            return Create(request);
          default:
            return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
        }
      }
      catch (System.Exception ex)
      {
        // Any exception escaping Get or Create becomes an error string naming this method and the
        // command, not a thrown exception.
        return CommandUtil.PrintError("ConnectorCommands.Execute", cmd, ex);
      }
    }
    /// <summary>
    /// コネクタ情報を取得する
    /// </summary>
    private static string Get(JsonRequest request)
    {
      // IDs come from "connectorIDs" and output goes under "connectors"; IDs whose ConnectorModel
      // fails HasConnector are reported with InvalidConnectorId, the rest are written with their
      // properties and tagged values.
      return CommandUtil.GetEach<ConnectorModel>(request,
          "connectorIDs", "connectors",
          id => new ConnectorModel(id),
          element => element.HasConnector(),
          ErrorMessages.ErrorCode.InvalidConnectorId,
          (element, json) =>
          {
            json.SetValue("properties", element);
            json.SetValue("tagged values", element.GetProperties());
          });
    }
    private static string Create(JsonRequest request)
    {
      ResultReport result = new ResultReport();
      // Each item runs inside its own try block, so an exception in one item is recorded and the
      // remaining items are still processed.
      foreach (JsonItem conn in request.GetItems("connectorInfo"))
      {
        try
        {
          Develop(conn, result);
        }
        catch (System.Exception ex)
        {
          Logger.WriteError("ConnectorCommands.CreateOrUpdate", ex);
          ErrorMessages.SetError(ex);
          // The name and connectorID come from the JSON item, because the connector may not have
          // been loaded or created when the exception was thrown.
          result.AddFailureFromLastError(conn["name"], conn.GetInt("connectorID"));
        }
      }
      return result.ToJson();
    }
    /// <summary>
    /// JSONオブジェクトからコネクタを構築する
    /// </summary>
    /// <param name="conn">JSONオブジェクト</param>
    /// <param name="result">結果にのこす情報</param>
    private static void Develop(JsonItem conn, ResultReport result)
    {
      int? connectorID = conn.GetInt("connectorID");
      string name = conn["name"];
      string type = conn["type"];
      JsonItem ideSource = conn.GetObject("sourceEnd");
      JsonItem ideTarget = conn.GetObject("targetEnd");
      string resultName = $"{name} ({type})";
      // A connectorID that is present and nonzero updates that existing connector; a missing ID or
      // 0 creates a new connector between the sourceEnd and targetEnd relatedElementID values. For
      // example, "connectorID": 0 takes the create path.
      ConnectorModel table = connectorID is int id && id != 0 ? GetInstance(conn, id, resultName, result)
        : GetInstance(conn, type, ideSource.GetInt("relatedElementID"), ideTarget.GetInt("relatedElementID"), resultName, result);
      // Null means GetInstance has already added the failure to the report.
      if (table == null)
        return;
      if (table.Type == "Message")
      {
        // Message connectors are reported as UnsupportedType and returned early, so their
        // properties are neither set nor saved.
        result.AddFailureWithCode($"{name} ({table.Type})", ErrorMessages.ErrorCode.UnsupportedType, connectorID);
        return;
      }

      // コネクタに設定する情報
      SetProperty(table, conn, ideSource, ideTarget);

      // プロパティ
      StyleMapper.ApplyDiagramStyle(table, conn);

      // 保存
      if (!table.Save())
      {
        // ResolveType("") runs here as on the success path before the item is reported.
        table.ResolveType("");
        result.AddFailureFromLastError(table.Name, table.ConnectorId);
        return;
      }


      // コネクタ設定の項目
      if (table.UpdateError != null)
        result.AddFailure($"{table.Name} (connector settings)", table.UpdateError, table.ConnectorId);

      // スタイル
      if (!table.ApplyPendingStyle())
      {
        result.AddFailureFromLastError($"{table.Name} (style)", table.ConnectorId);
      }

      // Routing Style
      if (!table.HasLineStyle(conn["routingStyle"]))
      {
        // A routingStyle that does not match is reported as a tagged-value failure under
        // "_lineStyle".
        result.AddTaggedFailure(table.Name, "_lineStyle", table.ConnectorId);
      }

      // 操作列情報・追加オプション情報
      CommandUtil.ProcessTaggedValues(conn, table.MatchesTaggedValue, result, table.Name, table.ConnectorId);

      // 正常終了
      table.ResolveType("");
      // Success is recorded even when the partial failures above were added for the same
      // connector.
      result.AddSuccess(table.Name, table.Type, table.ConnectorId);
    }
    /// <summary>
    /// 既存のコネクタを取得する
    /// </summary>
    /// <param name="connectorID">コネクタID</param>
    /// <param name="resultName">結果にのこすコネクタ情報</param>
    /// <param name="result">結果にのこす情報</param>
    /// <returns>取得できなかったらnullを返す</returns>
    private static ConnectorModel GetInstance(JsonItem conn, int connectorID, string resultName, ResultReport result)
    {
      ConnectorModel table = new ConnectorModel(connectorID);
      if (!table.HasConnector())
      {
        // The report uses the requested ID, because no connector record exists for it.
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.InvalidConnectorId, connectorID);
        return null;
      }
      // On this path, stereotypes from the JSON are applied unconditionally.
      table.Stereotypes = conn["stereotypes"];
      return table;
    }
    /// <summary>
    /// 新規にコネクタレコードを作成する
    /// </summary>
    /// <param name="type">コネクタの種類</param>
    /// <param name="sourceEndId">source側要素ID</param>
    /// <param name="targetEndId">target側要素ID</param>
    /// <param name="resultName">結果にのこすコネクタ情報</param>
    /// <param name="result">結果にのこす情報</param>
    /// <returns>生成できなかったらnullを返す</returns>
    private static ConnectorModel GetInstance(JsonItem conn, string type, int? sourceEndId, int? targetEndId, string resultName, ResultReport result)
    {
      ModelElement source = new ModelElement(sourceEndId);
      if (!source.IsValid())
      {
        // The ID is 0 because no connector exists yet.
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.InvalidElementId, 0);
        return null;
      }
      // Creation can fail in two ways, a null result or a connector that HasConnector rejects, and
      // both are reported as CreateFailed.
      ConnectorModel table = source.CreateConnector(type, targetEndId);
      if (table == null || !table.HasConnector())
      {
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.CreateFailed, 0);
        return null;
      }
      // Stereotypes are applied only when the created type has no "::" and is neither Include nor
      // Extend; for example, "Association" gets them and "Include" does not.
      if (!table.Type.Contains("::") && table.Type != "Include" && table.Type != "Extend")
        table.Stereotypes = conn["stereotypes"];
      return table;
    }
    /// <summary>
    /// テーブルにJSONで取得した情報をセットする
    /// </summary>
    /// <param name="table">テーブル</param>
    /// <param name="conn">コネクタJSON情報</param>
    /// <param name="ideSource">送信元側JSON情報</param>
    /// <param name="ideTarget">受信先側JSON情報</param>
    private static void SetProperty(ConnectorModel table, JsonItem conn, JsonItem ideSource, JsonItem ideTarget)
    {
      // The JSON direction is mapped first, and SetDirectionFromType is called after it.
      table.Direction = DirectionMapper.ToDirectionKeyword(conn["direction"], false);
      table.SetDirectionFromType();
      // Each ?? keeps the current value when the JSON key is absent, so a missing "multiplicity"
      // leaves the stored multiplicity unchanged and a new connector keeps its created defaults.
      table.Name = conn["name"] ?? table.Name;
      table.Notes = TextNormalizer.NormalizeNewLines(conn["description"]) ?? table.Notes;
      table.SourceProperties.ElementId = ideSource.GetInt("relatedElementID") ?? table.SourceProperties.ElementId;
      table.TargetProperties.ElementId = ideTarget.GetInt("relatedElementID") ?? table.TargetProperties.ElementId;
      table.SourceProperties.Name = ideSource.GetString("name") ?? table.SourceProperties.Name;
      table.TargetProperties.Name = ideTarget.GetString("name") ?? table.TargetProperties.Name;
      table.SourceProperties.Multiplicity = ideSource.GetString("multiplicity") ?? table.SourceProperties.Multiplicity;
      table.TargetProperties.Multiplicity = ideTarget.GetString("multiplicity") ?? table.TargetProperties.Multiplicity;
      // Scope goes through VisibilityMapper, and a null mapping result keeps the existing scope.
      table.SourceProperties.Scope = VisibilityMapper.ToVisibilityName(ideSource.GetString("scope")) ?? table.SourceProperties.Scope;
      table.TargetProperties.Scope = VisibilityMapper.ToVisibilityName(ideTarget.GetString("scope")) ?? table.TargetProperties.Scope;
    }
  }
}
