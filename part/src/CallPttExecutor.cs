/*
 * Carries one push-to-talk request for a call, fixed at construction, and carries it out when exec
 * is called. Exec turns PTT on or off through the call context's PTT context and returns that
 * library's return code unchanged.
 */
using Kenwood.Nxipci;
using Kenwood.Nxipci.Data;
using Kenwood.Nxipci.DataServiceManagement;
using Kenwood.Nxipci.CallManagement;
using System.Runtime.InteropServices;

internal class CallPttExecutor
{
    private CallContext _callContext;
    private SubscriberType _targetType;
    private int _targetId;
    private bool _on;

    /// <summary>
    /// The bool is marshalled as a single byte when this constructor is called across the unmanaged
    /// boundary.
    /// </summary>
    public CallPttExecutor(CallContext callContext, SubscriberType targetType, int targetId, [MarshalAs(UnmanagedType.U1)] bool on)
    {
        _callContext = callContext;
        _targetType = targetType;
        _targetId = targetId;
        _on = on;
    }
    
    public Kenwood.Nxipci.ReturnCode 
    exec()
    {
        // The level is checked before formatting, so no message string is built when debug logging
        // is off.
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, string.Format("CallPttExecutor: exec (targetType ({0}), targetId ({1}), on ({2}))", _targetType, _targetId, _on));

        CallContext callContext = _callContext;
        // A request created without a call context fails with OperationNotAllowed and never
        // reaches the PTT calls.
        if (callContext == null)
        {
            if (Logger.getInstance().getLevel() >= Logger.Level.L_ERROR)
                Logger.getInstance().write(Logger.Level.L_ERROR, string.Format("CallPttExecutor: exec failed (error: call does not contain a call context) (targetType ({0}), targetId ({1}), on ({2}))", _targetType, _targetId, _on));

            return ReturnCode.OperationNotAllowed;
        }

        if (_on)
        {
            ReturnCode resultOn = callContext.PttContext.PttOn(null);
            // The result is logged at error level whether PttOn succeeds or not, so it appears
            // whenever error logging is enabled.
            if (Logger.getInstance().getLevel() >= Logger.Level.L_ERROR)
                Logger.getInstance().write(Logger.Level.L_ERROR, string.Format("CallPttExecutor: exec on (result: {0}) (targetType ({1}), targetId ({2}))", resultOn, _targetType, _targetId));

            return resultOn;
        }
        else
        {
            // Off needs no argument, unlike PttOn, and its result is returned in the same way.
            ReturnCode resultOff = callContext.PttContext.PttOff();
            if (Logger.getInstance().getLevel() >= Logger.Level.L_ERROR)
                Logger.getInstance().write(Logger.Level.L_ERROR, string.Format("CallPttExecutor: exec off (result: {0}) (targetType ({1}), targetId ({2}))", resultOff, _targetType, _targetId));

            return resultOff;
        }
    }
}
