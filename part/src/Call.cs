/*
 * Holds one voice call's target (subscriber type and ID), call type, vocoder and audio direction,
 * and feeds transmitted audio into the vocoder while counting whole frames. A call is built either
 * from an existing call context, whose destination becomes the target, or from a bare target that
 * has no context yet.
 */
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci.DataServiceManagement;
using Kenwood.Nxipci.Data;
using System.Threading.Tasks;

internal partial class Call
{
    private enum AudioDirectionType { None, Receive, Transmit };

    private Vocoder _vocoder;

    private CallContext _callContext;
    
    private SubscriberType _targetType;
    
    private VoiceCallType _voiceCallType;

    private int _targetId;

    private int _id;

    private Task _task;

    private System.Threading.CancellationTokenSource _cts;

    private AudioDirectionType _audioDirectionType;
    
    public Call(CallContext callContext, Vocoder vocoder, VoiceCallType voiceCallType)
    {
        // The context field starts as null and is filled only by setCallContext at the end, after
        // the target has been copied from the context's destination.
        _callContext = null;
        // An id of -1 stays until something assigns a real one; the second constructor never
        // changes it.
        _id = -1;
        _task = null;
        _cts = null;
        _audioDirectionType = AudioDirectionType.None;
        _voiceCallType = voiceCallType;
        _vocoder = vocoder;

        _targetType = callContext.DestSubscriberType;
        _targetId = callContext.DestID;

        setCallContext(callContext);
    }
    
    public Call(SubscriberType targetType, int targetId, Vocoder vocoder, VoiceCallType voiceCallType)
    {
        _callContext = null;
        _id = -1;
        _task = null;
        _cts = null;
        _audioDirectionType = AudioDirectionType.None;
        _voiceCallType = voiceCallType;
        _vocoder = vocoder;

        _targetType = targetType;
        _targetId = targetId;
    }
    
    public void
    sendAudio(byte[] audio)
    {
        // Reads the field once so that the null check and the frame counting all use the same
        // vocoder object.
        Vocoder vocoder = _vocoder;
        if (vocoder != null && _audioDirectionType == AudioDirectionType.Transmit)
        {
            // Adds the new bytes to the leftover partial frame, adds the whole frames in that
            // total to beforeVocoder, and keeps only the remainder. For example, a leftover of
            // half a frame plus one and a half frames of new audio adds two frames and leaves
            // zero.
            vocoder.sizeData = audio.Length + vocoder.sizeData;
            vocoder.beforeVocoder = (vocoder.sizeData / FRAME_SIZE) + vocoder.beforeVocoder;
            vocoder.sizeData = vocoder.sizeData % FRAME_SIZE;
            vocoder.WriteSpeechData(audio, audio.Length);
        }
    }

    public SubscriberType targetType
    {
        get
        {
            return _targetType;
        }
    }

    public int targetId
    {
        get
        {
            return _targetId;
        }
    }

    public VoiceCallType voiceCallType
    {
        get
        {
            return _voiceCallType;
        }
    }

    public int id
    {
        get
        {
            return _id;
        }
    }

    public CallContext callContext
    {
        get
        {
            return _callContext;
        }
        set
        {
            setCallContext(value);
        }
    }

    public bool removed
    {
        // A call whose vocoder is null counts as removed.
        get
        {
            return _vocoder == null;
        }
    }
}
