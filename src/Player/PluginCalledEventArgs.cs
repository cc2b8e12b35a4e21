/*
 * Event data carrying one message string, set at construction and read-only afterwards.
 */
using NAudio.Wave;
using System;

namespace dalroren.Player
{
    public class PluginCalledEventArgs : EventArgs
    {
        public PluginCalledEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
