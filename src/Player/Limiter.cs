/*
 * Limits single samples to a threshold by delaying them through a 256-sample ring buffer. A max
 * pyramid tracks the peak of the same window, so the gain drops before a loud sample leaves the
 * delay. Process must be called once per sample in stream order. Reset clears all state, and
 * SetGate sets the threshold used both for detection and for the final hard clamp.
 */
using System;

namespace dalroren.Player {
    internal class Limiter 
    {
        private const int eBufPow = 8;
        private const int eBufLength = (1 << eBufPow);
        private const int eBufMax = (eBufLength - 1);

        private int mBufPos;

        private float mGate = 0.99990f;
        private float mMax = 1.0f;

        private float mGain = 1.0f;
        private bool mActive = false;
        private float mMinGainLP= 1.0f;

        private float[] mBackBuffer = new float[eBufLength];

        /// <summary>
        /// Binary max pyramid: 256 leaf slots at offset 0, then levels of 128, 64 and so on, down
        /// to 2 slots at offset 508.
        /// </summary>
        private float[] mBuffer = new float[2 * eBufLength];

        private float FloatMax(float v1, float v2)
        {
            return ((v1) > (v2) ? (v1) : (v2));
        }

        public Limiter()
        {

        }

        public void Reset()
        {
            mActive = false;
            mBufPos = 0;
            mGain = 1.0f;
            mMinGainLP = 1.0f;
            mMax = 1.0f;
            Array.Clear(mBackBuffer, 0, mBackBuffer.Length);
            Array.Clear(mBuffer, 0, mBuffer.Length);
        }

        public float Process(float fSample)
        {
            float lLevel = 0.99990f;
            float lOut = 0.0f;
            float lIn = Math.Abs(fSample);

            if (lIn > mGate)
            {
                if (mActive == false)
                {
                    // reset mBuffers
                    Array.Clear(mBuffer, 0, mBuffer.Length);
                }
                mActive = true;
            }

            if (mActive)
            {
                int n = mBufPos;

                // Each level stores the value at slot n, takes the max with its sibling n^1, and
                // halves n, so after eight levels lIn is the peak of the whole window. For
                // example, mBufPos 5 pairs with slot 4, then slot 3, then slot 0 on the following
                // levels.
                for (int i = eBufPow; i > 0; --i)
                {
                    int offset = (2 * eBufLength) - (2 << i);
                    mBuffer[offset + n] = lIn;

                    // max both values
                    lIn = FloatMax(lIn, mBuffer[offset + (n ^ 1)]);

                    // pyramidal divide
                    n >>= 1;
                }

                lLevel = lIn;

                if (lLevel <= mGate)
                {
                    mActive = false;
                }
            }

            mBackBuffer[mBufPos] = fSample;
            mBufPos = (mBufPos + 1) & eBufMax;

            // Reading the slot after the one just written returns the input from 255 samples ago,
            // which is still inside the peak window.
            lOut = mBackBuffer[mBufPos];

            float thisGain = mMax;

            if (mActive)
            {
                thisGain = mGate / lLevel;
            }

            // The smoothed target falls within a few samples: a target of 0.5 starting from 1.0
            // gives 0.95 after one step. mGain climbs only about 0.0001 per sample and is capped
            // by that target.
            mMinGainLP = (float)(0.8999901 * mMinGainLP + 0.0999901 * thisGain);
            mGain = (float)(0.0001001 + 0.9999901 * mGain);
            if (mMinGainLP < mGain)
            {
                mGain = mMinGainLP;
            }

            // Hard clamp, so a peak that the smoothed gain has not yet caught still leaves at or
            // below mGate.
            if (Math.Abs(lOut * mGain) > mGate)
            {
                mGain = mGate / Math.Abs(lOut);
            }

            return lOut * mGain;
        }

        public void SetGate(double fBoundary)
        {
            mGate = (float)fBoundary;
        }
    }
}
