/*
 * Answers UI state queries by command name, each returning a JSON string. Execute maps the command
 * to a handler; each handler wraps its result object under a single key ("properties" or
 * "selected") and serializes it.
 */
using EA;

namespace ModelQueries
{
    /// <summary>
    /// UIコマンド処理
    /// </summary>
    internal static class UiCommandHandler
    {
        /// <summary>
        /// 実行
        /// </summary>
        public static string Execute(JsonRequest request)
        {
            // Unknown commands are logged and answered with a ToolNotImplemented error instead of
            // throwing.
            string cmd = request.GetCommand();
            switch (cmd)
            {
                case "UI.CurrentDiagram": return GetCurrentDiagram();
                case "UI.OpenedDiagrams": return GetOpenedDiagrams();
                case "UI.GetCurrent": return GetSelection();
                default:
                    Logger.WriteError("EAReader.Execute", "NotImplemented: " + cmd);
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
            }
        }

        /// <summary>
        /// Returns NoDiagramOpened when the current diagram has no ID; otherwise calls Save on it
        /// and returns it under "properties".
        /// </summary>
        private static string GetCurrentDiagram()
        {
            DiagramInfo diagram = DiagramInfo.FromCurrentDiagram();
            if (!diagram.HasId())
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.NoDiagramOpened);
            }
            else
            {
                diagram.Save();
                JsonObject result = new JsonObject();
                result.SetValue("properties", diagram);
                return result.ToString();
            }
        }
        /// <summary>
        /// Has no error path here: whatever LoadByIds returns is placed under "properties".
        /// </summary>
        private static string GetOpenedDiagrams()
        {
            JsonObject result = new JsonObject();
            result.SetValue("properties", DiagramCollection.LoadByIds());
            return result.ToString();
        }

        /// <summary>
        /// The current selection is returned under "selected", with no check for an empty
        /// selection.
        /// </summary>
        private static string GetSelection()
        {
            JsonObject result = new JsonObject();
            result.SetValue("selected", EntryList.FromSelection());
            return result.ToString();
        }
    }
}
