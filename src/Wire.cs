using System;

namespace BWScratch
{
    /// <summary>
    /// Pose frames, hidden in the low 16 bits of an ordinary float.
    ///
    /// Frame:
    ///   bits15-13  magic  101
    ///   bits12-9   check  hash of the body below
    ///   bits8-5    id
    ///   bits4-0    value
    /// </summary>
    internal static class Wire
    {
        public const int Magic = 5;
        public const int Mask = 65535;

        public static int Pack(int id, int val)
        {
            // Only 4 bits of id and 5 of val are kept, and extra bits are dropped. For example, id
            // 3 and val 7 give body (3 << 5) | 7 = 103.
            int b = ((id & 15) << 5) | (val & 31);
            return (Magic << 13) | (Check(b) << 9) | b;
        }

        private static int Check(int body)
        {
            int h = (body * 40503) + 23505;
            h ^= h >> 7;
            h ^= h >> 3;
            // Only 4 bits survive, so a corrupted body still passes with about 1 chance in 16.
            return h & 15;
        }

        public static bool Unpack(int frame, out int id, out int val)
        {
            frame &= Mask;
            id = 0; val = 0;
            // Together with the 4-bit check, a random 16-bit pattern is accepted only about 1 time
            // in 128.
            if ((frame >> 13) != Magic) return false;
            int body = frame & 511;
            if (((frame >> 9) & 15) != Check(body)) return false;
            id = (body >> 5) & 15;
            val = body & 31;
            return true;
        }

        /// <summary>The 16 carried bits of a finite float; 0 for NaN or infinity.</summary>
        public static int FrameOf(float v)
        {
            // A frame of 0 never unpacks, since its magic bits are 000.
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0;
            return BitConverter.SingleToInt32Bits(v) & Mask;
        }

        public static float Base(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return v;
            return BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(v) & unchecked((int)0xFFFF0000));
        }

        /// <summary>
        /// Writes the frame into the low 16 bits of the value. NaN and infinity pass
        /// unchanged. Denormals and zero are moved to a fixed exponent first. If the
        /// result would grow in magnitude, the upper bits are stepped down by one.
        /// </summary>
        public static float Encode(float v, int frame)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return v;
            int bits = BitConverter.SingleToInt32Bits(v);
            int baseBits = bits & unchecked((int)0xFFFF0000);
            if ((bits & 0x7F800000) == 0)
            {
                // Zero and denormals: keep the sign, use a fixed small exponent.
                baseBits = (bits & int.MinValue) | 107 << 23;
                return BitConverter.Int32BitsToSingle(baseBits | (frame & Mask));
            }
            int fb = baseBits | (frame & Mask);
            // Comparing the sign-cleared bit patterns as ints orders finite floats by magnitude.
            // Taking 65536 off the kept upper part puts the result below the input.
            if ((fb & 0x7FFFFFFF) > (bits & 0x7FFFFFFF) && (baseBits & 0x7FFFFFFF) >= 65536)
                fb = (baseBits - 65536) | (frame & Mask);
            return BitConverter.Int32BitsToSingle(fb);
        }
    }
}
