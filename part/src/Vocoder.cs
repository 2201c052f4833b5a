/*
 * Wraps a handle from the native vocoder library and routes start, stop, speech and channel reads
 * and writes, and release through the Module1 imports. Byte arrays are pinned with fixed for each
 * native call, so the garbage collector cannot move them while the library holds the pointer.
 * release drops the handle, and a second release makes no native call.
 */
using System;
using System.Runtime.InteropServices;

unsafe internal class Vocoder
{
    void* _vc;
    /// <summary>
    /// Both counters start at zero here and are left for other code to update.
    /// </summary>
    public int beforeVocoder;
    public int sizeData;

    public Vocoder(void* vc)
    {
        beforeVocoder = 0;
        sizeData = 0;
        _vc = vc;
    }

    public void release()
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
        {
            // Logs whether a handle is still held. The message is only built when the debug level
            // is set.
            Logger.getInstance().write(Logger.Level.L_DEBUG, String.Format("Vocoder: release: working ({0})", _vc != null));
        }

        if (_vc != null)
        {
            Module1.TorvotecVocoderApiReleaseVocoder(_vc);
            // Clearing the handle makes a repeated release skip the native call.
            _vc = null;
        }

        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
        {
            Logger.getInstance().write(Logger.Level.L_DEBUG, String.Format("Vocoder: release: OK"));
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool Start()
    {
        return Module1.TorvotecVocoderApiStartVocoder(_vc);
    }

    public void Stop()
    {
        Module1.TorvotecVocoderApiStopVocoder(_vc);
    }

    public int WriteSpeechData(byte[] data, int size)
    {
        fixed (byte* p = data)
        {
            // The caller's size is passed, so only part of the array may be written. The read
            // methods instead pass the full array length.
            return Module1.TorvotecVocoderApiWriteSpeechDataToVocoder(_vc, p, size);
        }
    }

    public int WriteChannelData(byte[] data, int size)
    {
        fixed (byte* p = data)
        {
            return Module1.TorvotecVocoderApiWriteChannelDataToVocoder(_vc, p, size);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ReadSpeechData(byte[] data)
    {
        fixed (byte* p = data)
        {
            return Module1.TorvotecVocoderApiReadSpeechDataFromVocoder(_vc, p, data.Length);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool ReadChannelData(byte[] data)
    {
        fixed (byte* p = data)
        {
            return Module1.TorvotecVocoderApiReadChannelDataFromVocoder(_vc, p, data.Length);
        }
    }
}
