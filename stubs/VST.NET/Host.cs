// Stand-in for VST.NET's Jacobi.Vst.Core.Host: the command interfaces between host and plug-in.
using System;
using System.Drawing;

namespace Jacobi.Vst.Core.Host
{
    // Implemented by the host program; this stand-in's plug-ins make no calls back to the host.
    public interface IVstHostCommandStub
    {
    }

    public interface IVstPluginCommands10
    {
        void MainsChanged(bool onoff);

        void SetBlockSize(int blockSize);

        void SetSampleRate(float sampleRate);

        void SetProgram(int programNumber);

        int GetProgram();

        string GetProgramName();

        void SetProgramName(string name);

        string GetParameterName(int index);

        float GetParameter(int index);

        void SetParameter(int index, float value);

        void ProcessReplacing(VstAudioBuffer[] inputs, VstAudioBuffer[] outputs);

        bool EditorGetRect(out Rectangle rect);

        bool EditorOpen(IntPtr hWnd);

        void EditorClose();

        void EditorIdle();
    }

    public interface IVstPluginCommands20 : IVstPluginCommands10
    {
        string GetProgramNameIndexed(int index);

        string GetEffectName();

        void StartProcess();

        void StopProcess();
    }

    public interface IVstPluginCommandStub
    {
        IVstPluginCommands20 Commands { get; }
    }
}
