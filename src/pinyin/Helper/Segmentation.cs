/*
 * Splits a run of characters into dictionary words by forward maximum matching: at each position the
 * longest word of the dictionary is taken, and a single character where none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace dalroren.pinyin.Helper
{
    internal static class Segmentation
    {
        public static List<string> SegMMLeftToRight(string text, Dictionary<string, string> dictionary)
        {
            if (text == null || dictionary == null)
            {
                return null;
            }

            int max_length = dictionary.Count > 0 ? dictionary.Keys.Max(k => k.Length) : 1;
            List<string> words = new List<string>();
            int start = 0;
            while (start < text.Length)
            {
                int length = System.Math.Min(max_length, text.Length - start);
                while (length > 1 && !dictionary.ContainsKey(text.Substring(start, length)))
                {
                    length--;
                }
                words.Add(text.Substring(start, length));
                start += length;
            }
            return words;
        }
    }
}
