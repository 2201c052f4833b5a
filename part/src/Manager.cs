/*
 * Wraps a radio console client as a single shared instance that callers drive with raw pointers
 * and get integer return codes back from. open loads startup data into AppData, then configures
 * the client, opens the vocoders, connects and registers. close tears these steps down in reverse
 * order. Voice calls sit in a list that is guarded by locking the list itself, and each lookup
 * returns a Call whose monitor is already entered, so the caller must exit it. Library ReturnCode
 * flags become negative codes, and recent emergency calls are remembered for three seconds so that
 * a following voice call can take on their voice type.
 */
using Kenwood.Nxipci;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci.Data;
using Kenwood.Nxipci.DataServiceManagement;
using System;
using System.Collections.Generic;

public partial class Manager
{
    #region work
    /// <summary>
    /// Emergency entries keyed by destination, each stamped with when it was recorded; every access
    /// locks the list itself.
    /// </summary>
    private readonly List<EmergencyCallInfo> emergencyCallInfos;
    /// <summary>
    /// The client that does the real network work; its events are wired once in the constructor and
    /// stay wired for the process lifetime.
    /// </summary>
    private ConsoleClient _connection;
    private VocodersManager vocodersManager;
    /// <summary>
    /// Active calls. Code locks this list while it scans or changes it, and locks each Call
    /// separately while it uses that call.
    /// </summary>
    private List<Call> calls;
    /// <summary>
    /// Set to true only at the end of a successful connect and cleared by close; open and close
    /// test it under syncObj.
    /// </summary>
    private bool opened;
    /// <summary>
    /// Stays 0 until initConnect runs, then becomes 2 for DLIS trunking or 1 otherwise; the GPS
    /// request methods branch on it.
    /// </summary>
    private int _mode;
    /// <summary>
    /// Guards open and close, so that only one of them runs at a time.
    /// </summary>
    private object syncObj;

    /// <summary>
    /// Private, so the only instance is the static one. Handlers are attached before any open, so
    /// every client event is routed to this object from the start. The cbRTP, cbTMP, cbLP and
    /// cbNotice values start at zero.
    /// </summary>
    private Manager()
    {
        this.emergencyCallInfos = new List<EmergencyCallInfo>();
        this.syncObj = new object();
        this._connection = new ConsoleClient();
        this.vocodersManager = new VocodersManager();
        this.calls = new List<Call>();
        this.opened = false;
        this._mode = 0;
        this._connection.VoiceCallReceived += this.cbVoiceCallReceived;
        this._connection.ShortMessageReceived += this.cbMessageReceived;
        this._connection.GpsDataReceived += this.cbGPSResponseReceived;
        this._connection.GpsIntervalInformationReceived += this.cbGPSIntervalResponseReceive;
        this._connection.EmergencyCallReceived += this.cbEmergencyCallReceived;
        this._connection.StatusReceived += this.cbStatusReceived;
        this.cbRTP = 0;
        this.cbTMP = 0;
        this.cbLP = 0;
        this.cbNotice = 0;
    }

    /// <summary>
    /// Returns -16 if already opened, ParameterError if AppData rejects info, or else the first
    /// failure from the vocoders or from connect. It returns Success when all steps pass.
    /// </summary>
    public unsafe int open(CKenwoodNexedgeStartupInfo* info)
    {
        logDebug("Manager: open");

        lock (syncObj)
        {
            if (opened)
            {
                logDebug("Manager: open: already started");
                return -16;
            }

            AppData appData = AppData.getInstance();
            if (!appData.init(info))
            {
                return (int)CReturnCode.ParameterError;
            }
            // Callbacks and client settings are applied before the vocoders open, because connect
            // expects the client to be fully configured.
            this.setCallbacks(info);
            this.initConnect();
            int result = this.vocodersManager.open(appData.vocoders, appData.logLevelVocoders);
            // Nothing has been opened on the client yet, so on a vocoder failure only the error is
            // returned.
            if (result != (int)CReturnCode.Success)
            {
                return result;
            }
            int error = this.connect();
            // connect has already closed the client if registration failed, so only the vocoders
            // need to be closed here.
            if (error != (int)CReturnCode.Success)
            {
                this.vocodersManager.close();
                return error;
            }
        }

        logDebug("Manager: open: OK");

        return (int)CReturnCode.Success;
    }

