/*
 * Keeps a line's color and width as a pair that serializes to JSON under the names "lineColor" and
 * "width". It is built either from packed integers plus a flag, or from values that are already
 * made.
 */
using System.Text.Json.Serialization;

namespace ModelQueries
{
    internal class LineStyle
    {
        private ScopedColor lineColor;

        private BorderWidth width;

        [JsonPropertyName("lineColor")]
        public ScopedColor LineColor
        {
            get { return lineColor; }
            set { lineColor = value; }
        }

        [JsonPropertyName("width")]
        public BorderWidth Width
        {
            get { return width; }
            set { width = value; }
        }

        public LineStyle(int color, int lineWidth, bool flag)
        {
            // The flag becomes one scope string, and both the color and the width are created with
            // that same scope.
            string scope = Defaults.ScopeFromFlag(flag);
            LineColor = ScopedColor.FromPacked(new int?(color), scope);
            Width = BorderWidth.Create(new int?(lineWidth), scope, false);
        }

        public bool IsEmpty()
        {
            // A style with only a color or only a width still counts as non-empty.
            return LineColor == null && Width == null;
        }

        public LineStyle(ScopedColor lineColor, BorderWidth width)
        {
            LineColor = lineColor;
            Width = width;
        }
    }
}
