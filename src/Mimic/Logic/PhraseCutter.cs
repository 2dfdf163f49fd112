using System;
using System.Collections.Generic;

namespace evderix.Mimic.Logic;

// Cuts a mono sample stream into short phrases. A frame counts as voiced when its mean level,
// scaled by the player's gain, is above TalkThreshold; a phrase closes after enough silence or
// at the length cap, and is kept only if it held enough voiced audio.
public sealed class PhraseCutter
{
    private readonly int _sampleRate;
    private readonly MimicSettings _s;
    private readonly Queue<float[]> _preRoll = new();
    private readonly List<float> _current = new();

    private int _preRollSamples;
    private bool _recording;
    private int _voicedSamples;
    private int _silenceSamples;

    public event Action<Phrase>? PhraseReady;

    public PhraseCutter(int sampleRate, MimicSettings s)
    {
        _sampleRate = sampleRate;
        _s = s;
    }

    public void Push(float[] frame, float gain)
    {
        if (frame.Length == 0)
            return;

        // A silent frame outside a phrase only feeds the pre-roll. A voiced frame opens a phrase
        // and pulls the pre-roll in ahead of it.
        var voiced = IsVoiced(frame, gain);
        if (!_recording)
        {
            if (!voiced)
            {
                KeepPreRoll(frame);
                return;
            }

            _recording = true;
            _voicedSamples = 0;
            _silenceSamples = 0;
            foreach (var earlier in _preRoll)
                _current.AddRange(earlier);
            _preRoll.Clear();
            _preRollSamples = 0;
        }

        _current.AddRange(frame);
        if (voiced)
        {
            _voicedSamples += frame.Length;
            _silenceSamples = 0;
        }
        else
        {
            _silenceSamples += frame.Length;
        }

        // At 48000 Hz with the defaults, a phrase closes at 288000 samples total or after 24000
        // samples of unbroken silence.
        if (_current.Count >= (int)(_s.PhraseMaxSeconds * _sampleRate)
            || _silenceSamples >= (int)(_s.PhraseSilenceClose * _sampleRate))
            Close();
    }

    // The level was left mid-phrase and the talking has stopped: emit what was heard rather than
    // leave it waiting for a close that is never coming.
    public void Flush()
    {
        if (_recording)
            Close();
        // The pre-roll is dropped so stale audio never leads the next phrase.
        _preRoll.Clear();
        _preRollSamples = 0;
    }

    private bool IsVoiced(float[] frame, float gain)
    {
        // Mean absolute amplitude, not RMS: squaring makes one clipped click read louder than
        // the speech around it, and the click is exactly what the threshold is meant to ignore.
        double sum = 0;
        for (var i = 0; i < frame.Length; i++)
            sum += Math.Abs(frame[i]);
        return sum / frame.Length * gain > _s.TalkThreshold;
    }

    private void KeepPreRoll(float[] frame)
    {
        var max = (int)(_s.PhrasePreRoll * _sampleRate);
        if (max <= 0)
            return;

        _preRoll.Enqueue(frame);
        _preRollSamples += frame.Length;
        // At least one frame is always kept. Older frames go while the rest still cover the
        // target. At 48000 Hz the target is 12000 samples, so 960-sample frames settle at 13
        // frames.
        while (_preRoll.Count > 1 && _preRollSamples - _preRoll.Peek().Length >= max)
            _preRollSamples -= _preRoll.Dequeue().Length;
    }

    private void Close()
    {
        // Too little voiced audio discards the whole phrase. At 48000 Hz, 24000 voiced samples are
        // needed.
        float[]? kept = _voicedSamples >= (int)(_s.PhraseMinSeconds * _sampleRate)
            ? _current.ToArray()
            : null;
        _current.Clear();
        _recording = false;
        _voicedSamples = 0;
        _silenceSamples = 0;

        if (kept != null)
            PhraseReady?.Invoke(new Phrase { Samples = kept, SampleRate = _sampleRate });
    }
}
