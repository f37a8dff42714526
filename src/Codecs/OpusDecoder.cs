/*
 * Wraps a native Opus decoder handle that turns compressed packets into interleaved float samples.
 * In the Unity editor every call is skipped and no native handle is created. The constructor
 * creates the handle, DecodeFloat uses it, and Dispose or the finalizer releases it once.
 */
using System;
using UnityEngine;

namespace Codecs
{
    public class OpusDecoder: System.IDisposable
    {
        System.IntPtr decoder;
        int channels;
        
        public OpusDecoder(int sampleRate, int channels)
        {
            if (Application.isEditor == true)
                return;
            
            System.IntPtr error = new System.IntPtr();
            decoder = Opus.API.opus_decoder_create(sampleRate, channels, out error);
            this.channels = channels;
        }
        
        public unsafe int DecodeFloat(byte[] data, ref float[] decoded)
        {
            if (Application.isEditor == true)
                return 0;

            // Opus takes the frame size per channel, so 1920 floats with 2 channels gives 960.
            int frame_size = decoded.Length / channels;
           
            // Pinning stops the garbage collector from moving the array while native code writes
            // into it.
            fixed(float* p_decoded = decoded)
            {
                var pnt_decoded = new IntPtr(p_decoded);   
                return Opus.API.opus_decode_float(decoder, data, data.Length, pnt_decoded, frame_size, 0);
            }
        }

        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
            if (decoder != System.IntPtr.Zero)
            {
                Opus.API.opus_decoder_destroy(decoder);
                decoder = System.IntPtr.Zero;
            }
        }
 
        ~OpusDecoder()
        {
            Dispose();
        }
    }
}
