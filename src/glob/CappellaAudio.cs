/*
 * Reads a whole text file as UTF-8 on a background task and returns its contents as one string.
 */
using System;
using System.Windows;
using System.IO;
using System.Text;
using System.Windows.Threading;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System.Windows.Resources;
using dalroren.components;
using System.Threading.Tasks;
using dalroren.Base;
using Newtonsoft.Json;
using System.Security.Policy;

namespace dalroren.glob
{
    class CappellaAudio
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// StartNew with an async lambda yields a task of a task, so the double await unwraps it to
        /// the string. Read errors such as a missing file reach the awaiting caller as exceptions.
        /// </summary>
        public static async Task<string> RequestBeatItems(string lyric, string file_path)
        {
            return await await Task.Factory.StartNew(async () => 
            {
                using (FileStream sm = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(file_path, Encoding.UTF8))
                    {
                        return await sr.ReadToEndAsync();
                    }
                }
            });
        }
    }
}
