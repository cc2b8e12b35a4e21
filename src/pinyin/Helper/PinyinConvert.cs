/*
 * Thin wrappers over the character library's ChineseChar for looking up a character's readings,
 * which carry a trailing tone digit.
 */
using Microsoft.International.Converters.PinYinConverter;
using System.Collections.ObjectModel;

namespace dalroren.pinyin.Helper
{
    internal static class PinyinConvert
    {
        public static ReadOnlyCollection<string> GetPinYinWithTone(char inputChar)
        {
            // Characters the library does not recognise are answered with an empty collection.
            if (!ChineseChar.IsValidChar(inputChar))
            {
                return new ReadOnlyCollection<string>(new System.Collections.Generic.List<string>());
            }

            ChineseChar py = new ChineseChar(inputChar);
            return py.Pinyins;
        }

        public static short GetPinYinCount(char inputChar)
        {
            ChineseChar py = new ChineseChar(inputChar);
            return py.PinyinCount;
        }

        public static string GetFirstPinYinCount(char inputChar)
        {
            ReadOnlyCollection<string> py_list = GetPinYinWithTone(inputChar);
            // Returns the first listed reading with its tone digit, or an empty string when there
            // is none.
            if (py_list.Count > 0)
            {
                return py_list[0];
            }

            return "";
        }

    }
}
