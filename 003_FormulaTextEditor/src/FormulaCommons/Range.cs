/*
 * Immutable span given by a start and a length, with End exclusive.
 */
using System;

namespace FormulaCommons
{
    /// <summary>
    /// A span of text positions; an empty span (Length 0) adds nothing to a union.
    /// </summary>
    public struct Range
    {
        public Range(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }

        public int Length { get; }

        public int End => Start + Length;

        /// <summary>
        /// The union runs from the lower start to the higher end, gap included: (2,3) with (6,2)
        /// gives (2,6).
        /// </summary>
        public Range AddRange(Range range)
        {
            if (range.Length == 0)
            {
                return this;
            }
            if (Length == 0)
            {
                return range;
            }
            var start = Math.Min(Start, range.Start);
            return new Range(start, Math.Max(End, range.End) - start);
        }

        /// <summary>
        /// Ranges that only touch do not overlap: (0,2) and (2,3) give false because 2 &lt; 2
        /// fails.
        /// </summary>
        public bool IntersectWithRange(Range range)
        {
            return Start < range.End && range.Start < End;
        }

        public override string ToString()
        {
            return $"({Start}, {Length})";
        }
    }
}