    public void close()
    {
        // Does nothing when not opened, so calling it twice is harmless.
        logDebug("Manager: close");

        lock (syncObj)
        {
            if (!opened)
            {
                logDebug("Manager: close: not opened");
                return;
            }

            AppData appData = AppData.getInstance();
            // Calls are closed before the vocoders they use, and the client is unregistered before
            // it is closed.
            this.closeAllCalls();
            this.vocodersManager.close();
            this._connection.UnitUnRegist();
            // Groups are unregistered only when connect registered them, which uses the same check
            // on appData.groups.
            if (appData.groups != null && appData.groups.Length > 0)
            {
                this._connection.GroupUnRegist();
            }
            this._connection.Close();
            this._connection.ClearGroupIDCollection();
            this.opened = false;
        }

        logDebug("Manager: close: OK");
    }

    /// <summary>
    /// Reads the flag without taking syncObj, so a concurrent open or close may not be seen yet.
    /// </summary>
    public bool isOpened()
    {
        return this.opened;
    }

    /// <summary>
    /// Copies size bytes from the native buffer into a managed array before passing them on. The
    /// call is not touched if findCallById finds no live call with this id.
    /// </summary>
    public unsafe void sendRTPData(byte* buffer, ushort size, int callId)
    {
        Call call = this.findCallById(callId);
        if (call != null)
        {
            try
            {
                byte[] data = new byte[size];
                IntPtr source = new IntPtr(buffer);
                System.Runtime.InteropServices.Marshal.Copy(source, data, 0, size);

                call.sendAudio(data);
            }
            finally
            {
                // Releases the call monitor that findCallById entered before it returned the call.
                System.Threading.Monitor.Exit(call);
            }
        }
    }

    /// <summary>
    /// Returns -20 when no live call has this id; otherwise it closes the call and releases its
    /// monitor.
    /// </summary>
    public int closeCall(int callId)
    {
        logDebug("Manager: close call: callId ({0})", callId);

        Call call = this.findCallById(callId);
        if (call == null)
        {
            logDebug("Manager: close call failed (error: call not found)");
            return -20;
        }

        try
        {
            call.close();
        }
        finally
        {
            System.Threading.Monitor.Exit(call);
        }

        // Runs after the monitor is released and drops every call whose removed flag is now set.
        this.clearRemovedCalls();

        logDebug("Manager: close call: OK");

        return (int)CReturnCode.Success;
    }

    /// <summary>
    /// callType must be UnitCall, GroupCall or BroadCast, or the result is ParameterError.
    /// Broadcasts are looked up as group subscribers. It returns -18 when no context exists, when
    /// the context is removed, or when the context is of another call type.
    /// </summary>
    public int rcpCallReject(byte callType, int targetId)
    {
        logDebug("Manager: call reject (callType: {0}, targetId: {1})", (CallType)callType, targetId);

        SubscriberType subscriberType;
        switch ((CallType)callType)
        {
            case CallType.UnitCall:
                subscriberType = SubscriberType.Unit;
                break;
            case CallType.GroupCall:
            case CallType.BroadCast:
                subscriberType = SubscriberType.Group;
                break;
            default:
                logDebug("Manager: call reject failed (error: invalid call type ({0}))", callType);
                return (int)CReturnCode.ParameterError;
        };

        CallContext cc = this._connection.CallAgent.GetContext(targetId, subscriberType);
        if (cc != null)
        {
            // The context's call type must equal the requested one, so a unit context is not hung
            // up by a group reject.
            if (!cc.IsRemoved && (int)cc.CallType == callType)
            {
                Kenwood.Nxipci.ReturnCode returnCode = cc.OnHook();

                logDebug("Manager: call reject: result ({0})", returnCode);

                // A single flag 1<<n becomes -(n+1): 8 gives -4 and 2048 gives -12. A combined or
                // other value, such as 3, gives -1000.
                switch ((int)returnCode)
                {
                    case 1: return -1;
                    case 2: return -2;
                    case 4: return -3;
                    case 8: return -4;
                    case 16: return -5;
                    case 32: return -6;
                    case 64: return -7;
                    case 128: return -8;
                    case 256: return -9;
                    case 512: return -10;
                    case 1024: return -11;
                    case 2048: return -12;
                    default: break;
                }
                return -1000;
            }
            else
            {
                if (cc.IsRemoved)
                {
                    logDebug("Manager: call reject: call context removed");
                }
                else
                {
                    logDebug("Manager: call reject: call context has a different call type (old: {0}, new: {1})", cc.CallType, (CallType)callType);
                }
            }
        }
        else
        {
            logDebug("Manager: call reject: call context not found");
        }

        return -18;
    }

