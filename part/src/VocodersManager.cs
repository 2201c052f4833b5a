/*
 * Starts, stops and hands out vocoders from the native vocoder library through Module1. Open
 * restarts the subsystem by calling close first and passes the vocoder configuration string as an
 * ANSI copy in unmanaged memory. It maps a non-zero startup result onto a CReturnCode value
 * returned as an int. Each call to get captures one vocoder and either wraps its native pointer in
 * a Vocoder or returns null.
 */
using System;
using Kenwood.Nxipci.CallManagement;
using System.Runtime.InteropServices;

internal class VocodersManager
{
    public VocodersManager()
    {
    }
    
    public unsafe int
    open(string vocoders, int logLevelVocoders)
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: open");

        // Shutting down first lets open be called again to restart the subsystem with new
        // settings.
        close();

        // The ANSI copy lives in unmanaged memory only for the startup call and is freed right
        // after it returns.
        IntPtr unmanagedMessageSendDst = Marshal.StringToHGlobalAnsi(vocoders);
        sbyte* messageDst = (sbyte *)unmanagedMessageSendDst.ToPointer();
        int retVal = Module1.TorvotecVocoderApiStartup(logLevelVocoders, true, messageDst);
        Marshal.FreeHGlobal(unmanagedMessageSendDst);

        if (retVal != 0)
        {
            if (Logger.getInstance().getLevel() >= Logger.Level.L_ERROR)
                Logger.getInstance().write(Logger.Level.L_ERROR, string.Format("VocodersManager: open: failed to initiate the vocoder subsystem {0}", retVal));

            CReturnCode temp;
            // A result of 1 maps to VocoderNumberJsonError, and any other non-zero result maps to
            // ParameterError (for example, 3 gives ParameterError).
            if (retVal == 1)
                temp = CReturnCode.VocoderNumberJsonError;
            else
                temp = CReturnCode.ParameterError; // We don't have a better error value.
            return (int)temp;
        }

        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: open: OK");

        return (int)CReturnCode.Success;
    }

    public void 
    close()
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: close");

        // Shutdown is called every time, including the first open before any startup.
        Module1.TorvotecVocoderApiShutdown();

        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: close: OK");
    }

    public unsafe
    Vocoder
    get()
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: get");

        // Captures one vocoder from the library on each call.
        void* vocoderPtr = Module1.TorvotecVocoderApiCaptureVocoder();

        if (vocoderPtr != null)
        {
            if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
                Logger.getInstance().write(Logger.Level.L_DEBUG, "VocodersManager: get: OK");

            return new Vocoder(vocoderPtr);
        }
        else
        {
            if (Logger.getInstance().getLevel() >= Logger.Level.L_WARNING)
                Logger.getInstance().write(Logger.Level.L_WARNING, "VocodersManager: get failed");

            // Callers must check for null; a Call given this null vocoder reports itself as
            // removed.
            return null;
        }
    }
}
