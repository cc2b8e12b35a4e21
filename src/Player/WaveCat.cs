/*
 * Plays a base stream with a second stream laid over it from a start time. Before that point the
 * base is copied; then the update's samples replace the base's; once the update runs out, the base
 * continues. All positions are counted in interleaved samples. The base is read past for every
 * update sample, so the two stay aligned in time. Read must be called in sequence, because
 * current_sample_ only moves forward.
 */
using NAudio.Wave;
using System;

namespace dalroren.Player
{
    public class WaveCat : ISampleProvider, IDisposable
    {
        public WaveCat(ISampleProvider base_file, ISampleProvider update, TimeSpan start_time)
        {
            // Throws when either input is null or their formats differ.
            if (base_file == null || update == null || !(base_file.WaveFormat.Equals(update.WaveFormat)))
            {
                throw (new Exception("WaveCat 参数错误！"));
            }

            base_file_ = base_file;
            update_ = update;
            // Start time converted to interleaved samples: 1.5 s at 44100 Hz stereo gives 44100 ×
            // 1.5 × 2 = 132300.
            start_update_sample_ = (long)(update.WaveFormat.SampleRate * start_time.TotalSeconds) * update.WaveFormat.Channels;
            update_end_ = false;
        }

        /// <summary>
        /// 输出音频格式
        /// </summary>
        public WaveFormat WaveFormat => base_file_.WaveFormat;

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            base_file_ = null;
            update_ = null;
            start_update_sample_ = 0;
            current_sample_ = 0;
        }

        #region 帮助功能
        /// <summary>
        /// 读取并追加空值
        /// </summary>
        /// <param name="buffer">数据</param>
        /// <param name="offset">偏移</param> 
        /// <param name="count">读取的采样计数</param>
        private void ReadFromeBaseFileAndAppend(float[] buffer, int offset, int count)
        {
            int read = base_file_.Read(buffer, offset, count);
            // When the base ends early, the rest of the requested range is filled with zeros, so
            // callers can count the full count as delivered.
            if (read < count)
            {
                for (int index = read; index < count; index++)
                {
                    buffer[offset + index] = 0;
                }
            }
        }

        /// <summary>
        /// 跳过采样
        /// </summary>
        /// <param name="count">跳过的数量</param>
        private void BaseFileSkip(int count) 
        {
            // Reads and discards count base samples to keep the base in step with the update
            // samples written in their place.
            if (count <= 0)
            {
                return;
            }
            float[] skip = new float[count];
            base_file_.Read(skip, 0, count);
        }
        #endregion

        /// <summary>
        /// 获取音频流
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset">目标缓冲区偏移量</param>
        /// <param name="count">获取的采样数</param>
        /// <returns></returns>
        public int Read(float[] buffer, int offset, int count) 
        {
            int add = 0;
            // After the update has ended only the base is read, and near the end of the stream it
            // may return fewer than count.
            if (update_end_)
            {
                add = base_file_.Read(buffer, offset, count);
                current_sample_ += add;
                return add;
            }

            // The whole block lies before the start point: copy the base, zero-padded, and report
            // the full count.
            if (current_sample_ + count < start_update_sample_)
            {
                ReadFromeBaseFileAndAppend(buffer, offset, count);
                current_sample_ += count;
                return count;
            }

            // The block crosses the start point. For example, current 131072, start 132300 and
            // count 4096 give 1228 base samples first, then up to 2868 from the update. Once the
            // start is passed this is zero or negative and is skipped.
            int pre_count = (int)(start_update_sample_ - current_sample_);
            if (pre_count > 0) 
            {
                ReadFromeBaseFileAndAppend(buffer, offset, pre_count);
                add += pre_count;
                current_sample_ += add;
            }

            int new_count = count - add;
            new_count = update_.Read(buffer, offset + add, new_count);
            // Skipping as many base samples as the update supplied makes the update replace that
            // stretch rather than insert it.
            BaseFileSkip(new_count);
            add += new_count;
            current_sample_ += new_count;

            // A short update read means the update has ended. From then on update_end_ sends every
            // Read straight to the base.
            if (count > add)
            {
                update_end_ = true;
                int read_end = base_file_.Read(buffer, offset + add, count - add);
                add += read_end;
                current_sample_ += read_end;
                return add;
            }
            return add;
        }

        private ISampleProvider base_file_;
        private ISampleProvider update_;
        private long start_update_sample_;
        private long current_sample_;
        private bool update_end_;

    }
}
