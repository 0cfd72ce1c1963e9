/*
 * Represents a span of integer positions that starts at Location, covers Length positions and ends
 * before maxRange(). GetRangeRelation classifies how one span sits against another, and
 * overlapCheck only asks whether they share a position; both treat spans that merely touch end to
 * start as separate.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Business.Model
{
    public class Range
    {
        public int Location;
        public int Length;

        /// <summary>
        /// Json.NET builds instances through this constructor, matching its parameters to the
        /// serialized fields.
        /// </summary>
        [JsonConstructor]
        public Range(int location, int length)
        {
            this.Location = location;
            this.Length = length;
        }

        public Range(Range other)
        {
            Location = other.Location;
            Length = other.Length;
        }

        /// <summary>
        /// Uses the regex match's start index and length, so matching "cd" in "abcd" gives
        /// Range[2,2].
        /// </summary>
        public Range(Match match)
        {
            Location = match.Index;
            Length = match.Length;
        }

        public Range Clone()
        {
            return new Range(this);
        }

        /// <summary>
        /// maxRange = Location + Length
        /// </summary>
        /// <returns>The range.</returns>
        public int maxRange()
        {
            return (this.Location + this.Length);
        }

        /// <summary>
        /// The result describes range1 relative to range2. For range1 [5,3] and range2 [2,4],
        /// range2 ends at 6, which is past 5 but before 8, giving Overlap; with range2 [2,10],
        /// which ends at 12, the result is BeContained.
        /// </summary>
        public static RangeRelation GetRangeRelation(Range range1, Range range2)
        {
            if (range1.Location == range2.Location) {
                if (range1.Length == range2.Length) {
                    return RangeRelation.Equal;
                } else if (range1.Length > range2.Length) {
                    return RangeRelation.Contain;
                } else if (range1.Length < range2.Length) {
                    return RangeRelation.BeContained;
                }
            } else {
                if (range1.Location > range2.Location) {
                    // Ends are exclusive, so [2,3], which ends at 5, and [5,3] give NoRelation.
                    if (range2.maxRange() <= range1.Location) {
                        return RangeRelation.NoRelation;
                    } else {
                        if (range2.maxRange() < range1.maxRange()) {
                            return RangeRelation.Overlap;
                        } else {
                            return RangeRelation.BeContained;
                        }
                    }
                } else {
                    if (range1.maxRange() <= range2.Location) {
                        return RangeRelation.NoRelation;
                    } else {
                        if (range1.maxRange() < range2.maxRange()) {
                            return RangeRelation.Overlap;
                        } else {
                            return RangeRelation.Contain;
                        }
                    }
                }
            }
            return RangeRelation.None;
        }

        public RangeRelation rangeRelation(Range range2)
        {
            return GetRangeRelation(this, range2);
        }

        public override string ToString()
        {
            return string.Format("Range[{0},{1}]", Location, Length);
        }

        /// <summary>
        /// Checks whether either start lies inside the other span, taking maxRange() - 1 as the
        /// last included position. For this [5,3], oldRange [7,4] overlaps at 7, while [8,2] does
        /// not.
        /// </summary>
        public bool overlapCheck(Range oldRange)
        {
            //range is overlapped or exceeded
            if (oldRange.Location >= this.Location && oldRange.Location <= (this.maxRange() - 1)) {
                return true;
            }
            if (this.Location >= oldRange.Location && this.Location <= (oldRange.maxRange() - 1)) {
                //oldlocation is overlapped or exceeded
                return true;
            }
            return false;
        }
    }
}
