/*
 * Binds a call to one call context and follows it: the context's state and voice events drive a
 * background loop that moves audio frames between the vocoder and either the site or the host.
 * setCallContext swaps the event subscriptions and applies the current state at once.
 * followCallContext maps the push-to-talk state to startAudio or stopAudio, and a removed context
 * leads to close. The event handlers lock the Call object before touching _vocoder, _cts, _task or
 * _audioDirectionType. The loop runs on copies of those values, so stopAudio can cancel it and
 * wait for it without the loop needing the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Kenwood.Nxipci.CallManagement;
using Kenwood.Nxipci.Data;

internal partial class Call
{
    // One frame: 20 ms of 16-bit speech at 8 kHz, the unit sendAudio counts in.
    private const int FRAME_SIZE = 320;

    private void setCallContext(CallContext callContext)
    {
        // A null context logs -1, the same id the call then takes.
        logDebug("Call: set call context ({0})", callContext == null ? -1 : callContext.CallContextId);

        // Unsubscribing first stops events from the previous context reaching this call.
        if (_callContext != null)
        {
            _callContext.StateChanged -= cbStateChanged;
            _callContext.VoiceReceived -= cbVoiceReceived;
        }

        _callContext = callContext;
        _id = callContext == null ? -1 : callContext.CallContextId;

        if (callContext != null)
        {
            callContext.StateChanged += cbStateChanged;
            callContext.VoiceReceived += cbVoiceReceived;
            // Applies the context's present state at once instead of waiting for its next change.
            followCallContext();
        }
    }

    /// <summary>
    /// Hangs up a live call context, stops the audio loop and releases the vocoder, so the call is
    /// removed. The caller holds the call's lock.
    /// </summary>
    public void close()
    {
        logDebug("Call: close: id ({0})", _id);

        CallContext callContext = _callContext;
        if (callContext != null)
        {
            callContext.StateChanged -= cbStateChanged;
            callContext.VoiceReceived -= cbVoiceReceived;
            // OnHook is sent only to a context that is still live.
            if (!callContext.IsRemoved)
            {
                callContext.OnHook();
            }
        }

        // The loop uses the vocoder, so it must stop before the vocoder is released.
        stopAudio();

        if (_vocoder != null)
        {
            _vocoder.release();
            _vocoder = null;
        }

        logDebug("Call: close: OK");
    }

    private void cbStateChanged(object sender, EventArgs e)
    {
        lock (this)
        {
            // After removal, late state events are ignored.
            if (!removed)
            {
                followCallContext();
            }
        }
    }

    private void cbVoiceReceived(object sender, DataReceivedEventArgs e)
    {
        lock (this)
        {
            // Voice that arrives while not receiving is dropped.
            if (_vocoder != null && _audioDirectionType == AudioDirectionType.Receive)
            {
                _vocoder.WriteChannelData(e.Data, e.Data.Length);
            }
        }
    }

    // Receive and transmit run the vocoder and the audio loop; anything else stops them.
    private void followCallContext()
    {
        CallContext callContext = _callContext;
        if (callContext.IsRemoved)
        {
            close();
        }
        else if (callContext.PttContext.CurrentState is ReceiveState)
        {
            startAudio(AudioDirectionType.Receive);
        }
        else if (callContext.PttContext.CurrentState is TransmitState)
        {
            startAudio(AudioDirectionType.Transmit);
        }
        else
        {
            stopAudio();
        }
    }

    private void startAudio(AudioDirectionType direction)
    {
        // A repeated event for the same direction leaves the running loop alone; a change of
        // direction stops the old loop first.
        if (_audioDirectionType == direction)
        {
            return;
        }

        stopAudio();

        logDebug("Call: start audio: id ({0}), direction ({1})", _id, direction);

        _audioDirectionType = direction;
        // _vocoder must be set here.
        _vocoder.Start();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // Locals capture the current values, so later changes to the fields cannot reach the
        // running task.
        Vocoder vocoder = _vocoder;
        CallContext callContext = _callContext;
        int id = _id;
        _task = Task.Run(() => audioLoop(direction, vocoder, callContext, id, token));
    }

    private void stopAudio()
    {
        if (_cts == null)
        {
            return;
        }

        logDebug("Call: stop audio: id ({0})", _id);

        _cts.Cancel();
        // Waiting for the task ensures the loop has ended before the vocoder is stopped.
        _task.Wait();
        _cts.Dispose();
        _cts = null;
        _task = null;
        _vocoder.Stop();
        // Resetting to None lets a later startAudio in either direction run.
        _audioDirectionType = AudioDirectionType.None;
    }

    // Transmit: the host's speech comes out of the vocoder as channel data and goes to the site.
    // Receive: the site's voice comes out of the vocoder as speech and goes to the host.
    private static void audioLoop(AudioDirectionType direction, Vocoder vocoder, CallContext callContext, int id, CancellationToken token)
    {
        byte[] frame = new byte[FRAME_SIZE];
        while (!token.IsCancellationRequested)
        {
            if (direction == AudioDirectionType.Transmit ? vocoder.ReadChannelData(frame) : vocoder.ReadSpeechData(frame))
            {
                if (direction == AudioDirectionType.Transmit)
                {
                    callContext.SendVoice(frame);
                }
                else
                {
                    Manager.getInstance().sendAudioToHost(frame, id);
                }
            }
            else
            {
                // Waiting on the token's handle rather than sleeping wakes the loop as soon as
                // cancellation is requested.
                token.WaitHandle.WaitOne(5);
            }
        }
    }

    private static void logDebug(string format, params object[] args)
    {
        // Formatting is skipped entirely below the debug level.
        if (Logger.getInstance().getLevel() >= Logger.Level.L_DEBUG)
            Logger.getInstance().write(Logger.Level.L_DEBUG, string.Format(format, args));
    }
}
