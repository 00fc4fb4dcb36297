/*
 * Wraps an interaction-fragment element and its frame. LayoutOperands splits the frame into one
 * horizontal band per partition, or a single band when there are no partitions. Each band
 * immediately claims the diagram items that lie inside it. Enumerating the fragment yields the
 * operands in the order they were created, and each call to LayoutOperands appends a further set
 * of operands.
 */
using EA;
using System.Collections.Generic;

namespace Sequencing
{
    class CombinedFragment : DiagramItem, IEnumerable<InteractionOperand>
    {
        private readonly Element element;
        private readonly List<InteractionOperand> operands = new List<InteractionOperand>();
        /// <summary>
        /// This array is indexed by the element's Subtype, so a subtype below 0 or above 11 makes
        /// KindLabel throw IndexOutOfRangeException.
        /// </summary>
        private readonly string[] kindLabels = new string[]
        {
            "alt", "opt", "break", "par", "loop", "critical", "neg",
            "assert", "strict", "seq", "ignore", "consider"
        };

        public int OperandCount { get { return operands.Count; } }

        public string ElementName { get { return element.Name; } }

        public int ElementId { get { return element.ElementID; } }

        public string KindLabel { get { return kindLabels[element.Subtype]; } }

        public CombinedFragment(Element element, DiagramObject diagramObject)
        {
            this.element = element;
            Frame.CopyFrom(diagramObject);
        }

        public void LayoutOperands(DiagramItemSet items)
        {
            var offset = 0;
            var index = 0;
            // An element without partitions gets one operand with an empty name that covers the
            // whole frame.
            if (element.Partitions.Count == 0)
            {
                var operand = new InteractionOperand("");
                operand.Extent.CopyFrom(Frame);
                operand.PlaceItems(items);
                operands.Add(operand);
            }
            else
            {
                foreach (Partition partition in element.Partitions)
                {
                    var operand = new InteractionOperand(partition.Name);
                    operand.Extent.CopyFrom(Frame);
                    // A single partition keeps the full frame. Otherwise each band starts below
                    // the earlier sizes and the last one runs to the frame's bottom: Top -100,
                    // Bottom -300 with sizes 80 and 40 gives bands -100..-180 and -180..-300.
                    if (element.Partitions.Count > 1)
                    {
                        var height = partition.Size;
                        if (element.Partitions.Count == index + 1)
                        {
                            // The last band takes whatever height remains, so the stored size of
                            // the last partition does not affect its own band.
                            height = Frame.Top - offset - Frame.Bottom;
                        }
                        operand.Extent.Shift(offset, height);
                    }
                    // PlaceItems skips items that are already placed, so a band that is laid out
                    // earlier wins any item that a later band could also contain.
                    operand.PlaceItems(items);
                    // The offset adds up the sizes of all partitions handled so far, which is
                    // where the next band begins below the frame's top.
                    offset += partition.Size;
                    operands.Add(operand);
                    index++;
                }
            }
        }

        public IEnumerator<InteractionOperand> GetEnumerator()
        {
            return operands.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