    /// <summary>
    /// msg must be zero-terminated. For the bytes 'A','B',0 the count is 2, and the terminator is
    /// not sent.
    /// </summary>
    private unsafe Kenwood.Nxipci.ReturnCode tmpSendMessage(DeliveryInformation deliveryInfo, byte* msg)
    {
        byte* end = msg;

        while (*end != 0)
        {
            end++;
        }

        int count = (int)(end - msg);
        byte[] data = new byte[count];

        IntPtr source = new IntPtr(msg);
        System.Runtime.InteropServices.Marshal.Copy(source, data, 0, count);

        return this._connection.ShortMessageCall(deliveryInfo, data);
    }

    /// <summary>
    /// With _mode 2 the request goes through a per-unit call context; otherwise the client sends it
    /// directly with Mobile delivery. The result is mapped to a negative code the same way as in
    /// rcpCallReject.
    /// </summary>
    public int lpTimeIntervalRequest(int targetId)
    {
        logDebug("Manager: time interval request: targetId ({0})", targetId);

        Kenwood.Nxipci.ReturnCode returnCode;
        if (this._mode == 2)
        {
            returnCode = this.sendGpsDataIntervalRequest(targetId);
        }
        else
        {
            DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Mobile);
            returnCode = this._connection.GpsDataIntervalRequest(deliveryInformation);
        }

