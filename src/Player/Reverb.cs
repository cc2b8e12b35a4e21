/*
 * Wraps a reverb plug-in loaded from the process directory as an NAudio sample provider. Init
 * routes the input through the plug-in and then a SoftLimiter, and Read pulls samples from that
 * limiter. If the plug-in fails to load, Init sends the input straight to the limiter, and every
 * settings or program call returns a default value. A single static instance, created on first
 * use, backs the editor window and reports edits through a handler the caller supplies.
 */
using dalroren.Base;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Windows.Controls;

namespace dalroren.Player
{
    public class Reverb : ISampleProvider, IDisposable
    {
        /// <summary>
        /// Shared by every ShowReverbEditor call; after a successful load it is kept, so later
        /// calls reuse the same plug-in.
        /// </summary>
        static Reverb editor_plugin_ = null;
        VstPlugin vst_ = null;
        SoftLimiter limiter_ = null;
        EventHandler parameters_changed_ = null;

        public static void ShowReverbEditor(string parameters, System.Windows.Window owner, EventHandler parameters_changed)
        {
            if (editor_plugin_ == null)
            {
                editor_plugin_ = new Reverb();
                // A plug-in that failed to load leaves no instance behind, so the next call tries
                // loading it again.
                if (editor_plugin_.vst_ == null)
                {
                    editor_plugin_.Dispose();
                    editor_plugin_ = null;
                    return;
                }
            }
            // The handler is cleared first, so edit notifications raised while the given
            // parameters load reach no one; only later edits made in the editor reach the new
            // handler.
            editor_plugin_.parameters_changed_ = null;
            editor_plugin_.DeserializeParameters(parameters);
            editor_plugin_.parameters_changed_ = parameters_changed;
            editor_plugin_.ShowEditor(owner);
        }

        /// <summary>
        /// Valid only after Init, since limiter_ is created there.
        /// </summary>
        public WaveFormat WaveFormat { get { return limiter_.WaveFormat; } }

        bool Enable { get{ return vst_.Enable; } set{ vst_.Enable = value; } }

        void OnEditedParameters(object sender, EventArgs e)
        {
            parameters_changed_?.Invoke(this, e);
        }

        public Reverb()
        {
            var module_path = Path.Combine(PathUtil.GetProcessDir(), "Freeverb3VST_Hibiki_Reverb.dll");
            vst_ = VstPlugin.CreateVstPlugin(module_path);
            if(vst_ != null)
            {
                vst_.OnEditedParameters += OnEditedParameters;
            }
        }

        /// <summary>
        /// The handler is removed before disposing so the plug-in keeps no reference back to this
        /// object. Afterwards every method returns its default, as if loading had failed, and Read
        /// returns 0.
        /// </summary>
        public void Dispose()
        {
            if (vst_ != null)
            {
                vst_.OnEditedParameters -= OnEditedParameters;
                vst_.Dispose();
                vst_ = null;
            }
            limiter_ = null;
            parameters_changed_ = null;
        }

        public int ProgramCount
        {
            get
            {
                if (vst_ != null)
                    return vst_.ProgramCount;
                return 0;
            }
        }

        public string GetProgramNameIndexed(int index)
        {
            if (vst_ == null)
                return null;
            return vst_.GetProgramNameIndexed(index);
        }

        public int GetProgram()
        {
            if (vst_ == null)
                return -1;
            return vst_.GetProgram();
        }

        public bool SetProgram(int program)
        {
            if (vst_ == null)
                return false;
            return vst_.SetProgram(program);
        }

        /// <summary>
        /// Must run before Read or WaveFormat; calling it again builds and resets a new limiter.
        /// </summary>
        public void Init(ISampleProvider input)
        {
            if(vst_ != null)
            {
                vst_.SetInput(input);
                limiter_ = new SoftLimiter(vst_);
            }
            else
            {
                limiter_ = new SoftLimiter(input);
            }
            Reset();
        }

        public void Reset()
        {
            limiter_?.Reset();
        }

        public string SerializeParameters()
        {
            if (vst_ == null)
                return string.Empty;
            return vst_.SerializeParameters();
        }

        public bool DeserializeParameters(string json)
        {
            if (vst_ == null)
                return false;
            return vst_.DeserializeParameters(json);
        }

        public float[] GetPersistenceData()
        {
            if (vst_ == null)
                return null;
            return vst_.GetPersistenceData();
        }

        public bool SetPersistenceData(float[] data)
        {
            // Null or empty data is rejected before it reaches the plug-in.
            if (vst_ == null || data == null || data.Length <= 0)
                return false;
            return vst_.SetPersistenceData(data);
        }
        
        public int Read(float[] buffer, int offset, int count)
        {
            // Before Init this returns 0, which NAudio readers take as the end of the stream.
            if (limiter_ != null)
                return limiter_.Read(buffer, offset, count);
            return 0;
        }
        public void ShowEditor(System.Windows.Window owner)
        {
            if(vst_ != null)
            {
                vst_.ShowEditor(owner);
            }
        }
    }
}
