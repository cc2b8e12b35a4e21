/*
 * Wraps a loaded plug-in as an NAudio sample provider. Read pulls interleaved samples from the
 * input set by SetInput and, when the effect is enabled, runs them through the plug-in in place.
 * Creation goes through CreateVstPlugin, which keeps the host command stub so that host callbacks
 * can become OnEditedParameters events while the editor window is open. Program and parameter
 * changes are each wrapped in MainsChanged(true) and MainsChanged(false), and every change made
 * here or reported by the editor raises OnEditedParameters. Parameters can be saved as JSON or as
 * a plain float array and applied back, and Dispose closes the editor before releasing the plug-in
 * context.
 */
using Jacobi.Vst.Core;
using Jacobi.Vst.Host.Interop;
using Melanchall.DryWetMidi.Common;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Effects;

namespace dalroren.Player
{
    public class VstPlugin : ISampleProvider, IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns null instead of throwing: if the context cannot be created, or any exception
        /// occurs, the error is logged. The same HostCommandStub given to the context is kept for
        /// its PluginCalled event.
        /// </summary>
        public static VstPlugin CreateVstPlugin(string path)
        {
            try
            {
                HostCommandStub cmdStub = new HostCommandStub();
                VstPluginContext vst = VstPluginContext.Create(path, cmdStub);
                if (vst == null)
                {
                    Logger.Error("加载插件失败! 路径:" + path);
                    return null;
                }
                return new VstPlugin(vst, cmdStub);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Taken from the input, so it is valid only after SetInput. Processed output keeps this
        /// same format.
        /// </summary>
        public WaveFormat WaveFormat => input_.WaveFormat;

        /// <summary>
        /// Returns 0 once Dispose has released the plug-in context.
        /// </summary>
        public int ProgramCount => vst_ != null ? vst_.PluginInfo.ProgramCount : 0;

        #region 插件参数

        /// <summary>
        /// DSP是否启动
        /// </summary>
        public bool Enable 
        { 
            get => enable_;
            set
            {
                // The event fires only on a real change, with the message Enable; setting the same
                // value again raises nothing.
                if (enable_ != value)
                {
                    enable_ = value;
                    OnEditedParameters?.Invoke(this, new PluginCalledEventArgs("Enable"));
                }
            }
        }

        /// <summary>
        /// Raised with a PluginCalledEventArgs naming the change: Enable, SetProgram, or a
        /// forwarded host callback message.
        /// </summary>
        public event EventHandler OnEditedParameters;


        #endregion

        #region 编辑器
        private VstEditor editor_;
        /// <summary>
        /// Creates the editor once and reuses it on later calls until it is closed. The host
        /// callback subscription lasts only as long as that editor. Each call switches the plug-in
        /// on with MainsChanged(true), and it stays on until OnEditorClosed.
        /// </summary>
        public void ShowEditor(Window owner)
        {
            if (editor_ == null)
            {
                editor_ = new VstEditor(this, vst_.PluginCommandStub);
                editor_.Closed += OnEditorClosed;
                if (host_cmd_ != null)
                {
                    host_cmd_.PluginCalled += OnPluginCalled;
                }
            }

            vst_.PluginCommandStub.Commands.MainsChanged(true);
            editor_.Owner = owner;
            editor_.Show();
        }

        /// <summary>
        /// Undoes what ShowEditor set up and clears editor_, so the next ShowEditor builds a new
        /// window.
        /// </summary>
        private void OnEditorClosed(object sender, EventArgs e)
        {
            if (host_cmd_ != null)
            {
                host_cmd_.PluginCalled -= OnPluginCalled;
            }
            vst_.PluginCommandStub.Commands.MainsChanged(false);

            editor_.Closed -= OnEditorClosed;
            editor_ = null;
        }
        #endregion

        private void OnPluginCalled(object sender, PluginCalledEventArgs e)
        {
            // Only callbacks whose message starts with EndEdit or SetParameterAutomated count as
            // edits. For example, a knob turned in the plug-in's editor arrives as
            // SetParameterAutomated and is passed on unchanged.
            if (e.Message.StartsWith("EndEdit") || e.Message.StartsWith("SetParameterAutomated"))
            {
                OnEditedParameters?.Invoke(this, e);
            }
        }

        private VstPlugin(VstPluginContext vst, HostCommandStub hostCmdStub)
        {
            vst_ = vst;
            host_cmd_ = hostCmdStub;
        }

        /// <summary>
        /// Must be called before Read. It tells the plug-in a block size of 1024 and the input's
        /// sample rate, for example 44100, between switching it on and off.
        /// </summary>
        public void SetInput(ISampleProvider input) 
        {
            input_ = input;
            vst_.PluginCommandStub.Commands.MainsChanged(true);
            vst_.PluginCommandStub.Commands.SetBlockSize(1024);
            vst_.PluginCommandStub.Commands.SetSampleRate(input.WaveFormat.SampleRate);
            vst_.PluginCommandStub.Commands.MainsChanged(false);
        }
    
        #region Program

        /// <summary>
        /// Returns false when there is no plug-in. Otherwise it sets the program and raises
        /// OnEditedParameters with SetProgram, whether or not the number changed.
        /// </summary>
        public bool SetProgram(int programNumber)
        {
            if (vst_ == null)
            {
                return false;
            }
            vst_.PluginCommandStub.Commands.MainsChanged(true);
            vst_.PluginCommandStub.Commands.SetProgram(programNumber);
            vst_.PluginCommandStub.Commands.MainsChanged(false);
            OnEditedParameters?.Invoke(this, new PluginCalledEventArgs("SetProgram"));
            return true;
        }

        /// <summary>
        /// Returns -1 when there is no plug-in; VstEditor uses the result as the combo box's
        /// SelectedIndex.
        /// </summary>
        public int GetProgram()
        {
            if (vst_ == null)
            {
                return -1;
            }
            return vst_.PluginCommandStub.Commands.GetProgram();
        }

        public string GetProgramName()
        {
            if (vst_ == null)
            {
                return null;
            }
            return vst_.PluginCommandStub.Commands.GetProgramName();
        }

        public string GetProgramNameIndexed(int index)
        {
            if (vst_ == null)
            {
                return null;
            }
            return vst_.PluginCommandStub.Commands.GetProgramNameIndexed(index);
        }

        public bool SetProgramName(string name)
        {
            if (vst_ == null)
            {
                return false;
            }
            vst_.PluginCommandStub.Commands.MainsChanged(true);
            vst_.PluginCommandStub.Commands.SetProgramName(name);
            vst_.PluginCommandStub.Commands.MainsChanged(false);
            return true;
        }

        /// <summary>
        /// Writes ReverbEnable, then one object per parameter index holding Name and Value, for
        /// example "0":{"Name":…,"Value":0.5}. Returns an empty string when there is no plug-in or
        /// it has no parameters, and VstEditor reports that as a failed export.
        /// </summary>
        public string SerializeParameters()
        {
            if (vst_ == null || vst_.PluginInfo.ParameterCount <= 0)
            {
                return string.Empty;
            }

            var sw = new System.IO.StringWriter();
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("ReverbEnable");
                writer.WriteValue(Enable);
                
                for (int i = 0; i < vst_.PluginInfo.ParameterCount; i++)
                {
                    writer.WritePropertyName(i.ToString());
                    writer.WriteStartObject();
                    string name = vst_.PluginCommandStub.Commands.GetParameterName(i);
                    writer.WritePropertyName("Name");
                    writer.WriteValue(name);
                    writer.WritePropertyName("Value");
                    writer.WriteValue(vst_.PluginCommandStub.Commands.GetParameter(i));
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            // Closing the StringWriter keeps its buffer, so the text can still be taken from it
            // afterwards.
            sw.Close();
            return sw.GetStringBuilder().ToString();
        }

        /// <summary>
        /// Reads the shape that SerializeParameters writes. Empty input turns the effect off and
        /// returns false. Unparsable JSON is logged and also returns false.
        /// </summary>
        public bool DeserializeParameters(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                this.Enable = false;
                return false;
            }

            JToken root;
            try
            {
                root = JToken.Parse(str);
            }
            catch (JsonException ex)
            {
                Logger.Error(ex);
                root = null;
            }

            if (root == null || vst_ == null || vst_.PluginInfo.ParameterCount <= 0)
            {
                Logger.Error("记载插件配置失败! 参数:" + str);
                return false;
            }

            // ReverbEnable is applied before any parameter, so it stays set even if a later
            // parameter fails.
            Enable = root.Value<bool>("ReverbEnable");

            vst_.PluginCommandStub.Commands.MainsChanged(true);
            for (int i = 0; i < vst_.PluginInfo.ParameterCount; i++)
            {
                // Entries are looked up by index and applied only when the trimmed name matches
                // the plug-in's name for that index. A mismatch skips that parameter and goes on,
                // while a missing entry or a matching entry without a numeric Value stops the load
                // with false.
                JToken obj = root.Value<JToken>(i.ToString());
                if (obj == null)
                {
                    vst_.PluginCommandStub.Commands.MainsChanged(false);
                    Logger.Error("记载插件配置失败! 参数:" + str);
                    return false;
                }
                var name = vst_.PluginCommandStub.Commands.GetParameterName(i).Trim();
                var newName = obj.Value<string>("Name").Trim();
                if (name == newName)
                {
                    float? value = obj.Value<float?>("Value");
                    if (value != null)
                    {
                        vst_.PluginCommandStub.Commands.SetParameter(i, value.Value);
                    }
                    else
                    {
                        vst_.PluginCommandStub.Commands.MainsChanged(false);
                        Logger.Error("记载插件配置失败! 参数:" + str);
                        return false;
                    }
                }
            }
            vst_.PluginCommandStub.Commands.MainsChanged(false);

            return true;
        }

        /// <summary>
        /// Holds the same values as SerializeParameters, but by position only, without names or the
        /// enable flag. Returns null when there are no parameters.
        /// </summary>
        public float[] GetPersistenceData()
        {
            if (vst_ == null || vst_.PluginInfo.ParameterCount <= 0)
            {
                return null;
            }
            float[] data = new float[vst_.PluginInfo.ParameterCount];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = vst_.PluginCommandStub.Commands.GetParameter(i);
            }
            return data;
        }

        public bool SetPersistenceData(float[] data)
        {
            // The array must have exactly ParameterCount entries, for example 12 values for a
            // 12-parameter plug-in. Any other length is rejected without touching the plug-in.
            if (vst_ == null || data == null || vst_.PluginInfo.ParameterCount != data.Length)
            {
                return false;
            }
            vst_.PluginCommandStub.Commands.MainsChanged(true);
            for (int i = 0; i < data.Length; i++)
            {
                vst_.PluginCommandStub.Commands.SetParameter(i, data[i]);
            }
            vst_.PluginCommandStub.Commands.MainsChanged(false);
            return true;
        }
        #endregion

        /// <summary>
        /// Closing the editor raises Closed, so OnEditorClosed runs while vst_ still exists. The
        /// context is disposed only after that.
        /// </summary>
        public void Dispose()
        {
            input_ = null;
            if (editor_ != null)
            {
                if (host_cmd_ != null)
                {
                    host_cmd_.PluginCalled -= OnPluginCalled;
                }
                editor_.Close();
                editor_ = null;
            }
            host_cmd_ = null;

            if (vst_ != null)
            {
                vst_.Dispose();
                vst_ = null;
            }
        }

        /// <summary>
        /// Splits interleaved samples into one buffer per channel. With two channels, frame i gets
        /// source[offset + 2i] on channel 0 and source[offset + 2i + 1] on channel 1, for count / 2
        /// frames.
        /// </summary>
        private bool CpoyToVstBuffer(float[] source, int offset, int count, VstAudioBuffer[] dest)
        {
            int len = count / dest.Length;
            int channel_count = dest.Length;

            int source_index = offset;
            for (int index = 0; index < len; index++)
            {
                for (int channel = 0; channel < channel_count; channel++)
                {
                    dest[channel][index] = source[source_index++];
                }
            }
            return true;
        }

        /// <summary>
        /// Reverse of CpoyToVstBuffer: interleaves the per-channel buffers back into dest starting
        /// at offset, count / channels frames in all.
        /// </summary>
        private bool CpoyToBuffer(VstAudioBuffer[] source, float[] dest, int offset, int count)
        {
            int channel_count = source.Length;
            int len = count / channel_count;
            
            int dest_index = offset;
            for (int index = 0; index < len; index++)
            {
                for (int channel = 0; channel < channel_count; channel++)
                {
                    dest[dest_index++] = source[channel][index];
                }
            }
        return true;
        }
        /// <summary>
        /// 获取音频流
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset">目标缓冲区偏移量</param>
        /// <param name="count">获取的采样数</param>
        /// <returns></returns>
        public int Read(float[] buffer, int offset, int count)
        {
            if (input_ == null)
            {
                return 0;
            }

            // The input is always read first. When the effect is off or the plug-in lacks
            // CanProcessReplacing, the samples pass through untouched.
            int read = input_.Read(buffer, offset, count);
            if (!Enable || (vst_.PluginInfo.Flags & VstPluginFlags.CanProcessReplacing) != VstPluginFlags.CanProcessReplacing)
            {
                return read;
            }

            // Counts are in interleaved samples, so 2048 stereo samples give 1024 frames. A read
            // that yields no whole frame returns at once.
            int frameCount = read / WaveFormat.Channels;
            if (frameCount <= 0)
            {
                return read;
            }

            // Separate input and output buffers, at most 1024 frames each, are created for each
            // block of this read and released at its end.
            for (int frameStart = 0; frameStart < frameCount; frameStart += 1024)
            {
                int frames = Math.Min(1024, frameCount - frameStart);
                int blockOffset = offset + frameStart * WaveFormat.Channels;
                int blockSamples = frames * WaveFormat.Channels;
                using (VstAudioBufferManager vstAudioBufferManager = new VstAudioBufferManager(WaveFormat.Channels, frames))
                {
                    using (VstAudioBufferManager vstAudioBufferManager2 = new VstAudioBufferManager(WaveFormat.Channels, frames))
                    {
                        VstAudioBuffer[] input = vstAudioBufferManager.Buffers.ToArray();
                        VstAudioBuffer[] output = vstAudioBufferManager2.Buffers.ToArray();
                        CpoyToVstBuffer(buffer, blockOffset, blockSamples, input);

                        vst_.PluginCommandStub.Commands.StartProcess();
                        vst_.PluginCommandStub.Commands.ProcessReplacing(input, output);
                        vst_.PluginCommandStub.Commands.StopProcess();

                        // The processed output overwrites the same region of buffer that was read, so
                        // the returned count is still read.
                        CpoyToBuffer(output, buffer, blockOffset, blockSamples);
                    }
                }
            }
            return read;
        }

        private ISampleProvider input_;
        private VstPluginContext vst_;
        private HostCommandStub host_cmd_;
        private bool enable_;

    }
}
