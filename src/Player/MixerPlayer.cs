/*
 * Mixes several audio files into one float stereo stream. MixerFile owns one TrackInput per id.
 * Each TrackInput reads its file through OffsetAudioFile, converts it to stereo, resamples it to
 * 44100 and passes it through Reverb, then applies a per-frame volume from DynamicVolume, which
 * may follow a VolumeMap over a TempoMap. MixerFile.Read sums all tracks while holding a lock on
 * its source table, and the methods that set per-track volume, offset and preset take the same
 * lock. AudioFileMixer encodes a MixerFile, a single offset file, or a base file spliced with an
 * update into WAV or MP3, wrapping the source in EncoderProgressProvider to report progress and
 * end the stream on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Interaction;
using NAudio.Wave;
using NAudio.Wave.Asio;
using NAudio.Dsp;
using System.Windows;

namespace dalroren.Player
{
    struct RangeVolume
    {
        public int ID;
        public TimeSpan Begin;
        public TimeSpan End;
        public float Volume;

        public RangeVolume(int ID, TimeSpan Begin, TimeSpan End, float Volume)
        {
            this.ID = ID;
            this.Begin = Begin;
            this.End = End;
            this.Volume = Volume;
        }
    }
    /// <summary>
    /// Holds one track's volume. It returns MasterVolume alone, or MasterVolume with its overall
    /// Volume scaled by a VolumeMap value once both maps are set.
    /// </summary>
    class DynamicVolume
    {
        public StereoVolume MasterVolume { get; set; } = StereoVolume.Max;
        VolumeMap items_;
        TempoMap tempo_map_;
        public void SetVolumeMap(VolumeMap volume_map, TempoMap tempo_map)
        {
            items_ = volume_map;
            tempo_map_ = tempo_map;
        }
        public StereoVolume GetVolume(TimeSpan time)
        {
            if (tempo_map_ != null && items_ != null)
            {
                // The playback time is treated as metric time and converted to MIDI ticks through
                // the tempo map, because the VolumeMap is looked up by tick position.
                var midi_time_span = TimeConverter.ConvertTo<MidiTimeSpan>((MetricTimeSpan)time, tempo_map_);

                var value = items_.GetValueAtTime(midi_time_span.TimeSpan);
                // Only the overall Volume is scaled; left, right and mute pass through unchanged
                // from MasterVolume. For example, a master volume of 0.8 with a map value of 0.5
                // gives 0.4.
                return new StereoVolume(MasterVolume.Volume * (float)value, MasterVolume.LeftVolume, MasterVolume.RightVolume, MasterVolume.Mute);
            }
            return MasterVolume;
        }
    }

    /// <summary>
    /// 文件混音类.
    ///	限制：需要相同的采样率，通道数（双声道）
    /// </summary>
    public class MixerFile : ISampleProvider, IDisposable
    {
        /// <summary>
        /// A single file is added with its path also used as its id.
        /// </summary>
        public static MixerFile CreateMixerFile(string path, bool show_error)
        {
            return CreateMixerFile(new Dictionary<string, string>() { { path, path } }, show_error);
        }
        /// <summary>
        /// Keys are track ids and values are file paths. An empty dictionary gives null. The first
        /// file that fails to open disposes the tracks already added and makes the method return
        /// null, and the error is shown in a message box only when show_error is set.
        /// </summary>
        public static MixerFile CreateMixerFile(Dictionary<string,string> sources, bool show_error)
        {
            if (sources.Count == 0)
                return null;
            MixerFile mixer = new MixerFile();

            string error_msg = string.Empty;
            foreach (var item in sources)
            {
                if (!mixer.AddMixerInput(item.Key,item.Value, out error_msg))
                {
                    mixer.Dispose();
                    if(show_error)
                        MessageBox.Show(error_msg, "打开文件失败！");
                    return null;
                }
            }
            return mixer;
        }
        MixerFile()
        {
            Duration = TimeSpan.Zero;
            sources_ = new Dictionary<string, TrackInput>();
        }

        /// <summary>
        /// 混音后文件总时长.
        /// </summary>
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// 增加一个混音文件.
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="error_msg">错误内容，返回false时考虑，如：文件打不开，文件格式不对</param>
        /// <returns>
        /// 返回 true 成功，false 失败
        /// </returns>
        public bool AddMixerInput(string id, string path, out string error_msg)
        {
            AudioFileReader source = null;
            TrackInput track_input = null;
            try
            {
                error_msg = string.Empty;
                // 打开文件
                source = new AudioFileReader(path);
                if (source == null)
                    return false;
                // Every track is converted to stereo at the fixed SampleRate. That is why the
                // first track's format can serve as the mixer's WaveFormat for all later tracks.
                track_input = new TrackInput(source,SampleRate);
                if (WaveFormat == null)
                    WaveFormat = track_input.WaveFormat;

                lock(sources_)
                {
                    // A duplicate id makes Add throw, and the catch below turns that into false
                    // with the exception message.
                    sources_.Add(id,track_input);
                    // Duration is the longest TotalTime of any track, not a sum, because tracks
                    // play in parallel.
                    if (track_input.TotalTime > Duration)
                        Duration = track_input.TotalTime;
                }
                return true;
            }
            catch(Exception e)
            {
                error_msg = e.Message;
                Logger.Error(e);
                track_input?.Dispose();
                source?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// 删除某个混音文件.
        /// </summary>
        public void RemoveMixerInput(string id)
        {
            lock(sources_)
            {
                TrackInput removed;
                if (sources_.TryGetValue(id, out removed))
                    removed?.Dispose();
                sources_.Remove(id);
                // Duration is rebuilt from the remaining tracks and becomes zero when none remain.
                // An id that is not present leaves the table unchanged.
                TimeSpan max_time = TimeSpan.Zero;
                foreach(var item in sources_.Values)
                {
                    if(item.TotalTime > max_time)
                        max_time = item.TotalTime;
                }
                Duration = max_time;
            }
        }

        /// <summary>
        /// 删除所有混音文件.
        /// </summary>
        public void RemoveAllMixerInputs()
        {
            lock (sources_)
            {
                // Each track is disposed before the table is cleared, releasing its file reader
                // and Reverb.
                foreach (var item in sources_.Values)
                    item?.Dispose();
                sources_.Clear();
                Duration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// 改变混音输入文件的播放位置.
        /// </summary>
        public void Seek(TimeSpan time)
        {
            // Every track moves to the same time, and TrackInput clamps times past its own end.
            foreach (var item in sources_.Values)
                item?.Seek(time);
        }

        /// <summary>
        /// 调整混音输入文件的音量.
        /// </summary>
        public void SetVolume(string id,StereoVolume volume)
        {
            lock (sources_)
            {
                if (sources_.ContainsKey(id))
                {
                    sources_[id].Volume.MasterVolume = volume;
                }
            }
        }

        public void SetVolumeMap(string id,VolumeMap volume_map,TempoMap tempo_map)
        {
            lock (sources_)
            {
                if (sources_.ContainsKey(id))
                {
                    sources_[id].Volume.SetVolumeMap(volume_map, tempo_map);
                }
            }
        }

        public void SetEQ(string id,string program)
        {
            lock (sources_)
            {
                if (sources_.ContainsKey(id))
                {
                    sources_[id].UpdateEQ(program);
                }
            }
        }

        public void SetOffset(string id, TimeSpan offset)
        {
            lock (sources_)
            {
                if (sources_.ContainsKey(id))
                {
                    sources_[id].Offset = offset;
                    // After the offset is stored on the track's OffsetAudioFile, Duration is
                    // recomputed as the largest TotalTime over all tracks.
                    TimeSpan max_time = TimeSpan.Zero;
                    foreach (var item in sources_.Values)
                    {
                        if (item.TotalTime > max_time)
                            max_time = item.TotalTime;
                    }
                    Duration = max_time;
                }
            }
        }

        public WaveFormat WaveFormat { get; private set; }

        /// <summary>
        /// Plain sum of two samples with no scaling, so the mix level is the total of the track
        /// levels.
        /// </summary>
        private float Mix(float a,float b)
        {
            return a + b;
        }

        /// <summary>
        /// Each track is read into a scratch buffer and merged into the caller's buffer. For
        /// example, if track A reads 100 samples and track B reads 60, indices 0–59 hold A+B and
        /// 60–99 hold A alone, and 100 is returned.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int max = 0;
            // One scratch buffer is reused across calls and grows only when count exceeds its
            // size. Each track reads into it from index 0.
            buffer_ = NAudio.Utils.BufferHelpers.Ensure(buffer_, count);
            lock (sources_)
            {
                foreach (var item in sources_.Values)
                {
                    int read = item.Read(buffer_, 0, count);
                    if (read > 0)
                    {
                        int tmp_offset = offset;
                        for (int i = 0; i < read; ++i)
                        {
                            // Positions at or beyond max were not written by an earlier track
                            // during this call, so they are copied instead of being added to stale
                            // data.
                            if (i >= max)
                            {
                                buffer[tmp_offset++] = buffer_[i];
                            }
                            else
                            {
                                buffer[tmp_offset] = Mix(buffer[tmp_offset], buffer_[i]);
                                tmp_offset++;
                            }
                        }
                        max = Math.Max(read, max);
                    }
                }
            }
            // This is the longest read of any track. It is zero only when every track is
            // exhausted, which ends playback or encoding.
            return max;
        }
        public void Dispose()
        {
            RemoveAllMixerInputs();
        }
        readonly private Dictionary<string, TrackInput> sources_;
        float[] buffer_;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The fixed rate that every track is resampled to.
        /// </summary>
        static readonly int SampleRate = 44100;
    }


    class TrackInput : ISampleProvider, IDisposable
    {
        OffsetAudioFile file_;
        public TrackInput(AudioFileReader source,int SampleRate)
        {
            file_ = new OffsetAudioFile(source);
            // ToStereo makes the source two-channel, which Read depends on because it scales
            // samples in left/right pairs.
            ISampleProvider stereoSource = file_.ToStereo();
            if (stereoSource == null)
                throw new Exception("ToStereo Exception!");
            // The WDL resampler is inserted only when the rates differ; for example, a 48000 file
            // is resampled to 44100.
            if(SampleRate != stereoSource.WaveFormat.SampleRate)
                stereoSource = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(stereoSource, SampleRate);
            reverb_ = new Reverb();
            // Reverb is the last stage of the chain. Its WaveFormat is the track's format, and its
            // Read pulls samples through the whole chain.
            reverb_.Init(stereoSource);
        }
        public WaveFormat WaveFormat
        {
            get { return reverb_.WaveFormat; }
        }
        public TimeSpan CurrentTime
        {
            get { return file_.CurrentTime; }
        }
        public TimeSpan TotalTime
        {
            get { return file_.TotalTime; }
        }
        public TimeSpan Offset
        {
            get
            {
                return file_.Offset;
            }
            set
            {
                file_.Offset = value;
            }
        }
        /// <summary>
        /// Clearing the fields afterward makes Read return 0 and turns UpdateEQ and Seek into
        /// no-ops.
        /// </summary>
        public void Dispose()
        {
            file_?.Dispose();
            file_ = null;
            reverb_?.Dispose();
            reverb_ = null;
        }
        Reverb reverb_;
        public DynamicVolume Volume { get; set; } = new DynamicVolume();
        public void UpdateEQ(string program)
        {
            if (reverb_ != null)
            {
                // The program name selects Reverb parameters from ReverbPrograms, not band gains
                // from EqualizerPrograms.
                var parameters = ReverbPrograms.GetProgramParameters(program);
                reverb_.DeserializeParameters(parameters);
            }
        }

        public void ShowReverbEditor(Window owner)
        {
            if(reverb_ != null)
            {
                reverb_.ShowEditor(owner);
            }
        }

        public void Seek(TimeSpan time)
        {
            if(file_!= null)
            {       
                // A time beyond the end is clamped to TotalTime, so a later Read returns no more
                // samples.
                if (time > file_.TotalTime)
                    file_.CurrentTime = file_.TotalTime;
                else
                    file_.CurrentTime = time;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            if (reverb_ == null)
                return 0;
            // The file position is captured before reading because the read advances it. Each
            // sample's time is measured from this start.
            long position = CurrentTime.Ticks;
            // Interleaved samples per second: 88200 at 44100 stereo.
            double total = WaveFormat.SampleRate * WaveFormat.Channels;
            int result = reverb_.Read(buffer, offset, count);
            // i counts interleaved samples from offset and steps by one stereo frame each time.
            for (long i = 0; i < result; i += 2)
            {
                // This holds ticks, not seconds. For example, i = 44100 gives 44100 × 10,000,000 /
                // 88200 = 5,000,000 ticks, which is half a second after position.
                long seconds = (long)(i * TimeSpan.TicksPerSecond / total); //秒
                var volume = Volume.GetVolume(TimeSpan.FromTicks(position + seconds));
                // A muted track is zeroed. Otherwise each channel is multiplied by its own side
                // volume times the overall volume.
                buffer[i + offset] *= volume.Mute ? 0f : volume.LeftVolume * volume.Volume;
                buffer[i + offset + 1] *= volume.Mute ? 0f : volume.RightVolume * volume.Volume;               
            }
            return result;
        }
    }
    /// <summary>
    /// 编码进度
    /// </summary>
    /// <param name="p">0 - 1.0 </param>
    public delegate void EncoderProgress(double p);
    public class EncoderProgressProvider : ISampleProvider, IDisposable
    {
        ISampleProvider file_;
        double length_;
        public EncoderProgress ProgressEvent;
        System.Threading.CancellationToken cancellation_;
        long position_ = 0;
        public EncoderProgressProvider(ISampleProvider file, TimeSpan duration, System.Threading.CancellationToken cancellation)
        {
            cancellation_ = cancellation;
            file_ = file;
            // Expected total of interleaved samples: stereo at 44100 for 10 s gives 882000.
            // WaveFormat reads file_, so file_ must be assigned before this line.
            length_ = WaveFormat.Channels * WaveFormat.SampleRate * duration.TotalSeconds;
        }
        public WaveFormat WaveFormat
        {
            get
            {
                return file_.WaveFormat;
            }
        }
        public double Progress { get; set; }
        public void Dispose()
        {
            file_ = null;
        }
        public int Read(float[] buffer, int offset, int count)
        {
            // Returning 0 looks like end of stream to the encoder, so cancellation stops the
            // writing loop.
            if(cancellation_.IsCancellationRequested)
            {
                return 0;
            }
            int read = file_.Read(buffer, offset, count);
            // Counts interleaved samples, the same unit as length_.
            position_ += read;
            // A zero duration leaves length_ at 0, and then no progress is reported.
            if(length_ > 0)
            {
                double p = position_ / length_;
                // Progress is capped below 1, so the value 1.0 comes only from Encode after the
                // output is finished. A source longer than the expected duration stays at 0.999.
                if(p >= 1d)
                {
                    p = 0.999;
                }
                this.Progress = p;
                ProgressEvent?.Invoke(p);
            }
            return read;
        }
    }
    /// <summary>
    /// 音频文件混音类.
    ///	限制：只能输出双声道，需要相同的采样率。
    /// </summary>
    public class AudioFileMixer
    {
        public enum OutputType
        {
            WAV,
            MP3,
        }
        public OutputType Output { get; set; }

        bool Encode(ISampleProvider input, string out_path,EncoderProgress progress, System.Threading.CancellationToken cancellation)
        {
            if (OutputType.WAV == Output)
            {
                // Writes 16-bit PCM and reads input until it returns 0, including the early 0
                // produced by cancellation.
                WaveFileWriter.CreateWaveFile16(out_path, input);
                // The final 1.0 is reported only when the run was not cancelled.
                if (!cancellation.IsCancellationRequested)
                    progress?.Invoke(1.0);
                return true;
            }
            else if(OutputType.MP3 == Output)
            {
                // 320000 bits per second gives a 320 kbps MP3 with no ID3 tag data.
                using (NAudio.Lame.LameMP3FileWriter flame = new NAudio.Lame.LameMP3FileWriter(out_path,
                   input.WaveFormat, 320000, (NAudio.Lame.ID3TagData)null))
                {
                    int buffer_size = 32768;
                    byte[] buffer = new byte[buffer_size];
                    // ToWaveProvider exposes the float samples as bytes in the input's format.
                    // They are copied in 32768-byte chunks until the source returns 0.
                    IWaveProvider wave_provider = input.ToWaveProvider();
                    int read;
                    while ((read = wave_provider.Read(buffer, 0, buffer_size)) > 0)
                    {
                        flame.Write(buffer, 0, read);
                    }
                    flame.Close();
                }
                if (!cancellation.IsCancellationRequested)
                    progress?.Invoke(1.0);
                return true;
            }
            // Any other Output value writes nothing and returns false.
            return false;
        }

        /// <summary>
        /// 对音频文件编码，偏移时间
        /// </summary>
        /// <param name="file">音频文件</param>
        /// <param name="offset">偏移时间</param>
        /// <param name="out_path">输出文件</param>
        /// <param name="progress">进度</param>
        /// <returns></returns>
        public bool Offset(string file,TimeSpan offset, string out_path, EncoderProgress progress, System.Threading.CancellationToken cancellation)
        {
            try
            {            
                using (OffsetAudioFile afr = new OffsetAudioFile(file))
                {
                    if (afr == null)
                        return false;
                    // The offset is set before the progress provider takes afr.TotalTime as the
                    // expected length.
                    afr.Offset = offset;
                    EncoderProgressProvider progressProvider = new EncoderProgressProvider(afr, afr.TotalTime, cancellation);
                    // progress receives both the running fractions from the provider and Encode's
                    // final 1.0.
                    progressProvider.ProgressEvent += progress;
                    return Encode(progressProvider, out_path, progress,cancellation);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// 对音频文件编码，更新从指定时间开始
        /// </summary>
        /// <param name="base_file">背景音频文件</param>
        /// <param name="update">需要更新的文件</param>
        /// <param name="start_update">更新开始时间</param>
        /// <param name="out_path">结果文件输出路径</param>
        /// <param name="progress">进度</param>
        /// <returns></returns>
        public bool Update(string base_file, string update, TimeSpan start_update, string out_path, EncoderProgress progress, System.Threading.CancellationToken cancellation)
        {
            try
            {
                using (AudioFileReader base_reader = new AudioFileReader(base_file))
                {
                    if (base_reader == null)
                        return false;
                    using (AudioFileReader update_reader = new AudioFileReader(update))
                    {
                        if (update_reader == null)
                            return false;
                        // Both readers go to WaveCat unconverted, so the update must match the
                        // base file's sample rate and channel count. A mismatch is logged and
                        // returns false.
                        if (update_reader.WaveFormat.SampleRate != base_reader.WaveFormat.SampleRate || update_reader.WaveFormat.Channels != base_reader.WaveFormat.Channels)
                        {
                            Logger.Error($"格式不对! {base_file} vs {update}: samplerate({base_reader.WaveFormat.SampleRate}:{update_reader.WaveFormat.SampleRate}), Channels({base_reader.WaveFormat.Channels}：{update_reader.WaveFormat.Channels})");
                            return false;
                        }
                        // The output length is whichever part ends later; for example, a 60 s base
                        // with a 20 s update starting at 50 s gives 70 s.
                        var total_time = base_reader.TotalTime;
                        if (total_time < start_update + update_reader.TotalTime)
                            total_time = start_update + update_reader.TotalTime;
                        WaveCat wave_cat = new WaveCat(base_reader, update_reader, start_update);
                        EncoderProgressProvider progress_provider = new EncoderProgressProvider(
                            wave_cat,
                            total_time,
                            cancellation);
                        progress_provider.ProgressEvent += progress;
                        return Encode(progress_provider, out_path, progress,cancellation);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// 对混音器编码，输出到文件.
        /// </summary>
        /// <param name="file">混音器</param>
        /// <param name="out_path">输出文件</param>
        /// <param name="progress">进度</param>
        /// <returns>
        /// true 成功
        /// false 失败
        /// </returns>
        public bool Mix(MixerFile file, string out_path, EncoderProgress progress, System.Threading.CancellationToken cancellation)
        {
            // A null mixer returns false before anything is opened.
            if (file == null)
                return false;
            try
            {
                // file.Duration is the longest track, so progress approaches its cap as the
                // longest track finishes.
                EncoderProgressProvider progressProvider = new EncoderProgressProvider(file, file.Duration, cancellation);
                progressProvider.ProgressEvent += progress;
                return Encode(progressProvider, out_path, progress,cancellation);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    }
}
