// Stand-in for NAudio.Lame's LameMP3FileWriter: a write-only stream taking 16-bit PCM or 32-bit
// IEEE float samples, mono or stereo, and encoding them to a constant bit rate MP3 file with
// Debian's libmp3lame.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private readonly FileStream output_;
        private readonly bool is_float_;
        private readonly int channels_;
        private readonly int block_align_;
        private IntPtr lame_;
        // Bytes of an incomplete sample frame, kept for the next Write.
        private byte[] pending_ = new byte[0];
        private byte[] mp3_ = new byte[8192];

        // bitRate is in bits per second, so 320000 gives 320 kbps. id3 is not written.
        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate, ID3TagData id3)
        {
            is_float_ = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            if (!is_float_ && !(format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16))
            {
                throw new ArgumentException("Only 16-bit PCM or 32-bit IEEE float input can be encoded.", "format");
            }
            if (format.Channels != 1 && format.Channels != 2)
            {
                throw new ArgumentException("Only mono or stereo input can be encoded.", "format");
            }
            channels_ = format.Channels;
            block_align_ = channels_ * format.BitsPerSample / 8;
            lame_ = LibMp3Lame.lame_init();
            if (lame_ == IntPtr.Zero)
            {
                throw new InvalidOperationException("lame_init failed.");
            }
            LibMp3Lame.lame_set_in_samplerate(lame_, format.SampleRate);
            LibMp3Lame.lame_set_num_channels(lame_, channels_);
            // Dividing by 1000 means bitRate is taken in bits per second here, so 320000 becomes
            // lame_set_brate(320); NAudio.Lame's LameMP3FileWriter takes this argument in kilobits
            // per second instead, so a call written for it, such as 128, would reach LAME here as
            // 0.
            LibMp3Lame.lame_set_brate(lame_, bitRate / 1000);
            if (LibMp3Lame.lame_init_params(lame_) < 0)
            {
                LibMp3Lame.lame_close(lame_);
                lame_ = IntPtr.Zero;
                throw new ArgumentException("LAME rejected the sample rate or bit rate.");
            }
            output_ = new FileStream(outFileName, FileMode.Create, FileAccess.Write);
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (lame_ == IntPtr.Zero)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            byte[] data = new byte[pending_.Length + count];
            Buffer.BlockCopy(pending_, 0, data, 0, pending_.Length);
            Buffer.BlockCopy(buffer, offset, data, pending_.Length, count);
            int frames = data.Length / block_align_;
            int used = frames * block_align_;
            pending_ = new byte[data.Length - used];
            Buffer.BlockCopy(data, used, pending_, 0, pending_.Length);
            if (frames == 0)
            {
                return;
            }
            // LAME's worst case output size for this many samples.
            int needed = frames * 5 / 4 + 7200;
            if (mp3_.Length < needed)
            {
                mp3_ = new byte[needed];
            }
            int written;
            if (is_float_)
            {
                float[] samples = new float[used / 4];
                Buffer.BlockCopy(data, 0, samples, 0, used);
                written = channels_ == 2
                    ? LibMp3Lame.lame_encode_buffer_interleaved_ieee_float(lame_, samples, frames, mp3_, mp3_.Length)
                    : LibMp3Lame.lame_encode_buffer_ieee_float(lame_, samples, samples, frames, mp3_, mp3_.Length);
            }
            else
            {
                short[] samples = new short[used / 2];
                Buffer.BlockCopy(data, 0, samples, 0, used);
                written = channels_ == 2
                    ? LibMp3Lame.lame_encode_buffer_interleaved(lame_, samples, frames, mp3_, mp3_.Length)
                    : LibMp3Lame.lame_encode_buffer(lame_, samples, samples, frames, mp3_, mp3_.Length);
            }
            if (written < 0)
            {
                throw new IOException("LAME encoding failed with code " + written + ".");
            }
            output_.Write(mp3_, 0, written);
        }

        public override void Flush()
        {
            output_.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        // Encodes what LAME still buffers, then puts its info tag (length and encoder delay)
        // into the first frame, which LAME left blank for it.
        protected override void Dispose(bool disposing)
        {
            if (lame_ != IntPtr.Zero)
            {
                try
                {
                    int written = LibMp3Lame.lame_encode_flush(lame_, mp3_, mp3_.Length);
                    if (written > 0)
                    {
                        output_.Write(mp3_, 0, written);
                    }
                    int tag = (int)LibMp3Lame.lame_get_lametag_frame(lame_, mp3_, (UIntPtr)mp3_.Length);
                    if (tag > 0 && tag <= mp3_.Length)
                    {
                        output_.Seek(0, SeekOrigin.Begin);
                        output_.Write(mp3_, 0, tag);
                    }
                }
                finally
                {
                    LibMp3Lame.lame_close(lame_);
                    lame_ = IntPtr.Zero;
                    output_.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
