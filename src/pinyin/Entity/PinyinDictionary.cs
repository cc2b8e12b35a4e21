/*
 * The phrase dictionary of Resources/Dictionary.xml: each word with the readings of its characters,
 * separated by spaces and carrying tone digits ("zhang3 da4").
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace dalroren.pinyin.Entity
{
    internal class PinyinDictionary
    {
        public Dictionary<string, string> Dictionary { get; } = new Dictionary<string, string>();

        public PinyinDictionary(string path)
        {
            foreach (XElement word in XDocument.Load(path).Root.Elements("Word"))
            {
                Dictionary[(string)word.Attribute("Text")] = (string)word.Attribute("Pinyin");
            }
        }
    }
}
