/*
 * Holds an RGB colour with a scope string, using -1 in Red to mean no colour, and converts it to
 * and from one packed integer with red in the low byte, green in the next and blue in the third.
 * FromPacked unpacks into the private constructor, ToPacked packs back, and both map -1 to no
 * colour.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ModelQueries
{
    internal class ScopedColor
    {
        [JsonPropertyName("red")] public int Red {
            get;
            set;
        } = -1;

        [JsonPropertyName("green")] public int Green {
            get;
            set;
        } = -1;

        [JsonPropertyName("blue")] public int Blue {
            get;
            set;
        } = -1;
        
        [JsonPropertyName("scope")] public string Scope {
            get;
            set;
        } = Defaults.DefaultScope;

        private ScopedColor(int? r, int? g, int? b, string scope)
        {
            // A missing or -1 red leaves every property at its default, Scope included, whatever
            // scope was passed.
            if (r == null || r == -1)
            {
                return;
            }

            Red = (int) r;
            Green = g.GetValueOrDefault();
            Blue = b.GetValueOrDefault();
            Scope = scope ?? Defaults.DefaultScope;
        }

        public static ScopedColor Create(int val, int? g, int? b, string scope)
        {
            return new ScopedColor(val, g, b, scope);
        }

        public static ScopedColor FromPacked(int? val, string scope)
        {
            if (val == null || val == -1)
            {
                return null;
            }

            // Example: 0x332211 gives red 0x11 (17), green 0x22 (34) and blue 0x33 (51).
            var r = (int) (val & 0x000000FF);
            var g = (int) (val & 0x0000FF00) >> 8;
            var b = (int) (val & 0x00FF0000) >> 16;
            var buf = new ScopedColor(r,g,b, scope);

            return buf;
        }

        public int ToPacked()
        {
            if (Red == -1)
            {
                return -1;
            }

            // Inverse of FromPacked for channels 0 to 255: 17 + 34*256 + 51*65536 = 3351057, which
            // is 0x332211.
            return Red + (Green * 256) + (Blue * 256 * 256);

        }
    }
}