        logDebug("Manager: time interval request: result ({0})", returnCode);
        switch ((int)returnCode)
        {
            case 1: return -1;
            case 2: return -2;
            case 4: return -3;
            case 8: return -4;
            case 16: return -5;
            case 32: return -6;
            case 64: return -7;
            case 128: return -8;
            case 256: return -9;
            case 512: return -10;
            case 1024: return -11;
            case 2048: return -12;
            default: break;
        }
        return -1000;
    }

    /// <summary>
    /// Starts GPS auto reports for a unit, taking the same two paths by _mode and using the same
    /// code mapping as lpTimeIntervalRequest.
    /// </summary>
    public int lpAutoRequestStart(int targetId)
    {
        logDebug("Manager: gps auto request start: targetId ({0})", targetId);

        Kenwood.Nxipci.ReturnCode returnCode;

        if (this._mode == 2)
        {
            returnCode = this.SendGpsAutoReportStart(targetId);
        }
        else
        {
            DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Mobile);
            returnCode = this._connection.GpsDataAutoReportStartRequest(deliveryInformation);
        }

        logDebug("Manager: gps auto request start: result ({0})", returnCode);

        switch ((int)returnCode)
        {
            case 1: return -1;
            case 2: return -2;
            case 4: return -3;
            case 8: return -4;
            case 16: return -5;
            case 32: return -6;
            case 64: return -7;
            case 128: return -8;
            case 256: return -9;
            case 512: return -10;
            case 1024: return -11;
            case 2048: return -12;
            default: break;
        }
        return -1000;
    }

    /// <summary>
    /// Stops GPS auto reports, and mirrors lpAutoRequestStart except for the final request.
    /// </summary>
    public int lpAutoRequestStop(int targetId)
    {
        logDebug("Manager: gps auto request stop: targetId ({0})", targetId);

        Kenwood.Nxipci.ReturnCode returnCode;

        if (this._mode == 2)
        {
            returnCode = this.SendGpsAutoReportStop(targetId);
        }
        else
        {
            DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Mobile);
            returnCode = this._connection.GpsDataAutoReportStopRequest(deliveryInformation);
        }

        logDebug("Manager: gps auto request stop: result ({0})", returnCode);

        switch ((int)returnCode)
        {
            case 1: return -1;
            case 2: return -2;
            case 4: return -3;
            case 8: return -4;
            case 16: return -5;
            case 32: return -6;
            case 64: return -7;
            case 128: return -8;
            case 256: return -9;
            case 512: return -10;
            case 1024: return -11;
            case 2048: return -12;
            default: break;
        }
        return -1000;
    }
    #endregion

    #region instance
    /// <summary>
    /// Built when the type initializes, so getInstance never returns null and never builds a second
    /// instance.
    /// </summary>
    private static Manager instance = new Manager();

    public static Manager getInstance()
    {
        return instance;
    }
    #endregion

    #region accessors
    public ConsoleClient connection
    {
        get { return this._connection; }
    }
    #endregion

    #region logging
    /// <summary>
    /// The level is checked first, so no message is written when debug logging is off.
    /// </summary>
    private static void logDebug(string message)
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
        {
            Logger.getInstance().write(Logger.Level.L_DEBUG, message);
        }
    }

    /// <summary>
    /// Checking the level before formatting means string.Format runs only when the message will
    /// actually be written.
    /// </summary>
    private static void logDebug(string format, params object[] args)
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
        {
            Logger.getInstance().write(Logger.Level.L_DEBUG, string.Format(format, args));
        }
    }

    private static void logError(string format, params object[] args)
    {
        if (Logger.getInstance().getLevel() >= Logger.Level.L_ERROR)
        {
            Logger.getInstance().write(Logger.Level.L_ERROR, string.Format(format, args));
        }
    }
    #endregion

    #region connection
    /// <summary>
    /// Copies every connection setting from AppData into the client and sets _mode. It must run
    /// before connect and before any GPS request.
    /// </summary>
    private void initConnect()
    {
        AppData appData = AppData.getInstance();

        appData.print();

        this._connection.SystemConfiguration.SystemCode = appData.systemNo;

        this._connection.SystemConfiguration.NetworkCategory = appData.category;

        // Trunking
        this._connection.SystemConfiguration.TrunkingType = TrunkingType.Trunking;

        this._connection.SystemConfiguration.ChannelSpacing = appData.channelSpacing;

        this._connection.LocalEndPoint.IpAddress = appData.localIP.ToString();

        this._connection.LocalEndPoint.Port = appData.localPort;

        this._connection.ConnectionSiteEndPoint.IpAddress = appData.siteIP.ToString();

        this._connection.ConnectionSiteEndPoint.Port = appData.sitePort;

        this._connection.ConnectionSite = appData.siteNo;

        this._connection.UnitID = appData.consoleId;

        this._connection.BeginRtpPort = appData.beginRtpPort;

        this._connection.EndRtpPort = appData.endRtpPort;
        
        this._connection.SystemConfiguration.IndividualCallPermission = IndividualCallPermission.Connectable;
        this._connection.SystemConfiguration.GroupCallPermission = GroupCallPermission.Connectable;
        // DLIS trunking also needs the RAN decode list, which is copied into a new List, and it
        // selects mode 2. Every other system type gives mode 1.
        if (appData.sysType == SystemType.NxiPci470DlisTrunking)
        {
            this._connection.SystemType = SystemType.NxiPci470DlisTrunking;
            this._connection.ConnectionSiteRanDecode = new List<byte>(appData.ranDecode);
            this._mode = 2;
        }
        else
        {
            this._mode = 1;
        }
        if (appData.encryptionData != null)
        {
            this._connection.AddEncryptionData(appData.encryptionData.key, appData.encryptionData.data);
        }

        // The group list is cleared before it is refilled, so that opening again after close does
        // not stack up duplicate group IDs.
        this._connection.ClearGroupIDCollection();

        if (appData.groups != null && appData.groups.Length > 0)
        {
            foreach (int group in appData.groups)
            {
                this._connection.AddGroupIDCollection(group);
            }
        }
    }

    /// <summary>
    /// Opens the client, registers the unit, and registers the groups only if any are configured.
    /// The first failure is mapped to a negative code the same way as in rcpCallReject.
    /// </summary>
    private int connect()
    {
        logDebug("Manager: connect");

        logDebug("Manager: connect: open connection");

        Kenwood.Nxipci.ReturnCode returnCode = this._connection.Open();
        if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
        {
            logError("Manager: connect: open connection failed (error: {0})", returnCode);
            switch ((int)returnCode)
            {
                case 1: return -1;
                case 2: return -2;
                case 4: return -3;
                case 8: return -4;
                case 16: return -5;
                case 32: return -6;
                case 64: return -7;
                case 128: return -8;
                case 256: return -9;
                case 512: return -10;
                case 1024: return -11;
                case 2048: return -12;
                default: break;
            }
            return -1000;
        }
        
        logDebug("Manager: connect: open connection: OK");

        logDebug("Manager: connect: unit regist");

        returnCode = this._connection.UnitRegist();
        if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
        {
            logError("Manager: connect: unit regist failed (error: {0})", returnCode);
            // Once Open has succeeded, a later failure closes the client before it returns, so
            // open only has to close the vocoders.
            this._connection.Close();
            switch ((int)returnCode)
            {
                case 1: return -1;
                case 2: return -2;
                case 4: return -3;
                case 8: return -4;
                case 16: return -5;
                case 32: return -6;
                case 64: return -7;
                case 128: return -8;
                case 256: return -9;
                case 512: return -10;
                case 1024: return -11;
                case 2048: return -12;
                default: break;
            }
            return -1000;
        }
        
        logDebug("Manager: connect: unit regist: OK");

        AppData appData = AppData.getInstance();

        if (appData.groups != null && appData.groups.Length > 0)
        {
            logDebug("Manager: connect: group regist");

            returnCode = this._connection.GroupRegist();
            if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
            {
                logError("Manager: connect: group regist failed (error: {0})", returnCode);
                this._connection.Close();
                switch ((int)returnCode)
                {
                    case 1: return -1;
                    case 2: return -2;
                    case 4: return -3;
                    case 8: return -4;
                    case 16: return -5;
                    case 32: return -6;
                    case 64: return -7;
                    case 128: return -8;
                    case 256: return -9;
                    case 512: return -10;
                    case 1024: return -11;
                    case 2048: return -12;
                    default: break;
                }
                return -1000;
            }
            
            logDebug("Manager: connect: group regist: OK");
        }

        // opened is set only after every step has succeeded, which is what allows open and close
        // to run later.
        this.opened = true;

        logDebug("Manager: connect: OK");

        return (int)CReturnCode.Success;
    }
    #endregion

    #region calls
    /// <summary>
    /// Closes every call that is not yet removed, each under its own lock.
    /// </summary>
    private void closeAllCalls()
    {
        logDebug("Manager: close all calls");

        lock (calls)
        {
            try
            {
                foreach (Call call in calls)
                {
                    lock (call)
                    {
                        if (!call.removed)
                        {
                            call.close();
                        }
                    }
                }
            }
            finally
            {
                // The list is emptied in finally, so it is cleared even if a call.close throws.
                this.calls.Clear();

                logDebug("Manager: close all calls: OK");
            }
        }
    }

    /// <summary>
    /// Returns the first live call for the target with its monitor entered, and the caller must
    /// release it; it returns null if there is none.
    /// </summary>
    private Call findCallByTarget(SubscriberType targetType, int targetId)
    {
        logDebug("Manager: find call by target: subscriberType ({0}), targetId ({1})", targetType, targetId);

        lock (calls)
        {
            bool removedCall = false;

            try
            {
                foreach (Call call in calls)
                {
                    if (call.targetType == targetType && call.targetId == targetId)
                    {
                        // The monitor is entered before checking removed, so the flag cannot
                        // change between the check and the return.
                        System.Threading.Monitor.Enter(call);
                        if (!call.removed)
                        {
                            logDebug("Manager: find call by target: call with id {0} found", call.id);
                            return call;
                        }

                        removedCall = true;
                        logDebug("Manager: find call by target: call with id {0} removed", call.id);
                        // A removed match releases its monitor and the scan goes on, because a
                        // live call for the same target may come later in the list.
                        System.Threading.Monitor.Exit(call);
                    }
                }
            }
            finally
            {
                // This runs after the loop has ended, so removing items cannot break the
                // enumeration. Monitor re-entry lets clearRemovedCalls take the calls lock again
                // on the same thread.
                if (removedCall)
                {
                    this.clearRemovedCalls();
                }
            }
        }

        logDebug("Manager: find call by target: not found");

        return null;
    }

    /// <summary>
    /// Like findCallByTarget, a found call is returned with its monitor entered.
    /// </summary>
    private Call findCallById(int callId)
    {
        lock (calls)
        {
            bool removedCall = false;

            try
            {
                foreach (Call call in calls)
                {
                    if (call.id == callId)
                    {
                        System.Threading.Monitor.Enter(call);
                        if (!call.removed)
                        {
                            return call;
                        }

                        removedCall = true;
                        logDebug("Manager: find call by id: call with id {0} removed", call.id);
                        System.Threading.Monitor.Exit(call);
                        // The scan stops at the first call with this id, even if that call is
                        // removed.
                        break;
                    }
                }
            }
            finally
            {
                if (removedCall)
                {
                    this.clearRemovedCalls();
                }
            }
        }

        logDebug("Manager: find call by id: not found");

        return null;
    }

    /// <summary>
    /// Returns the existing call for the target, or creates one if a vocoder can be obtained; it
    /// returns null otherwise. Either way the call comes back locked.
    /// </summary>
    private Call getCallByTarget(SubscriberType targetType, int targetId, VoiceCallType voiceCallType)
    {
        logDebug("Manager: get call by target");

        Call call = null;
        lock (calls)
        {
            call = this.findCallByTarget(targetType, targetId);
            if (call == null)
            {
                Vocoder vocoder = this.getVocoder(voiceCallType);
                if (vocoder != null)
                {
                    logDebug("Manager: get call by target: create call: targetType ({0}), targetId ({1}), voiceCallType ({2})", targetType, targetId, voiceCallType);
                    call = new Call(targetType, targetId, vocoder, voiceCallType);
                    this.calls.Add(call);
                    // The monitor is entered on a new call so that the caller can release it just
                    // as it would a found one.
                    System.Threading.Monitor.Enter(call);
                }
                else
                {
                    logDebug("Manager: get call by target: call not created");
                }
            }
            else
            {
                logDebug("Manager: get call by target: call found");
            }
        }

        logDebug("Manager: get call by target: OK");

        return call;
    }

    private void clearRemovedCalls()
    {
        logDebug("Manager: clear removed calls");

        lock (calls)
        {
            this.calls.RemoveAll(isRemovedCall);
        }

        logDebug("Manager: clear removed calls: OK");
    }

    /// <summary>
    /// Predicate for RemoveAll, true for calls that are flagged removed.
    /// </summary>
    private static bool isRemovedCall(Call call)
    {
        return call.removed;
    }
    #endregion

    #region vocoders
    /// <summary>
    /// If no vocoder is free and the request's voiceCallType is above zero, it closes the call with
    /// the lowest voiceCallType that is below the request. Then it asks the vocoder manager again.
    /// </summary>
    private Vocoder getVocoder(VoiceCallType voiceCallType)
    {
        logDebug("Manager: get vocoder: voiceCallType({0})", voiceCallType);

        Vocoder result = this.vocodersManager.get();
        if (result == null)
        {
            if (voiceCallType > 0) 
            {
                Call callToRemove = null;
    
                lock (calls)
                {
                    VoiceCallType minVoiceCallType = voiceCallType;
                    this.clearRemovedCalls();
                    // Example: for a request of type 2 with calls of type 1 and 0,
                    // minVoiceCallType drops to 1 and then to 0, so the type 0 call is chosen. If
                    // every call has type 2 or higher, nothing is closed.
                    foreach (Call call in calls)
                    {
                        if (call.voiceCallType < minVoiceCallType)
                        {
                            callToRemove = call;
                            minVoiceCallType = call.voiceCallType;
                        }
                    }
                }
    
                if (callToRemove != null)
                {
                    // The call is locked only after the calls lock has been released, which
                    // matches the list-then-call order used elsewhere.
                    lock (callToRemove)
                    {
                        callToRemove.close();
                    }
    
                    this.clearRemovedCalls();
                }
    
                result = this.vocodersManager.get();
            }
        }

        logDebug("Manager: get vocoder: OK");

        return result;
    }
    #endregion

    #region send gps data
    /// <summary>
    /// Looks up the unit's context at the configured site. If there is none, it starts an LDM
    /// session, fetches the context again, connects it and sends. It returns the first failure, or
    /// else the result of the interval request.
    /// </summary>
    private Kenwood.Nxipci.ReturnCode sendGpsDataIntervalRequest(int targetId)
    {
        AppData d = AppData.getInstance();

        IpEndPoint siteInfo = new IpEndPoint(d.siteIP.ToString(), d.sitePort);
        SiteInformation siteInformation = new SiteInformation(siteInfo);

        CallContext cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
        
        // DLIS mode addresses the unit with Unit delivery, while the direct client path uses
        // Mobile delivery.
        DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Unit);

        if (cc == null)
        {
            ConsoleInformation consoleInformation = new ConsoleInformation(siteInfo, d.ranEncode);

            Kenwood.Nxipci.ReturnCode returnCode = this._connection.LdmStart(consoleInformation, deliveryInformation);
            if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode;
            }

            // The context is looked up again because LdmStart is what creates it for this target
            // and site.
            cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
            Kenwood.Nxipci.ReturnCode returnCode2 = cc.Connect();
            if (returnCode2 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode2;
            }

            Kenwood.Nxipci.ReturnCode returnCode3 = cc.TransportContext.Send();
            if (returnCode3 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode3;
            }
        }

        return cc.TransportContext.GpsDataIntervalRequest(false, deliveryInformation);
    }

    /// <summary>
    /// Same setup and error order as sendGpsDataIntervalRequest, and it ends with an auto-report
    /// start request.
    /// </summary>
    private Kenwood.Nxipci.ReturnCode SendGpsAutoReportStart(int targetId)
    {
        AppData d = AppData.getInstance();

        IpEndPoint siteInfo = new IpEndPoint(d.siteIP.ToString(), d.sitePort);
        SiteInformation siteInformation = new SiteInformation(siteInfo);

        DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Unit);

        CallContext cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
        if (cc == null)
        {
            ConsoleInformation consoleInformation = new ConsoleInformation(siteInfo, d.ranEncode);
            Kenwood.Nxipci.ReturnCode returnCode = this._connection.LdmStart(consoleInformation, deliveryInformation);
            if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode;
            }

            cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
            Kenwood.Nxipci.ReturnCode returnCode2 = cc.Connect();
            if (returnCode2 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode2;
            }

            Kenwood.Nxipci.ReturnCode returnCode3 = cc.TransportContext.Send();
            if (returnCode3 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode3;
            }
        }

        return cc.TransportContext.GpsDataAutoReportStartRequest(false, deliveryInformation);
    }
    
    /// <summary>
    /// Same setup and error order as sendGpsDataIntervalRequest, and it ends with an auto-report
    /// stop request.
    /// </summary>
    private Kenwood.Nxipci.ReturnCode SendGpsAutoReportStop(int targetId)
    {
        AppData d = AppData.getInstance();

        IpEndPoint siteInfo = new IpEndPoint(d.siteIP.ToString(), d.sitePort);
        SiteInformation siteInformation = new SiteInformation(siteInfo);

        DeliveryInformation deliveryInformation = this.getDeliveryInfo(SubscriberType.Unit, targetId, CallType.UnitCall, DeliveryType.Unit);

        CallContext cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
        if (cc == null)
        {
            ConsoleInformation consoleInformation = new ConsoleInformation(siteInfo, d.ranEncode);
            Kenwood.Nxipci.ReturnCode returnCode = this._connection.LdmStart(consoleInformation, deliveryInformation);
            if (returnCode != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode;
            }

            cc = this._connection.CallAgent.GetContext(targetId, SubscriberType.Unit, siteInformation);
            Kenwood.Nxipci.ReturnCode returnCode2 = cc.Connect();
            if (returnCode2 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode2;
            }

            Kenwood.Nxipci.ReturnCode returnCode3 = cc.TransportContext.Send();
            if (returnCode3 != Kenwood.Nxipci.ReturnCode.Success)
            {
                return returnCode3;
            }
        }

        return cc.TransportContext.GpsDataAutoReportStopRequest(false, deliveryInformation);
    }
    #endregion
    
    #region emergency infos
    /// <summary>
    /// Records that the destination of cc has an emergency call of the given voice type, stamped
    /// with the current time.
    /// </summary>
    private void setEmergencyCallInfo(CallContext cc, VoiceCallType voiceCallType)
    {
        logDebug("Manager: set emergency call info");

        EmergencyCallInfo emergencyCallInfo = new EmergencyCallInfo(cc);
        emergencyCallInfo.voiceCallType = voiceCallType;
        emergencyCallInfo.time = DateTime.Now;

        lock (this.emergencyCallInfos)
        {
            // Remove matches by destination only, so any older entry is replaced and at most one
            // entry per destination is kept.
            this.emergencyCallInfos.Remove(emergencyCallInfo);
            this.emergencyCallInfos.Add(emergencyCallInfo);
        }

        logDebug("Manager: set emergency call info: OK");
    }

    /// <summary>
    /// Drops the entry for the destination of cc, and only logs when there is none.
    /// </summary>
    private void resetEmergencyCallInfo(CallContext cc)
    {
        logDebug("Manager: reset emergency call info");

        lock (this.emergencyCallInfos)
        {
            if (!this.emergencyCallInfos.Remove(new EmergencyCallInfo(cc)))
            {
                logDebug("Manager: reset emergency call info: emergency not found");
            }
        }

        logDebug("Manager: reset emergency call info: OK");
    }

    /// <summary>
    /// Returns the stored voice type if an entry for this destination is at most three seconds old,
    /// otherwise 0.
    /// </summary>
    private VoiceCallType getVoiceCallType(CallContext cc)
    {
        logDebug("Manager: get voice call type");

        EmergencyCallInfo emergencyCallInfo = new EmergencyCallInfo(cc);
        VoiceCallType result = 0;

        lock (this.emergencyCallInfos)
        {
            int index = this.emergencyCallInfos.IndexOf(emergencyCallInfo);
            if (index >= 0)
            {
                EmergencyCallInfo storedInfo = this.emergencyCallInfos[index];

                DateTime nowTime = System.DateTime.Now;
                DateTime emergencyTime = storedInfo.time;
                DateTime emergencyTimeTimeout = emergencyTime.AddSeconds(3.0);
                // Example: an entry recorded at t=0 s and queried at t=2.5 s is kept and returns
                // its type. Queried at t=3.2 s, it is removed and 0 is returned.
                if (emergencyTimeTimeout >= nowTime)
                {
                    result = storedInfo.voiceCallType;
                }
                else
                {
                    TimeSpan difTime = nowTime - emergencyTime;
                    logDebug("Manager: get voice call type: timeout emergency call (time: {0:F3})", difTime.TotalSeconds);
                    
                    // A stale entry is removed here, so a later lookup does not check it again.
                    this.emergencyCallInfos.RemoveAt(index);
                }
            }
        }

        logDebug("Manager: get voice call type: OK (voiceCallType: {0})", result);

        return result;
    }

    /// <summary>
    /// A list key built from the call's destination. Only destId, destSubId and destSubscriberType
    /// take part in equality, so List lookups ignore voiceCallType and time.
    /// </summary>
    private class EmergencyCallInfo : System.IEquatable<EmergencyCallInfo>
    {
        public int destId;
        public int destSubId;
        public SubscriberType destSubscriberType;
        public VoiceCallType voiceCallType;
        public DateTime time;
        
        public EmergencyCallInfo(CallContext cc)
        {
            this.destId = cc.DestID;
            this.destSubscriberType = cc.DestSubscriberType;
            // A missing DestSubID is stored as -1, so two contexts without a sub ID compare as
            // equal.
            this.destSubId = cc.DestSubID ?? -1;
        }

        public bool Equals(EmergencyCallInfo info)
        {
            return this.destId == info.destId && this.destSubId == info.destSubId && this.destSubscriberType == info.destSubscriberType;
        }
    }

    private enum CallResult
    {
        Pending,
        Accepted,
        Ended,
    }
    #endregion
    
}
