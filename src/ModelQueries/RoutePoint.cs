/*
 * Holds an immutable integer coordinate pair, serialized to JSON under the lowercase keys "x" and
 * "y".
 */
using System.Text.Json.Serialization;

namespace ModelQueries
{
    /// <summary>
    /// Point structure for coordinates
    /// </summary>
    internal class RoutePoint
    {
        [JsonPropertyName("x")]
        public int X { get; }

        [JsonPropertyName("y")]
        public int Y { get; }

        /// <summary>
        /// The constructor is the only place X and Y are set, since they have no setters.
        /// </summary>
        public RoutePoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
