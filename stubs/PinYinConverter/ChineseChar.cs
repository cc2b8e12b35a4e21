// Stand-in for ChnCharInfo's ChineseChar: the Mandarin readings of a character, read once from the
// kMandarin, kXHC1983 and kHanyuPinyin fields of Debian's Unihan data (package unicode-data).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.International.Converters.PinYinConverter
{
    public class ChineseChar
    {
        private const string ReadingsPath = "/usr/share/unicode/Unihan_Readings.txt";

        private static readonly Lazy<Dictionary<char, ReadOnlyCollection<string>>> readings_ =
            new Lazy<Dictionary<char, ReadOnlyCollection<string>>>(LoadReadings);

        // Fields in the order their readings are listed: the usual reading, then the modern
        // dictionary's (it covers simplified forms), then the historical dictionary's.
        private static readonly string[] reading_fields_ = { "kMandarin", "kXHC1983", "kHanyuPinyin" };

        // A character without readings gets an empty list, so PinyinCount is 0.
        public ChineseChar(char ch)
        {
            ReadOnlyCollection<string> pinyins;
            if (!readings_.Value.TryGetValue(ch, out pinyins))
            {
                pinyins = new ReadOnlyCollection<string>(new string[0]);
            }
            Pinyins = pinyins;
            PinyinCount = (short)pinyins.Count;
        }

        // Each reading is the upper-case syllable plus its tone digit, 5 for the neutral tone, as
        // "ZHONG1" or "LE5"; the kMandarin reading comes first.
        public ReadOnlyCollection<string> Pinyins { get; }

        public short PinyinCount { get; }

        public static bool IsValidChar(char ch)
        {
            return readings_.Value.ContainsKey(ch);
        }

        private static Dictionary<char, ReadOnlyCollection<string>> LoadReadings()
        {
            Dictionary<char, List<string>[]> lists = new Dictionary<char, List<string>[]>();
            using (TextReader reader = OpenReadings())
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    int rank = fields.Length < 3 ? -1 : Array.IndexOf(reading_fields_, fields[1]);
                    if (rank < 0 || !fields[0].StartsWith("U+"))
                    {
                        continue;
                    }
                    int code = Convert.ToInt32(fields[0].Substring(2), 16);
                    if (code > 0xFFFF)
                    {
                        continue;
                    }
                    List<string>[] list;
                    if (!lists.TryGetValue((char)code, out list))
                    {
                        list = new List<string>[reading_fields_.Length];
                        lists.Add((char)code, list);
                    }
                    // kMandarin holds "zhōng"; the others hold "10028.100:zhōng,zhòng". Each may
                    // hold several space-separated values.
                    list[rank] = fields[2].Split(' ')
                        .SelectMany(v => v.Substring(v.IndexOf(':') + 1).Split(','))
                        .Where(s => s.Length > 0)
                        .Select(ToTonedSyllable)
                        .ToList();
                }
            }
            return lists.ToDictionary(p => p.Key,
                p => p.Value.Where(l => l != null).SelectMany(l => l).Distinct().ToList().AsReadOnly());
        }

        // Tone marks become the trailing digit; ü is written V as the program's syllables write it, so
        // "lǜ" is "LV4", and ê loses its mark.
        private static string ToTonedSyllable(string syllable)
        {
            StringBuilder result = new StringBuilder();
            char tone = '5';
            foreach (char c in syllable.Normalize(NormalizationForm.FormD))
            {
                switch (c)
                {
                    case '\u0304':
                        tone = '1';
                        break;
                    case '\u0301':
                        tone = '2';
                        break;
                    case '\u030C':
                        tone = '3';
                        break;
                    case '\u0300':
                        tone = '4';
                        break;
                    case '\u0302':
                        break;
                    case '\u0308':
                        result[result.Length - 1] = 'V';
                        break;
                    default:
                        result.Append(char.ToUpperInvariant(c));
                        break;
                }
            }
            return result.Append(tone).ToString();
        }

        // Debian ships the file compressed; bzcat (package bzip2) unpacks it.
        private static TextReader OpenReadings()
        {
            if (File.Exists(ReadingsPath))
            {
                return new StreamReader(ReadingsPath, Encoding.UTF8);
            }
            string packed = ReadingsPath + ".bz2";
            if (!File.Exists(packed))
            {
                throw new FileNotFoundException("Unihan readings not found; install unicode-data.", packed);
            }
            ProcessStartInfo info = new ProcessStartInfo("bzcat", "\"" + packed + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process bzcat = Process.Start(info))
            {
                string text = bzcat.StandardOutput.ReadToEnd();
                bzcat.WaitForExit();
                if (bzcat.ExitCode != 0)
                {
                    throw new InvalidDataException("bzcat failed on " + packed);
                }
                return new StringReader(text);
            }
        }
    }
}
