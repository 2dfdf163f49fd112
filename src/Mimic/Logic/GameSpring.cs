using System;

namespace evderix.Mimic.Logic;

// A damped spring. The walk's head motion, arm swing and the attack's wind/spike/recover run
// through this instead of being eased linearly: spring output settles in an overshoot-and-settle
// curve rather than a straight line, which is what reads as physical. It is kept pure so it can
// run without the engine.
public sealed class GameSpring
{
    public float Damping { get; }
    public float Speed { get; }

    public float Position { get; private set; }
    public float Velocity { get; private set; }

    public GameSpring(float damping, float speed, float position = 0f)
    {
        Damping = damping;
        Speed = speed;
        Position = position;
    }

    public void AddVelocity(float velocity) => Velocity += velocity;

    // Advances toward target and returns the new position. Velocity carries over, so retargeting
    // without clearing it overshoots.
    public float Step(float target, float deltaTime)
    {
        Solve(Position - target, Velocity, deltaTime, Damping, Speed,
            out var nextPosition, out var nextVelocity);
        Velocity = nextVelocity;
        // Solve works in offset from the target, so the result is shifted back.
        Position = target + nextPosition;
        return Position;
    }

    // The closed-form solution to the damped-spring ODE.
    private static void Solve(float x0, float v0, float t,
        float criticality, float frequency, out float x, out float v)
    {
        // Negative damping is treated as 0 and a non-positive speed as 1, so the exponentials
        // never grow.
        if (criticality < 0f)
            criticality = 0f;
        if (frequency <= 0f)
            frequency = 1f;

        // Only exactly 1 takes this branch. Other values go to the under- or overdamped forms.
        if (criticality == 1f)
        {
            // Critically damped: the spring reaches target in the shortest time with no overshoot.
            var frequencyTime = frequency * t;
            var exponential = (float)Math.Exp(-frequencyTime);
            var velocityTime = v0 + frequency * x0;
            x = exponential * (x0 + velocityTime * t);
            v = exponential * (velocityTime * (1f - frequencyTime) - frequency * x0);
            return;
        }

        if (criticality < 1f)
        {
            // Underdamped: overshoots and settles.
            var dampedFrequency = frequency * (float)Math.Sqrt(1f - criticality * criticality);
            // Alpha is the decay rate of the envelope. dampedFrequency is the oscillation rate,
            // which is below Speed whenever damping is above 0.
            var alpha = criticality * frequency;
            var constant = 1f / dampedFrequency * (alpha * x0 + v0);
            var exponential = (float)Math.Exp(-alpha * t);
            var cosine = (float)Math.Cos(dampedFrequency * t);
            var sine = (float)Math.Sin(dampedFrequency * t);
            x = exponential * (x0 * cosine + constant * sine);
            v = exponential * (cosine * (constant * dampedFrequency - alpha * x0)
                - sine * (x0 * dampedFrequency + constant * alpha));
            return;
        }

        // Overdamped: crawls back.
        var r = (float)Math.Sqrt(criticality * criticality - 1f);
        var valueA = frequency * (r - criticality);
        var valueB = -frequency * (r + criticality);
        var constantA = (valueA * x0 - v0) / (valueA - valueB);
        var part1 = (x0 - constantA) * (float)Math.Exp(valueA * t);
        var part2 = constantA * (float)Math.Exp(valueB * t);
        x = part1 + part2;
        v = valueA * part1 + valueB * part2;
    }
}
