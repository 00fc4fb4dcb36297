/*
 * Converts JSON style objects into ElementStyle and LineStyle values and applies a line style to a
 * connector. A flag selects between default scope and diagram-specific scope.
 */
namespace ModelQueries
{
    internal static class StyleMapper
    {
        public static ElementStyle BuildElementStyle(JsonItem item, bool isDefault)
        {
            string scope = Defaults.ScopeFromFlag(isDefault);
            return new ElementStyle(
                ToColor(item.GetObject("borderColor"), scope),
                ToColor(item.GetObject("backgroundColor"), scope),
                ToColor(item.GetObject("textColor"), scope),
                BorderWidth.Create(item.GetInt("borderWidth"), scope, true));
        }

        public static void ApplyDiagramStyle(ConnectorModel connector, JsonItem item)
        {
            JsonItem style = item.GetObject("style");
            // A style without diagramID uses -1, which selects default scope and is also passed to
            // ApplyStyle.
            int diagramID = style.GetInt("diagramID") ?? -1;
            connector.ApplyStyle(BuildLineStyle(style, diagramID == -1), diagramID);
        }

        private static LineStyle BuildLineStyle(JsonItem item, bool isDefault)
        {
            string scope = Defaults.ScopeFromFlag(isDefault);
            return new LineStyle(
                ToColor(item.GetObject("lineColor"), scope),
                BorderWidth.Create(item.GetInt("width"), scope, true));
        }

        private static ScopedColor? ToColor(JsonItem item, string scope)
        {
            int? red = item.GetInt("red");
            // A color exists only when red is given. Missing green or blue values are passed to
            // ScopedColor.Create as null.
            if (red == null) return null;
            return ScopedColor.Create(red.Value, item.GetInt("green"), item.GetInt("blue"), scope);
        }
    }
}
