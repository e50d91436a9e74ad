using System;

namespace StageSimWASAPI.DSP;

/// <summary>
/// Loudness in LUFS of a 48 kHz stereo signal: K-weighting (a high shelf, then a high pass) per
/// channel, the channels' mean squares summed, over 400 ms (momentary) and 3 s (short-term);
/// integrated is the mean over all 400 ms windows above the -70 LUFS gate. Fed in hops of any
/// size; windows are counted in hops of 20 ms.
/// </summary>
public sealed class LoudnessMeter
{
    // K-weighting coefficients for 48 kHz (b0, b1, b2, a1, a2).
    private static readonly double[] Shelf = { 1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585 };
    private static readonly double[] HighPass = { 1.0, -2.0, 1.0, -1.99004745483398, 0.99007225036621 };

    private readonly double[] state = new double[8]; // two biquads x two channels, two states each
    private readonly double[] hopPower = new double[150];
    private int hops;
    private double gatedSum;
    private long gatedCount;

    public float Momentary { get; private set; } = -70f;
    public float ShortTerm { get; private set; } = -70f;
    public float Integrated { get; private set; } = -70f;

    public void Process(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        double power = 0.0;
        for (int i = 0; i < left.Length; i++)
        {
            double l = Biquad(HighPass, 2, Biquad(Shelf, 0, left[i]));
            double r = Biquad(HighPass, 6, Biquad(Shelf, 4, right[i]));
            power += l * l + r * r;
        }
        hopPower[hops++ % hopPower.Length] = power / Math.Max(1, left.Length);

        double momentary = Mean(20), shortTerm = Mean(150);
        Momentary = Lufs(momentary);
        ShortTerm = Lufs(shortTerm);
        if (Momentary > -70f)
        {
            gatedSum += momentary;
            gatedCount++;
        }
        Integrated = gatedCount > 0 ? Lufs(gatedSum / gatedCount) : -70f;
    }

    private double Mean(int count)
    {
        int n = Math.Min(count, hops);
        double sum = 0.0;
        for (int i = 1; i <= n; i++) sum += hopPower[(hops - i) % hopPower.Length];
        return n > 0 ? sum / n : 0.0;
    }

    private static float Lufs(double power) => Math.Max(-70f, (float)(-0.691 + 10.0 * Math.Log10(power + 1e-12)));

    /// <summary>Direct form II transposed; s indexes this filter's two states.</summary>
    private double Biquad(double[] c, int s, double x)
    {
        double y = c[0] * x + state[s];
        state[s] = c[1] * x - c[3] * y + state[s + 1];
        state[s + 1] = c[2] * x - c[4] * y;
        return y;
    }
}
