// Stand-in for VST.NET's Jacobi.Vst.Host.Interop: native VST plug-ins cannot be run here, so a
// context loads a plain plug-in that passes audio through unchanged and keeps its programs and
// parameters in memory: 4 programs of 8 parameters each, all starting at 0, and a 400 by 300
// editor area that draws nothing.
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Host;
using System;
using System.Drawing;
using System.IO;

namespace Jacobi.Vst.Host.Interop
{
    public class VstPluginContext : IDisposable
    {
        private VstPluginContext(StandInPlugin plugin)
        {
            PluginCommandStub = plugin;
            PluginInfo = new VstPluginInfo
            {
                Flags = VstPluginFlags.CanProcessReplacing,
                ProgramCount = StandInPlugin.ProgramCount,
                ParameterCount = StandInPlugin.ParameterCount
            };
        }

        public VstPluginInfo PluginInfo { get; }

        public IVstPluginCommandStub PluginCommandStub { get; }

        // The plug-in file must exist, as a real load would need it.
        public static VstPluginContext Create(string pluginPath, IVstHostCommandStub hostCmdStub)
        {
            if (!File.Exists(pluginPath))
            {
                throw new FileNotFoundException("VST plug-in not found.", pluginPath);
            }
            // hostCmdStub is ignored here, while VST.NET hands it to the plug-in for its calls
            // back to the host.
            return new VstPluginContext(new StandInPlugin(Path.GetFileNameWithoutExtension(pluginPath)));
        }

        /// <summary>
        /// Empty here, unlike VST.NET, whose context closes the plug-in and releases its library on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal sealed class StandInPlugin : IVstPluginCommandStub, IVstPluginCommands20
    {
        public const int ProgramCount = 4;
        public const int ParameterCount = 8;
        private const int editor_width_ = 400;
        private const int editor_height_ = 300;
        private readonly string name_;
        private readonly string[] program_names_ = new string[ProgramCount];
        private readonly float[][] parameters_ = new float[ProgramCount][];
        private int program_;

        public StandInPlugin(string name)
        {
            name_ = name;
            for (int i = 0; i < ProgramCount; i++)
            {
                program_names_[i] = "Program " + (i + 1);
                parameters_[i] = new float[ParameterCount];
            }
        }

        public IVstPluginCommands20 Commands => this;

        // Pass-through needs no processing state, so switching and sizing change nothing.
        public void MainsChanged(bool onoff)
        {
        }

        public void SetBlockSize(int blockSize)
        {
        }

        public void SetSampleRate(float sampleRate)
        {
        }

        public void StartProcess()
        {
        }

        public void StopProcess()
        {
        }

        public void SetProgram(int programNumber)
        {
            if (programNumber >= 0 && programNumber < ProgramCount)
            {
                program_ = programNumber;
            }
        }

        public int GetProgram()
        {
            return program_;
        }

        public string GetProgramName()
        {
            return program_names_[program_];
        }

        public void SetProgramName(string name)
        {
            program_names_[program_] = name;
        }

        public string GetProgramNameIndexed(int index)
        {
            return program_names_[index];
        }

        public string GetParameterName(int index)
        {
            return "Parameter " + (index + 1);
        }

        public float GetParameter(int index)
        {
            return parameters_[program_][index];
        }

        public void SetParameter(int index, float value)
        {
            parameters_[program_][index] = value;
        }

        // Each output channel gets its input channel unchanged; outputs without an input stay
        // silent.
        public void ProcessReplacing(VstAudioBuffer[] inputs, VstAudioBuffer[] outputs)
        {
            for (int channel = 0; channel < outputs.Length && channel < inputs.Length; channel++)
            {
                int count = Math.Min(inputs[channel].SampleCount, outputs[channel].SampleCount);
                for (int i = 0; i < count; i++)
                {
                    outputs[channel][i] = inputs[channel][i];
                }
            }
        }

        public string GetEffectName()
        {
            return name_;
        }

        public bool EditorGetRect(out Rectangle rect)
        {
            rect = new Rectangle(0, 0, editor_width_, editor_height_);
            return true;
        }

        public bool EditorOpen(IntPtr hWnd)
        {
            return true;
        }

        public void EditorClose()
        {
        }

        public void EditorIdle()
        {
        }
    }
}
