/*
 * Tracks, for each header, the largest and smallest time gap seen so far and writes both onto
 * every frame. It reads the gap an earlier module stored under differenceTimeKey, so it must run
 * after that module, and frames without that TimeSpan pass through untouched. The header is
 * reduced to a struct key of value, length class and source, and each extreme lives in its own
 * dictionary updated by the same helper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class MaxAdnMinDifferenceTimeWithTheSameHeaderDecoratorModule: IFrameCanDataDecoratingModule
    {
        /// <summary>
        /// Key for the two dictionaries: two headers are equal only when folded value, long flag
        /// and source all match.
        /// </summary>
        private struct Header : IEquatable<Header>
        {
            private int value;
            private bool longHeader;
            private FrameSources source;

            public Header(int value, bool longHeader, FrameSources source)
            {
                this.value = value;
                this.longHeader = longHeader;
                this.source = source;
            }

            public override bool Equals(object right)
            {
                if (Object.ReferenceEquals(right, null))
                {
                    return false;
                }

                // Optimization for a common success case.
                if (Object.ReferenceEquals(this, right))
                {
                    return true;
                }

                // If run-time types are not exactly the same, return false.
                if (this.GetType() != right.GetType())
                {
                    return false;
                }

                // Return true if the fields match.
                return Equals((Header)right);
            }

            public override int GetHashCode()
            {
                // Equal keys give equal hashes, as the dictionaries need; the long flag adds the
                // sign bit and an In source adds bit 30, so those cases tend to land in different
                // buckets.
                return value + (longHeader ? int.MinValue : 0) + (source == FrameSources.In ? 0x40000000 : 0);
            }

            #region IEquatable<Header> Members

            public bool Equals(Header other)
            {
                return longHeader == other.longHeader && value == other.value && source == other.source;
            }
            #endregion

            public static bool operator ==(Header x, Header y)
            {
                return ((x.longHeader == y.longHeader) && (y.value == x.value) && (x.source == y.source));
            }

            public static bool operator !=(Header x, Header y)
            {
                return ((x.longHeader != y.longHeader) || (y.value != x.value) || (x.source != y.source));
            }
        }

        private string differenceTimeKey;

        private string maxDifferenceTimeKey;
        private string minDifferenceTimeKey;

        private Dictionary<Header, TimeSpan> maxFramesDict = new Dictionary<Header, TimeSpan>();
        private Dictionary<Header, TimeSpan> minFramesDict = new Dictionary<Header, TimeSpan>();

        public MaxAdnMinDifferenceTimeWithTheSameHeaderDecoratorModule(string differenceTimeKey, string maxDifferenceTimeKey, string minDifferenceTimeKey)
        {
            this.differenceTimeKey = differenceTimeKey;
            this.maxDifferenceTimeKey = maxDifferenceTimeKey;
            this.minDifferenceTimeKey = minDifferenceTimeKey;
        }

        #region IFrameCanDataDecoratingModule Members

        public void Decorate(FrameCanDataDecorator decorator)
        {
            Header header;
            FrameSources source;

            source = decorator.FrameSource;
            if (decorator.Header.Length >= 4)
            {
                // Four or more bytes count as long, while 1- and 2-byte headers share the short
                // class, so a 1-byte 0x05 and a 2-byte 05 00 on a little-endian machine get the
                // same key.
                header = new Header(BitConverter.ToInt32(decorator.Header, 0), true, source);
            }
            else if (decorator.Header.Length >= 2)
            {
                header = new Header(BitConverter.ToInt16(decorator.Header, 0), false, source);
            }
            else if (decorator.Header.Length == 1)
            {
                header = new Header(decorator.Header[0], false, source);
            }
            else
            {
                header = new Header(0, false, source);
            }

            // The two calls touch separate dictionaries, so their order does not matter.
            ManageDecorator(decorator, header, maxFramesDict, this.maxDifferenceTimeKey, true);
            ManageDecorator(decorator, header, minFramesDict, this.minDifferenceTimeKey, false);
        }

        /// <summary>
        /// Updates one extreme: maximum true keeps the larger gap, false the smaller, and the frame
        /// receives the stored extreme after this frame has been weighed.
        /// </summary>
        private void ManageDecorator(FrameCanDataDecorator decorator, Header header, IDictionary<Header, TimeSpan> framesDict, string key, bool maximum)
        {
            object diffObject;

            if (decorator.AdditionalProperties.TryGetValue(differenceTimeKey, out diffObject) && diffObject is TimeSpan)
            {
                TimeSpan difference = (TimeSpan)diffObject;
                TimeSpan storedDifference;

                if (framesDict.TryGetValue(header, out storedDifference))
                {
                    if (maximum ? difference > storedDifference : difference < storedDifference)
                    {
                        storedDifference = difference;
                        // Remove then Add simply overwrites the entry for this key.
                        framesDict.Remove(header);
                        framesDict.Add(header, difference);
                    }
                }
                else
                {
                    // On a key's first frame the sentinel itself is stored and written, so the
                    // next gap always replaces it; for example the max goes MinValue, then 3 ms,
                    // and stays 3 ms when 2 ms follows.
                    storedDifference = maximum ? TimeSpan.MinValue : TimeSpan.MaxValue;
                    framesDict.Add(header, storedDifference);
                }

                decorator.AdditionalProperties.TryAdd(key, storedDifference);
            }
        }
        public void Clear()
        {
            maxFramesDict.Clear();
            minFramesDict.Clear();
        }

        #endregion
    }
}
