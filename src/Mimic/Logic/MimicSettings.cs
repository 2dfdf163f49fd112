namespace evderix.Mimic.Logic;

// Central settings class.
public sealed class MimicSettings
{
    /// <summary>
    /// A single shared instance. Cutters and rules hold the object they were given, so replacing
    /// Current does not reach them.
    /// </summary>
    public static MimicSettings Current { get; set; } = new();

    public bool Enabled { get; set; } = true;

    public bool DebugImitateSelf { get; set; }

    // Once the level has been running this long.
    public float LevelSecondsBeforeSpawn { get; set; } = 300f;

    // "alone": nobody else within AloneRadius, held for AloneSeconds.
    public float AloneRadius { get; set; } = 15f;
    public float AloneSeconds { get; set; } = 10f;

    public float ColleagueMinDistance { get; set; } = 20f;

    /// <summary>
    /// The spawn point is between these distances from the victim.
    /// </summary>
    public float SpawnMinDistance { get; set; } = 10f;
    public float SpawnMaxDistance { get; set; } = 18f;

    // The chase between phrases: close enough to be a companion for the next line, never a threat.
    public float KeepMinDistance { get; set; } = 5f;
    public float KeepMaxDistance { get; set; } = 12f;

    /// <summary>
    /// Seconds between phrases, drawn from this range.
    /// </summary>
    public float PhraseIntervalMin { get; set; } = 8f;
    public float PhraseIntervalMax { get; set; } = 15f;

    // Staying inside this for NearSecondsToWarn triggers the warning.
    public float NearRadius { get; set; } = 4f;
    public float NearSecondsToWarn { get; set; } = 6f;

    // Stepping back out of the radius keeps the elapsed time for this long before the count resets.
    public float NearResetGrace { get; set; } = 1f;

    // Getting out of reach during this window is the escape.
    public float WarningSeconds { get; set; } = 1f;

    // A strike needs the victim strictly under this distance when the warning ends.
    public float AttackReach { get; set; } = 6f;
    public int AttackDamage { get; set; } = 60;

    // After the mimic leaves, none can spawn for this long.
    public float Cooldown { get; set; } = 240f;

    public float MaxLifetime { get; set; } = 180f;

    // Longest the mimic waits for its own vanish shot; past this it fades regardless.
    public float VanishWaitMax { get; set; } = 10f;

    // Mean absolute mic level above which a frame counts as talking.
    public float TalkThreshold { get; set; } = 0.005f;

    // A phrase ends after this much continuous silence, and no voiced phrase runs past the cap.
    public float PhraseSilenceClose { get; set; } = 0.5f;
    public float PhraseMaxSeconds { get; set; } = 6f;
    /// <summary>
    /// Counts voiced audio only. Trailing silence and pre-roll do not add to it.
    /// </summary>
    public float PhraseMinSeconds { get; set; } = 0.5f;

    // Audio kept ahead of a phrase's first voiced sample, so the cut never starts mid-word.
    public float PhrasePreRoll { get; set; } = 0.25f;

    // Phrases kept per colleague.
    public int PhrasesPerColleague { get; set; } = 8;
}
