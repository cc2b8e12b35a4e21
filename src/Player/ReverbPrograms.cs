/*
 * Keeps one process-wide table of reverb presets and hands out their settings by name, with each
 * preset stored as JSON text under a preset name. Init fills the table once, on first use.
 * Programs and GetProgramParameters both call Init before reading, and the lookups fall back to
 * the default preset when a name is empty or is not a key. GetProgramName applies the same
 * fallback rule but reads the table without filling it, so it depends on Init having been called
 * earlier.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace dalroren.Player
{
    public class ReverbPrograms
    {
        /// <summary>
        /// Maps a preset name to its JSON parameter text. The table is static, so every caller
        /// shares it. It stays empty until Init runs, and nothing here removes entries, which is
        /// why Init can treat a non-zero Count as its already-done flag.
        /// </summary>
        private static Dictionary<string, string> programs_ = new Dictionary<string, string>();
        /// <summary>
        /// Init stores DefaultProgram under this key, and the lookups use it as their fallback.
        /// Init reads the field at the moment it stores the entry, so assigning a new value after
        /// Init leaves the table keyed by the old text.
        /// </summary>
        public static string DefaultProgramName = "默认混响";
        /// <summary>
        /// The default preset's text is kept outside the table so the fallback paths can return it
        /// without a lookup. It is null until Init assigns it.
        /// </summary>
        private static string DefaultProgram;
        /// <summary>
        /// The key for DisableProgram in the table. Init stores it after all the other presets.
        /// </summary>
        public static string DisableProgramName = "无";
        /// <summary>
        /// This text is the same as DefaultProgram except that ReverbEnable is false, so it turns
        /// reverb off while every numbered setting matches the default preset.
        /// </summary>
        private static string DisableProgram;

        /// <summary>
        /// Lists the names a caller can pass to the lookups. It returns the dictionary's live key
        /// collection, not a copy, so enumerating it while the table changes would throw; after
        /// Init, nothing shown adds entries.
        /// </summary>
        public static IEnumerable<string> Programs()
        {
            // Fills the table on the first call, so the list always holds eight names: the
            // default, six named presets and the disable entry.
            Init();
            return programs_.Keys;
        }

        /// <summary>
        /// Maps a requested name to one that is a key, or to DefaultProgramName otherwise. For
        /// example, "房间" comes back unchanged, while null, "" or an unknown name comes back as
        /// DefaultProgramName. This method does not call Init, so before Init has run every input
        /// maps to DefaultProgramName.
        /// </summary>
        public static string GetProgramName(string program_name)
        {
            // The null or empty check comes first because ContainsKey throws on a null key.
            if (string.IsNullOrEmpty(program_name))
            {
                return DefaultProgramName;
            }
            if (programs_.ContainsKey(program_name))
            {
                return program_name;
            }
            return DefaultProgramName;
        }

        /// <summary>
        /// Returns the stored JSON text for a preset name, using the same fallback rule as
        /// GetProgramName: a null, empty or unknown name gives DefaultProgram. The string is
        /// returned as stored; nothing here parses or checks it.
        /// </summary>
        public static string GetProgramParameters(string program_name)
        {
            // Init must run before any read so that DefaultProgram is assigned; without it, the
            // fallback paths would return null.
            Init();
            // Any exception raised during the lookup is caught and answered with DefaultProgram,
            // so a lookup failure reaches the caller only as the default preset text.
            try
            {
                if (string.IsNullOrEmpty(program_name))
                {
                    return DefaultProgram;
                }
                if (programs_.ContainsKey(program_name))
                {
                    return programs_[program_name];
                }
                // This path handles any non-empty name that is not a key. Matching is exact and
                // case-sensitive, because the dictionary uses the default string comparer.
                return DefaultProgram;
            }
            catch (Exception)
            {
                return DefaultProgram;
            }
        }

        /// <summary>
        /// Builds the preset table on the first call and returns at once on later calls.
        /// DefaultProgram and DisableProgram are assigned before any entry is stored, because the
        /// entries for those two names are taken from the fields. Every preset text has the same
        /// shape: a ReverbEnable flag plus 37 entries keyed "0" to "36", each an object with a Name
        /// and a Value. Entries 28 to 36 always have an empty Name and a Value of 0.0, and every
        /// Value shown lies between 0.0 and 1.0.
        /// </summary>
        public static void Init()
        {
            // DefaultProgramName is the first key stored, so a non-zero Count means this method
            // has already filled the table.
            if (programs_.Count != 0)
            {
                return;
            }
            // Entries 0 to 27 hold the named settings, and every preset below uses the same Name
            // at each index.
            DefaultProgram = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8767123},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.650684953},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.85},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.5848035},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.4041096},\"6\":{\"Name\":\"LateWet\",\"Value\":0.534246564},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.13416408},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.7402018},\"10\":{\"Name\":\"RT60\",\"Value\":0.6517801},\"11\":{\"Name\":\"XOLow\",\"Value\":0.158113882},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.5458938},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.25},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.0374999978},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.9},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.9},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":1.0},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.8062258},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.489898},\"25\":{\"Name\":\"Wander\",\"Value\":0.733333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            // Matches DefaultProgram text for text, except that ReverbEnable is false.
            DisableProgram = "{\"ReverbEnable\":false,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8767123},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.650684953},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.85},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.5848035},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.4041096},\"6\":{\"Name\":\"LateWet\",\"Value\":0.534246564},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.13416408},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.7402018},\"10\":{\"Name\":\"RT60\",\"Value\":0.6517801},\"11\":{\"Name\":\"XOLow\",\"Value\":0.158113882},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.5458938},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.25},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.0374999978},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.9},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.9},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":1.0},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.8062258},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.489898},\"25\":{\"Name\":\"Wander\",\"Value\":0.733333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            // Stored under DefaultProgramName as it reads at this moment. The table holds the same
            // string reference as the DefaultProgram field.
            programs_[DefaultProgramName] = DefaultProgram;
            // The named presets from here on differ from the default only in their Value fields.
            // ReverbEnable is true in all of them, and the Name at each index is unchanged.
            programs_["房间"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8767123},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.9},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.430886924},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.3},\"6\":{\"Name\":\"LateWet\",\"Value\":0.712328851},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.07745967},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.416444331},\"10\":{\"Name\":\"RT60\",\"Value\":0.4869561},\"11\":{\"Name\":\"XOLow\",\"Value\":0.158113882},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.5458938},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.175},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.15},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.75},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.75},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.9486833},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.83666},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.4472136},\"22\":{\"Name\":\"LFO2\",\"Value\":0.5477226},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.1},\"24\":{\"Name\":\"Spin\",\"Value\":0.173205078},\"25\":{\"Name\":\"Wander\",\"Value\":0.900000036},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.2},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            programs_["录音室"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8630137},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.95},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.4641589},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.2},\"6\":{\"Name\":\"LateWet\",\"Value\":0.664383531},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.07071068},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.405480146},\"10\":{\"Name\":\"RT60\",\"Value\":0.5279977},\"11\":{\"Name\":\"XOLow\",\"Value\":0.101379372},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.5458938},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.2625},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.125},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.45},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.45},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.5},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.4472136},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.4472136},\"22\":{\"Name\":\"LFO2\",\"Value\":0.5477226},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.1},\"24\":{\"Name\":\"Spin\",\"Value\":0.5},\"25\":{\"Name\":\"Wander\",\"Value\":0.233333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            programs_["小厅"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.869863033},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.7},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.4932424},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.2},\"6\":{\"Name\":\"LateWet\",\"Value\":0.6712329},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.0},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.4508899},\"10\":{\"Name\":\"RT60\",\"Value\":0.577254},\"11\":{\"Name\":\"XOLow\",\"Value\":0.159861058},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.522494},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.2625},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.0374999978},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.9},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.9},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.4031129},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.612372458},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.5744563},\"25\":{\"Name\":\"Wander\",\"Value\":0.5},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            programs_["中厅"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.869863033},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.7},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.4932424},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.2},\"6\":{\"Name\":\"LateWet\",\"Value\":0.6369863},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.0},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.51087296},\"10\":{\"Name\":\"RT60\",\"Value\":0.5949152},\"11\":{\"Name\":\"XOLow\",\"Value\":0.176383421},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.522494},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.325},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.0425},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.849999964},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.849999964},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.5244044},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.612372458},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.529150248},\"25\":{\"Name\":\"Wander\",\"Value\":0.733333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            programs_["大厅"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8630137},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.7},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.5428835},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.2},\"6\":{\"Name\":\"LateWet\",\"Value\":0.630136967},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.0},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.5533617},\"10\":{\"Name\":\"RT60\",\"Value\":0.6493969},\"11\":{\"Name\":\"XOLow\",\"Value\":0.176383421},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.497995973},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.325},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.0250000022},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.9},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.9},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.5},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.591608},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.538516462},\"25\":{\"Name\":\"Wander\",\"Value\":0.733333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            programs_["礼堂"] = "{\"ReverbEnable\":true,\"0\":{\"Name\":\"SRCFact\",\"Value\":0.25},\"1\":{\"Name\":\"Dry\",\"Value\":0.8630137},\"2\":{\"Name\":\"ERefWet\",\"Value\":0.75},\"3\":{\"Name\":\"ERefWid\",\"Value\":0.9},\"4\":{\"Name\":\"ERefFac\",\"Value\":0.6214465},\"5\":{\"Name\":\"ERefSend\",\"Value\":0.2},\"6\":{\"Name\":\"LateWet\",\"Value\":0.650684953},\"7\":{\"Name\":\"Width\",\"Value\":1.0},\"8\":{\"Name\":\"PreDelay\",\"Value\":0.144913763},\"9\":{\"Name\":\"RoomSize\",\"Value\":0.708439052},\"10\":{\"Name\":\"RT60\",\"Value\":0.6935922},\"11\":{\"Name\":\"XOLow\",\"Value\":0.212132037},\"12\":{\"Name\":\"XOHigh\",\"Value\":0.350713551},\"13\":{\"Name\":\"RT60LoG\",\"Value\":0.5125},\"14\":{\"Name\":\"RT60HiG\",\"Value\":0.05},\"15\":{\"Name\":\"Diffuse\",\"Value\":0.95},\"16\":{\"Name\":\"FDNApFb\",\"Value\":0.95},\"17\":{\"Name\":\"EarlyLPF\",\"Value\":0.921954453},\"18\":{\"Name\":\"EarlyHPF\",\"Value\":0.0141421352},\"19\":{\"Name\":\"LateLPF\",\"Value\":0.5244044},\"20\":{\"Name\":\"LateHPF\",\"Value\":0.0141421352},\"21\":{\"Name\":\"LFO1\",\"Value\":0.299999982},\"22\":{\"Name\":\"LFO2\",\"Value\":0.3605551},\"23\":{\"Name\":\"LFOFact\",\"Value\":0.3},\"24\":{\"Name\":\"Spin\",\"Value\":0.424264073},\"25\":{\"Name\":\"Wander\",\"Value\":0.733333349},\"26\":{\"Name\":\"SpinFact\",\"Value\":0.3},\"27\":{\"Name\":\"RevType\",\"Value\":0.0},\"28\":{\"Name\":\"\",\"Value\":0.0},\"29\":{\"Name\":\"\",\"Value\":0.0},\"30\":{\"Name\":\"\",\"Value\":0.0},\"31\":{\"Name\":\"\",\"Value\":0.0},\"32\":{\"Name\":\"\",\"Value\":0.0},\"33\":{\"Name\":\"\",\"Value\":0.0},\"34\":{\"Name\":\"\",\"Value\":0.0},\"35\":{\"Name\":\"\",\"Value\":0.0},\"36\":{\"Name\":\"\",\"Value\":0.0}}";
            // Added last, under DisableProgramName, and it shares its string with the
            // DisableProgram field.
            programs_[DisableProgramName] = DisableProgram;
        }
    }
}
