namespace evderix.Mimic.Logic;

// Fades the neutral weight out and the expression weight in, both on a 0..100 scale.
// Mix is the expression's share of the total weight.
public sealed class ExpressionFade
{
    public const float WeightRate = 5f;

    private const float Full = 100f;

    public float NeutralWeight { get; private set; } = Full;
    public float ExpressionWeight { get; private set; }

    /// <summary>
    /// Both weights move by the same factor toward totals of 0 and 100, so their sum stays 100 and
    /// Mix equals ExpressionWeight/100.
    /// </summary>
    public float Mix
    {
        get
        {
            var total = NeutralWeight + ExpressionWeight;
            return total > 0f ? ExpressionWeight / total : 0f;
        }
    }

    // Returns the new mix. The factor is clamped to 0..1.
    public float Step(float deltaTime)
    {
        // Clamping stops a long frame from overshooting. A dt of 0.1 gives a factor of 0.5, taking
        // the weights to 50/50 and Mix to 0.5. Any dt of 0.2 or more jumps straight to full
        // expression.
        var factor = deltaTime * WeightRate;
        if (factor < 0f)
            factor = 0f;
        else if (factor > 1f)
            factor = 1f;

        NeutralWeight += (0f - NeutralWeight) * factor;
        ExpressionWeight += (Full - ExpressionWeight) * factor;
        return Mix;
    }
}
