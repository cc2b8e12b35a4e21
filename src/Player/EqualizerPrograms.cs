/*
 * Keeps a table of named ten-band equalizer presets that is built on first use. Each band pairs a
 * fixed center frequency and bandwidth with a gain specific to the preset. Programs and GetBand
 * both call Init first, so callers never see an empty table. GetBand falls back to DefaultBands
 * for an empty name or an unknown name.
 */
using System;
using System.Collections.Generic;

namespace dalroren.Player
{
    public class EqualizerBand
    {
        public float Frequency { get; set; }
        public float Gain { get; set; }
        public float Bandwidth { get; set; }
    }

    public class EqualizerPrograms
    {
        /// <summary>
        /// Ten bands from 60 to 15000, each with bandwidth 0.8 and zero gain. This array is also
        /// the flat default preset and the template whose frequencies and bandwidths every other
        /// preset copies, so its length fixes the band count.
        /// </summary>
        public static EqualizerBand[] DefaultBands = new EqualizerBand[10] {
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 60, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 170, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 370, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 600, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 1000, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 3000, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 6000, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 12000, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 14000, Gain = 0},
                        new EqualizerBand{Bandwidth = 0.8f, Frequency = 15000, Gain = 0}};

        /// <summary>
        /// Maps preset names to band arrays. It is empty until Init runs, and Init treats any entry
        /// as proof that the table is already built.
        /// </summary>
        static Dictionary<string, EqualizerBand[]> bands_ = new Dictionary<string, EqualizerBand[]>();
        public static IEnumerable<string> Programs()
        {
            Init();
            return bands_.Keys;
        }
        /// <summary>
        /// Returns the stored array itself, not a copy. DefaultBands is returned for the default
        /// preset, for a null or empty name, and for any name not in the table, because the
        /// KeyNotFoundException is caught.
        /// </summary>
        public static EqualizerBand[] GetBand(string name)
        {
            Init();
            try
            {
                if (string.IsNullOrEmpty(name)) return DefaultBands;

                return bands_[name];
            }
            catch (Exception)
            {
                return DefaultBands;
            }
        }
        public static void Init()
        {
            // Any existing entry means the table was built earlier, so repeat calls return at
            // once.
            if (bands_.Count != 0)
                return;
            bands_["默认"] = DefaultBands;
            // Each row holds ten gains, one for each DefaultBands entry, in the same order.
            var falts = new Dictionary<string, float[]>();
            falts.Add("古典", new float[] { 0f, 0f, 0f, 0f, 0f, 0f, -4f, -4f, -4f, -6f });
            falts.Add("俱乐部", new float[] { 0f, 0f, 5f, 3f, 3f, 3f, 2f, 0f, 0f, 0f });
            falts.Add("舞曲", new float[] { 6f, 4f, 1f, 0f, 0f, -3f, -4f, -4f, 0f, 0f });
            falts.Add("增强低音",new float[] { -5f, 6f, 6f, 3f, 1f, -2f, -5f, -6f, -7f, -7f });
            falts.Add("增强高音",new float[] { -6f, -6f, -6f, -2f, 1f, 7f, 10f, 10f, 10f, 10f });
            falts.Add("耳机",new float[] { 3f, 7f, 3f, -2f, -1f, 1f, 3f, 6f, 8f, 9f });
            falts.Add("大厅",new float[] { 6f, 6f, 3f, 3f, 0f, -3f, -3f, -3f, 0f, 0f });
            falts.Add("现场",new float[] { -3f, 0f, 2f, 3f, 3f, 3f, 2f, 1f, 1f, 1f });
            falts.Add("派对",new float[] { 4f, 4f, 0f, 0f, 0f, 0f, 0f, 0f, 4f, 4f });
            falts.Add("流行",new float[] { -1f, 3f, 4f, 5f, 3f, 0f, -1f, -1f, -1f, -1f });
            falts.Add("瑞格",new float[] { 0f, 0f, 0f, -3f, 0f, 4f, 3f, 0f, 0f, 0f });
            falts.Add("摇滚",new float[] { 5f, 3f, -3f, -5f, -2f, 2f, 5f, 7f, 7f, 7f });
            falts.Add("斯卡",new float[] { -2f, -3f, -2f, 0f, 2f, 3f, 5f, 6f, 7f, 6f });
            falts.Add("温和",new float[] { 3f, 1f, 0f, -1f, 0f, 2f, 5f, 6f, 7f, 7f });
            falts.Add("温和摇滚",new float[] { 2f, 2f, 1f, 0f, -2f, -3f, -2f, 0f, 1f, 5f });
            falts.Add("电子",new float[] { 5f, 3f, 0f, -3f, -3f, 0f, 5f, 6f, 6f, 5f });
            foreach (var item in falts)
            {
                EqualizerBand[] bands = new EqualizerBand[DefaultBands.Length];
                // The loop runs over the gain row, not the band array. Every row here has ten
                // values, matching DefaultBands.Length; a shorter row would leave null bands and a
                // longer one would throw.
                for (int i = 0; i < item.Value.Length; ++i)
                {
                    bands[i] = new EqualizerBand();
                    bands[i].Bandwidth = DefaultBands[i].Bandwidth;
                    bands[i].Frequency = DefaultBands[i].Frequency;
                    bands[i].Gain = item.Value[i];
                }
                // Add throws on a duplicate name, but the falts keys are unique and none equals
                // the default entry's key.
                bands_.Add(item.Key, bands);
            }
        }
    }
}
