using System;

namespace evderix.Mimic.Logic;

// A short stretch of a colleague's recorded speech; see PhraseCutter.
public sealed class Phrase
{
    public float[] Samples { get; set; } = Array.Empty<float>();
    public int SampleRate { get; set; }

    /// <summary>
    /// A SampleRate of 0 gives 0 rather than dividing by zero.
    /// </summary>
    public float Seconds => SampleRate > 0 ? Samples.Length / (float)SampleRate : 0;
}
