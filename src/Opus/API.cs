/*
 * Binds the native Opus codec's float encode and decode calls; a create call returns an opaque
 * state handle that encode, decode and destroy then take, and destroy releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace Opus
{
    /// <summary>
    /// Calls into the system libopus. Error codes come back through the out parameter.
    /// </summary>
    public static class API
    {
        const string lib = "libopus.so.0";

        [DllImport(lib)]
        public static extern IntPtr opus_encoder_create(int Fs, int channels, int application, out IntPtr error);

        /// <summary>
        /// Writes at most max_data_bytes of packet into the unmanaged buffer at data and returns
        /// the byte count, or a negative Opus error code.
        /// </summary>
        [DllImport(lib)]
        public static extern int opus_encode_float(IntPtr st, float[] pcm, int frame_size, IntPtr data, int max_data_bytes);

        [DllImport(lib)]
        public static extern void opus_encoder_destroy(IntPtr st);

        [DllImport(lib)]
        public static extern IntPtr opus_decoder_create(int Fs, int channels, out IntPtr error);

        [DllImport(lib)]
        public static extern int opus_decode_float(IntPtr st, byte[] data, int len, IntPtr pcm, int frame_size, int decode_fec);

        [DllImport(lib)]
        public static extern void opus_decoder_destroy(IntPtr st);
    }
}
