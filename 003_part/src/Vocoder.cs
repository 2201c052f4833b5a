using System;
using System.Runtime.InteropServices;

unsafe internal class Vocoder
{
    void* _vc;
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
            Logger.getInstance().write(Logger.Level.L_DEBUG, String.Format("Vocoder: release: working ({0})", _vc != null));
        }

        if (_vc != null)
        {
            Module1.TorvotecVocoderApiReleaseVocoder(_vc);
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
}
