/*
 * Vibrato preset: a named pair of amplitude and frequency point curves, where canModify false
 * marks built-ins that cannot be deleted or overwritten.
 */
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// 颤音预设数据
    /// </summary>
    public class PresetData
    {
        public string name { get; set; }

        public List<Point> amplitude { get; set; }

        public List<Point> frequency { get; set; }

        public bool canModify { get; set; } = true;
    }
}
