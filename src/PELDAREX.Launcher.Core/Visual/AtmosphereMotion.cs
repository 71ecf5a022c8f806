/*
 * Computes positions for particles that drift across a rectangle and wrap around a travel area
 * padded by EdgeMargin on every side, so they leave one edge fully before re-entering at the
 * opposite one. Calculate moves a point at constant speed with a sine sway. CalculateWindDriven
 * instead scales its speeds by IntegrateWind's closed-form displacement and uses SampleWind's
 * flutter to vary the sway. CalculateFlameGuideWindow turns a life progress into a head and tail
 * pair through SmoothStep. All members are static and keep no state.
 */
namespace PELDAREX.Launcher.Core.Visual;

public readonly record struct AtmospherePoint(double X, double Y);

public readonly record struct WindSample(double Drift, double Lift, double Flutter);

public readonly record struct WindDisplacement(double Drift, double Lift);

public readonly record struct FlameGuideWindow(double Tail, double Head);

public static class AtmosphereMotion
{
    /// <summary>
    /// Padding added on each side of the travel area, so a wrapped point jumps only while it is off
    /// screen.
    /// </summary>
    private const double EdgeMargin = 64.0;

    public static double Wrap(double value, double length)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        if (!double.IsFinite(length) || length <= 0.0) throw new ArgumentOutOfRangeException(nameof(length));
        // C# % keeps the dividend's sign, so negatives are shifted up: Wrap(-10, 100) gives -10 %
        // 100 = -10, then 90.
        var result = value % length;
        return result < 0.0 ? result + length : result;
    }

    public static FlameGuideWindow CalculateFlameGuideWindow(double lifeProgress)
    {
        if (!double.IsFinite(lifeProgress)) throw new ArgumentOutOfRangeException(nameof(lifeProgress));
        // The head rises over progress 0 to 0.48 and the tail over 0.54 to 1, capped at 0.74, so
        // the window never closes; at progress 0.5 the head is 1 and the tail 0.
        var clamped = Math.Clamp(lifeProgress, 0.0, 1.0);
        var visible = SmoothStep(0.0, 0.48, clamped);
        var tail = SmoothStep(0.54, 1.0, clamped) * 0.74;
        return new FlameGuideWindow(tail, visible);
    }

    public static AtmospherePoint Calculate(
        double width,
        double height,
        double seedX,
        double seedY,
        double elapsedSeconds,
        double horizontalSpeed,
        double verticalSpeed,
        double wobbleAmplitude,
        double wobbleFrequency,
        double phase)
    {
        // A non-positive size returns the default point (0, 0) without computing anything.
        if (width <= 0.0 || height <= 0.0) return default;
        var travelWidth = width + EdgeMargin * 2.0;
        var travelHeight = height + EdgeMargin * 2.0;
        var sway = Math.Sin(elapsedSeconds * wobbleFrequency + phase) * wobbleAmplitude;
        var rawX = seedX * travelWidth + elapsedSeconds * horizontalSpeed + sway;
        var rawY = seedY * travelHeight + elapsedSeconds * verticalSpeed;
        var x = Wrap(rawX, travelWidth) - EdgeMargin;
        var bottomY = Wrap(rawY, travelHeight);
        // Flips Y so a growing rawY moves the point upward; bottomY 0 maps to height + 64, the
        // bottom of the padded area.
        var y = height + EdgeMargin - bottomY;
        return new(x, y);
    }

    public static WindSample SampleWind(double elapsedSeconds, double phase, double inertia)
    {
        if (!double.IsFinite(elapsedSeconds) || !double.IsFinite(phase) || !double.IsFinite(inertia)) throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        // Inertia 1 removes turbulence from drift and all flutter; values outside 0 to 1 are
        // clamped.
        var smoothing = 1.0 - Math.Clamp(inertia, 0.0, 1.0);
        var steady = Math.Sin(elapsedSeconds * 0.34 + phase);
        var turbulence = Math.Sin(elapsedSeconds * 0.79 + phase * 0.63);
        var gust = Math.Sin(elapsedSeconds * 2.35 + phase * 1.37);
        var drift = 1.15 + steady * 0.28 + turbulence * 0.12 * smoothing;
        var lift = 0.64 + steady * 0.08 - turbulence * 0.045;
        var flutter = gust * smoothing;
        return new(drift, lift, flutter);
    }

    public static WindDisplacement IntegrateWind(double elapsedSeconds, double phase, double inertia)
    {
        if (!double.IsFinite(elapsedSeconds) || !double.IsFinite(phase) || !double.IsFinite(inertia)) throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        var smoothing = 1.0 - Math.Clamp(inertia, 0.0, 1.0);
        // Each term is the exact integral of the matching SampleWind sine, since the integral of
        // sin(a t + p) from 0 to T is (cos p - cos(a T + p)) / a; at elapsedSeconds 0 both
        // components are 0.
        var steadyCoefficient = 0.28 / 0.34;
        var turbulenceCoefficient = 0.12 * smoothing / 0.79;
        var steadyStart = Math.Cos(phase);
        var steadyEnd = Math.Cos(elapsedSeconds * 0.34 + phase);
        var turbulencePhase = phase * 0.63;
        var turbulenceStart = Math.Cos(turbulencePhase);
        var turbulenceEnd = Math.Cos(elapsedSeconds * 0.79 + turbulencePhase);
        var drift = elapsedSeconds * 1.15 + steadyCoefficient * (steadyStart - steadyEnd) + turbulenceCoefficient * (turbulenceStart - turbulenceEnd);
        var lift = elapsedSeconds * 0.64 + 0.08 / 0.34 * (steadyStart - steadyEnd) - (0.045 / 0.79) * (turbulenceStart - turbulenceEnd);
        return new(drift, lift);
    }

    public static AtmospherePoint CalculateWindDriven(double width, double height, double seedX, double seedY, double elapsedSeconds, double horizontalSpeed, double verticalSpeed, double wobbleAmplitude, double wobbleFrequency, double phase, double inertia)
    {
        if (width <= 0.0 || height <= 0.0) return default;
        var displacement = IntegrateWind(elapsedSeconds, phase, inertia);
        var wind = SampleWind(elapsedSeconds, phase, inertia);
        var travelWidth = width + EdgeMargin * 2.0;
        var travelHeight = height + EdgeMargin * 2.0;
        // The sway amplitude ranges from 0.45 to 1.0 times wobbleAmplitude as the flutter
        // magnitude goes from 0 to 1.
        var sway = Math.Sin(elapsedSeconds * wobbleFrequency + phase) * wobbleAmplitude * (0.45 + Math.Abs(wind.Flutter) * 0.55);
        // Speeds multiply the integrated wind, so with base drift 1.15 a horizontalSpeed of 10
        // averages about 11.5 units per second.
        var rawX = seedX * travelWidth + horizontalSpeed * displacement.Drift + sway;
        var rawY = seedY * travelHeight + verticalSpeed * displacement.Lift;
        var x = Wrap(rawX, travelWidth) - EdgeMargin;
        var bottomY = Wrap(rawY, travelHeight);
        return new(x, height + EdgeMargin - bottomY);
    }

    private static double SmoothStep(double edge0, double edge1, double value)
    {
        // edge0 and edge1 must differ, or the division yields NaN or infinity.
        var unit = Math.Clamp((value - edge0) / (edge1 - edge0), 0.0, 1.0);
        return unit * unit * (3.0 - 2.0 * unit);
    }
}
