/*
 * Checks DictionaryPinyin.GetPinyin and SupportPinYin. The static constructor uses reflection to
 * swap the private static _pinyin_dict for a dictionary loaded from the copy in the output folder.
 * Readings wraps each character in a BeatItem and joins their RecommandPinyin values with spaces.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dalroren.pinyin;
using dalroren.pinyin.Entity;
using Xunit;

namespace dalroren.Tests
{
    public class PinyinTests
    {
        // The program loads Resources/Dictionary.xml beside its own executable; under the test
        // runner that executable is Mono, so the shipped copy in the output folder is handed in.
        static PinyinTests()
        {
            string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "Dictionary.xml");
            // This runs before any test in the class calls GetPinyin. If the field name doesn't
            // match, GetField returns null and SetValue throws.
            typeof(DictionaryPinyin).GetField("_pinyin_dict", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new PinyinDictionary(path));
        }

        private static string Readings(string lyrics)
        {
            var items = lyrics.Select(c => new BeatItem { Lyric = c.ToString() }).ToList();
            return string.Join(" ", DictionaryPinyin.GetPinyin(items).Select(i => i.RecommandPinyin));
        }

        [Fact]
        public void PhrasesTakeTheDictionaryReadingAndSingleCharactersTheCharacterLibrarys()
        {
            Assert.Equal("wo men zhang da le", Readings("我们长大了"));
            Assert.Equal("yin hang", Readings("银行"));
        }

        [Fact]
        public void UmlautReadingsAreWrittenWithVAsTheSupportedSyllablesAre()
        {
            Assert.Equal("lve", Readings("略"));
        }

        [Fact]
        public void DashesAndLettersGetNoReading()
        {
            // Each of the four characters gives one item, so '-' and 'a' leave empty readings
            // between the spaces.
            Assert.Equal(" ni  hao", Readings("-你a好"));
        }

        [Fact]
        public void OnlyMandarinSyllablesAreSupported()
        {
            Assert.True(SupportPinYin.IsPinyinSupported("Zhuang"));
            Assert.True(SupportPinYin.IsPinyinSupported("lv"));
            Assert.False(SupportPinYin.IsPinyinSupported("zhiang"));
            // An empty string is refused.
            Assert.False(SupportPinYin.IsPinyinSupported(""));
        }
    }
}
