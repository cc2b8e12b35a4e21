// Stand-in for VST.NET's Jacobi.Vst.Core: plug-in flags and info, and managed audio buffers.
using System;
using System.Collections.Generic;

namespace Jacobi.Vst.Core
{
    /// <summary>
    /// Only this one flag is declared here; VST.NET's enum declares the other plug-in flags too.
    /// </summary>
    [Flags]
    public enum VstPluginFlags
    {
        None = 0,
        CanProcessReplacing = 1 << 4
    }

    public class VstPluginInfo
    {
        public VstPluginFlags Flags { get; internal set; }

        public int ProgramCount { get; internal set; }

        public int ParameterCount { get; internal set; }
    }

    public class VstAudioBuffer
    {
        private readonly float[] samples_;

        internal VstAudioBuffer(int sampleCount)
        {
            samples_ = new float[sampleCount];
        }

        public int SampleCount => samples_.Length;

        public float this[int index]
        {
            get => samples_[index];
            set => samples_[index] = value;
        }
    }

    public class VstAudioBufferManager : IDisposable
    {
        private readonly List<VstAudioBuffer> buffers_ = new List<VstAudioBuffer>();

        public VstAudioBufferManager(int bufferCount, int bufferSize)
        {
            for (int i = 0; i < bufferCount; i++)
            {
                buffers_.Add(new VstAudioBuffer(bufferSize));
            }
        }

        public IEnumerable<VstAudioBuffer> Buffers => buffers_;

        // The buffers are managed arrays, so there is nothing to free.
        public void Dispose()
        {
        }
    }
}
