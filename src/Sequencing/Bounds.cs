/*
 * Stores the four edges of a rectangle, copied from a diagram object, from another Bounds, or from
 * a connector's end points. Top holds the larger value and Bottom the smaller, and Shift and
 * Contains both rely on that orientation.
 */
using EA;

namespace Sequencing {
    internal class Bounds {
        public int Top { get; private set; }

        public int Bottom { get; private set; }

        public int Left { get; private set; }

        public int Right { get; private set; }

        public void CopyFrom(DiagramObject source)
        {
            this.Top = source.top;
            this.Bottom = source.bottom;
            this.Left = source.left;
            this.Right = source.right;
        }

        public void CopyFrom(Bounds source)
        {
            this.Top = source.Top;
            this.Bottom = source.Bottom;
            this.Left = source.Left;
            this.Right = source.Right;
        }

        public void CopyFrom(Connector source)
        {
            // The start point fills Top and Left and the end point fills Bottom and Right, as
            // given, with no reordering.
            this.Top = source.StartPointY;
            this.Bottom = source.EndPointY;
            this.Left = source.StartPointX;
            this.Right = source.EndPointX;
        }

        public void Shift(int offset, int height)
        {
            // With Top -100, offset 80 and height 40, the new Top is -180 and the new Bottom is
            // -220.
            this.Top -= offset;
            this.Bottom = this.Top - height;
        }

        public bool Contains(Bounds other)
        {
            // Every comparison is strict, so an item that touches any edge is not contained.
            return this.Top > other.Top && this.Bottom < other.Bottom && this.Left < other.Left && this.Right > other.Right;
        }
    }
}
