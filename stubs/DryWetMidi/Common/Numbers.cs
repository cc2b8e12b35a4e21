// Stand-in for Melanchall.DryWetMidi: the Common namespace's 7-bit and 4-bit numbers (data bytes
// and channels), checked on construction and converted to and from byte.
using System;

namespace Melanchall.DryWetMidi.Common
{
    public struct SevenBitNumber : IComparable<SevenBitNumber>
    {
        /// <summary>
        /// DryWetMidi also declares MaxValue (127) here; this stub has only MinValue, and
        /// FourBitNumber has neither.
        /// </summary>
        public static readonly SevenBitNumber MinValue = new SevenBitNumber(0);

        private readonly byte value_;

        public SevenBitNumber(byte value)
        {
            if (value > 127)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Value is out of range for a seven-bit number.");
            }
            value_ = value;
        }

        public static implicit operator byte(SevenBitNumber number) => number.value_;

        public static explicit operator SevenBitNumber(byte number) => new SevenBitNumber(number);

        public int CompareTo(SevenBitNumber other) => value_.CompareTo(other.value_);

        public override string ToString() => value_.ToString();
    }

    public struct FourBitNumber : IComparable<FourBitNumber>
    {
        private readonly byte value_;

        public FourBitNumber(byte value)
        {
            if (value > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Value is out of range for a four-bit number.");
            }
            value_ = value;
        }

        public static implicit operator byte(FourBitNumber number) => number.value_;

        public static explicit operator FourBitNumber(byte number) => new FourBitNumber(number);

        public int CompareTo(FourBitNumber other) => value_.CompareTo(other.value_);

        public override string ToString() => value_.ToString();
    }
}
