/*
 * Base for diagram entries: each one has a Frame and an IsPlaced flag that an operand sets once it
 * claims the item.
 */
namespace Sequencing
{
    internal abstract class DiagramItem
    {
        private bool isPlaced;

        private Bounds frame = new Bounds();

        public Bounds Frame
        {
            get { return frame; }
            protected set { frame = value; }
        }

        public bool IsPlaced
        {
            get { return isPlaced; }
            set { isPlaced = value; }
        }

        protected DiagramItem()
        {
        }
    }
}
