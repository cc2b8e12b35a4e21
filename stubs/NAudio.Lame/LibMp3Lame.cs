// Stand-in for NAudio.Lame's native binding: P/Invoke into Debian's libmp3lame (package libmp3lame0).
using System;
using System.Runtime.InteropServices;

namespace NAudio.Lame
{
    internal static class LibMp3Lame
    {
        /// <summary>
        /// Binds the system's libmp3lame.so.0 by file name, so the first call throws
        /// DllNotFoundException where it is absent; NAudio.Lame ships its own Windows builds of
        /// libmp3lame.
        /// </summary>
        private const string Lib = "libmp3lame.so.0";

        [DllImport(Lib)]
        public static extern IntPtr lame_init();

        [DllImport(Lib)]
        public static extern int lame_set_in_samplerate(IntPtr gfp, int rate);

        [DllImport(Lib)]
        public static extern int lame_set_num_channels(IntPtr gfp, int channels);

        [DllImport(Lib)]
        public static extern int lame_set_brate(IntPtr gfp, int kbps);

        [DllImport(Lib)]
        public static extern int lame_init_params(IntPtr gfp);

        [DllImport(Lib)]
        public static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples,
            byte[] mp3, int mp3_size);

        [DllImport(Lib)]
        public static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples,
            byte[] mp3, int mp3_size);

        [DllImport(Lib)]
        public static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right,
            int samples, byte[] mp3, int mp3_size);

        [DllImport(Lib)]
        public static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float[] pcm, int samples,
            byte[] mp3, int mp3_size);

        [DllImport(Lib)]
        public static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3_size);

        [DllImport(Lib)]
        public static extern UIntPtr lame_get_lametag_frame(IntPtr gfp, byte[] buffer, UIntPtr size);

        [DllImport(Lib)]
        public static extern int lame_close(IntPtr gfp);
    }
}
