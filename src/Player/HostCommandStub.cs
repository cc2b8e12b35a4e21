/*
 * The host side handed to a loaded plug-in. The plug-in's editor reports a parameter moved by the
 * user through these calls; each raises PluginCalled with the call written out, which VstPlugin
 * passes on as an edit.
 */
using Jacobi.Vst.Core.Host;
using System;

namespace dalroren.Player
{
    public class HostCommandStub : IVstHostCommandStub
    {
        public event EventHandler<PluginCalledEventArgs> PluginCalled;

        public bool SetParameterAutomated(int index, float value)
        {
            RaisePluginCalled("SetParameterAutomated(" + index + ", " + value + ")");
            return true;
        }

        public bool EndEdit(int index)
        {
            RaisePluginCalled("EndEdit(" + index + ")");
            return true;
        }

        private void RaisePluginCalled(string message)
        {
            PluginCalled?.Invoke(this, new PluginCalledEventArgs(message));
        }
    }
}
