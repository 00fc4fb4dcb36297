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
            return ErrorMessages.FormatError(ErrorMessages.ErrorCode.UnknownCommand);
        }
      }
      catch (System.Exception ex)
      {
        // An exception from either command becomes an error reply instead of leaving Execute.
        return CommandUtil.CatchError("ConnectorCommands.Execute", cmd, ex);
      }
    }
    /// <summary>
    /// コネクタ情報を取得する
    /// </summary>
    private static string Get(JsonRequest request)
    {
      return CommandUtil.GetEach<Connector2>(request,
          "connectorIDs", "connectors",
          id => new Connector2(id),
          element => element.all(),
          ErrorMessages.ErrorCode.InvalidConnectorID,
          (element, json) =>
          {
            json.SetValue("properties", element);
            json.SetValue("tagged values", element.GetTaggedValues());
          });
    }
    private static string Create(JsonRequest request)
    {
      ResultReport result = new ResultReport();
      // Each item is handled on its own, so one item that throws is logged as a failure and the
      // rest still run.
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
      JsonItem ideSource = conn.GetElement("sourceEnd");
      JsonItem ideTarget = conn.GetElement("targetEnd");
      string resultName = $"{name} ({type})";
      // A non-zero connectorID updates that connector. A missing or zero ID creates a new one from
      // the source end.
      Connector2 table = connectorID is int id && id != 0 ? GetInstance(conn, id, resultName, result)
        : GetInstance(conn, type, ideSource.GetInt("relatedElementID"), ideTarget.GetInt("relatedElementID"), resultName, result);
      if (table == null)
        return;
      // Messages are refused here even when the ID resolves, and nothing is written to them.
      if (table.type == "Message")
      {
        result.AddFailureWithCode($"{name} ({table.type})", ErrorMessages.ErrorCode.EANotFound, connectorID);
        return;
      }

      // コネクタに設定する情報
      SetProperty(table, conn, ideSource, ideTarget);

      // プロパティ
      StyleMapper.ApplyDiagramStyle(table, conn);

      // 保存
      if (!table.Update())
      {
        // This error-fallback call is made with an empty string on both the failure and the
        // success path.
        table.ErrorFallback("");
        // Style, routing and extra info are only attempted after the main record has saved.
        result.AddFailureFromLastError(table.name, table.connectorID);
        return;
      }


      // コネクタ設定の項目
      if (table.style != null)
        result.AddFailure($"{table.name} (connector settings)", table.style, table.connectorID);

      // スタイル
      if (!table.SetStyle())
      {
        // From here on, failures are added to the result without stopping, so one item can report
        // several failures and then a success.
        result.AddFailureFromLastError($"{table.name} (style)", table.connectorID);
      }

      // Routing Style
      if (!table.SetRoutingStyle(conn["routingStyle"]))
      {
        result.AddTaggedFailure(table.name, "_lineStyle", table.connectorID);
      }

      // 操作列情報・追加オプション情報
      CommandUtil.RegisterAddInfo(conn, table.GetOperationSequence, result, table.name, table.connectorID);

      // 正常終了
      table.ErrorFallback("");
      result.AddSuccess(table.name, table.type, table.connectorID);
    }
    /// <summary>
    /// 既存のコネクタを取得する
    /// </summary>
    /// <param name="connectorID">コネクタID</param>
    /// <param name="resultName">結果にのこすコネクタ情報</param>
    /// <param name="result">結果にのこす情報</param>
    /// <returns>取得できなかったらnullを返す</returns>
    private static Connector2 GetInstance(JsonItem conn, int connectorID, string resultName, ResultReport result)
    {
      Connector2 table = new Connector2(connectorID);
      if (!table.all())
      {
        // An ID that cannot be loaded is reported as not found, and the caller stops on the null.
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.EANotFound, connectorID);
        return null;
      }
      // On update the stereotypes are always overwritten with the request value, even when it is
      // absent.
      table.stereotype = conn["stereotypes"];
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
    private static Connector2 GetInstance(JsonItem conn, string type, int? sourceEndId, int? targetEndId, string resultName, ResultReport result)
    {
      ModelElement source = new ModelElement(sourceEndId);
      if (!source.IsValid())
      {
        // The failure is reported with ID 0 because no connector exists yet.
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.EANotFound, 0);
        return null;
      }
      Connector2 table = source.CreateConnector(type, targetEndId);
      if (table == null || !table.all())
      {
        result.AddFailureWithCode(resultName, ErrorMessages.ErrorCode.CreateFailed, 0);
        return null;
      }
      // Stereotypes are not applied when the created type already holds a qualified "::" name, or
      // is Include or Extend.
      if (!table.type.Contains("::") && table.type != "Include" && table.type != "Extend")
        table.stereotype = conn["stereotypes"];
      return table;
    }
    /// <summary>
    /// テーブルにJSONで取得した情報をセットする
    /// </summary>
    /// <param name="table">テーブル</param>
    /// <param name="conn">コネクタJSON情報</param>
    /// <param name="ideSource">送信元側JSON情報</param>
    /// <param name="ideTarget">受信先側JSON情報</param>
    private static void SetProperty(Connector2 table, JsonItem conn, JsonItem ideSource, JsonItem ideTarget)
    {
      // Direction is always overwritten. A missing request value is passed to the mapper and not
      // kept from the old value.
      table.direction = DirectionMapper.ToDirectionKeyword(conn["direction"], false);
      // The class is re-derived after the direction is set, before the other fields are filled in.
      table.deriveClass();
      // For every field below, a missing value keeps what the connector already has.
      table.name = conn["name"] ?? table.name;
      table.description = TextNormalizer.NormalizeNewLines(conn["description"]) ?? table.description;
      table.sourceEnd.linkId = ideSource.GetInt("relatedElementID") ?? table.sourceEnd.linkId;
      table.targetEnd.linkId = ideTarget.GetInt("relatedElementID") ?? table.targetEnd.linkId;
      table.sourceEnd.Name = ideSource.GetString("name") ?? table.sourceEnd.Name;
      table.targetEnd.Name = ideTarget.GetString("name") ?? table.targetEnd.Name;
      table.sourceEnd.Multiplicity = ideSource.GetString("multiplicity") ?? table.sourceEnd.Multiplicity;
      table.targetEnd.Multiplicity = ideTarget.GetString("multiplicity") ?? table.targetEnd.Multiplicity;
      table.sourceEnd.Scope = VisibilityMapper.ToVisibilityName(ideSource.GetString("scope")) ?? table.sourceEnd.Scope;
      table.targetEnd.Scope = VisibilityMapper.ToVisibilityName(ideTarget.GetString("scope")) ?? table.targetEnd.Scope;
    }
  }
}
