/*
 * Wraps a native Opus encoder handle that compresses interleaved float samples into a byte buffer
 * the caller supplies. In the Unity editor it creates no handle and returns 0. Dispose or the
 * finalizer frees the handle and zeroes it, so a second call does nothing.
 */
using System;
using UnityEngine;

namespace Codecs {
    public class OpusEncoder : System.IDisposable {
        System.IntPtr encoder;
        int channels;

        public OpusEncoder(int sampleRate, int channels, int application) {
            if (Application.isEditor == true)
                return;
            
            System.IntPtr error = new System.IntPtr();
            encoder = Opus.API.opus_encoder_create(sampleRate, channels, application, out error);
            this.channels = channels;
        }

        public unsafe int EncodeFloat(float[] samples, ref byte[] encoded) {
            if (Application.isEditor == true)
                return 0;

            // The samples array must hold one whole interleaved frame, so 960 floats with 2
            // channels gives 480 per channel.
            int frame_size = samples.Length / (channels);

            fixed(byte* p_encoded = encoded) {
                var pnt_encoded = new IntPtr(p_encoded);

                // Returns the number of bytes written, at most encoded.Length, or a negative Opus
                // error code.
                return Opus.API.opus_encode_float(encoder, samples, frame_size, pnt_encoded, encoded.Length);
            }
        }

        public void Dispose() {
            System.GC.SuppressFinalize(this);
            if (encoder != System.IntPtr.Zero) {
                Opus.API.opus_encoder_destroy(encoder);
                encoder = System.IntPtr.Zero;
            }
        }

        ~OpusEncoder() {
            Dispose();
        }
    }
}
