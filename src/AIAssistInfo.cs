/*
 * Holds a singer track's assist data: a start position, a key signature string and two string
 * lists. It can copy itself so that undo snapshots stay apart from the live object.
 */
using System.Collections.Generic;
using System.Linq;

namespace dalroren
{
    public class AIAssistInfo
    {
        //调式
        public List<string> Tonics
        { get; private set; }
        //当前区段
        public List<string> Sections
        { get; private set; }
        //开始时间
        public long Start
        { get; private set; }
        //调号
        public string BaseKey
        { get; private set; }
        public AIAssistInfo(long start, string baseKey, List<string> tonics, List<string> sections)
        {
            Start = start;
            Tonics = tonics;
            Sections = sections;
            BaseKey = baseKey;
        }

        public AIAssistInfo Clone()
        {
            // ToList gives the copy its own lists, so adding or removing entries in one does not
            // affect the other; a null list stays null.
            return new AIAssistInfo(Start, BaseKey, Tonics?.ToList(), Sections?.ToList());
        }
    }
}
