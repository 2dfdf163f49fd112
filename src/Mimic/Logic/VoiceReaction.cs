namespace evderix.Mimic.Logic;

public enum VoiceReactionChange
{
    None,
    Started,
    Ended,
    Cancelled
}

// While the victim talks, the monster looks at her. This decides when that look starts and ends.
public sealed class VoiceReaction
{
    // Farther than this the monster could not have heard the victim.
    public const float HearingDistance = 15f;

    // Short pauses between words keep the look; this much silence ends it.
    public const float SilenceToEnd = 0.5f;

    private float _silence;

    public bool Active { get; private set; }

    // candidate  false while the victim may not be reacted to (not the local player, an attack
    //            or a vanish under way).
    public VoiceReactionChange Tick(float deltaTime, bool talking, float distance, bool candidate)
    {
        var inHearing = distance <= HearingDistance;

        if (!Active)
        {
            if (!candidate || !talking || !inHearing)
                return VoiceReactionChange.None;
            Active = true;
            _silence = 0f;
            return VoiceReactionChange.Started;
        }

        if (!candidate || !inHearing)
        {
            Active = false;
            return VoiceReactionChange.Cancelled;
        }

        if (talking)
        {
            _silence = 0f;
            return VoiceReactionChange.None;
        }

        _silence += deltaTime;
        if (_silence < SilenceToEnd)
            return VoiceReactionChange.None;
        Active = false;
        return VoiceReactionChange.Ended;
    }
}
