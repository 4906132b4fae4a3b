namespace Ixrito.Chat.Application;

/// <summary>
/// One recorded take: mono 16-bit PCM samples at <paramref name="SampleRate"/> samples a second.
/// </summary>
public sealed record AudioClip(short[] Samples, int SampleRate)
{
    /// <summary>How long the take lasts.</summary>
    public TimeSpan Duration => SampleRate <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds((double)Samples.Length / SampleRate);

    /// <summary>The root-mean-square level of the samples, on the 16-bit scale (0 for an empty take).</summary>
    public double Rms
    {
        get
        {
            if (Samples.Length == 0) return 0;
            double sum = 0;
            foreach (var s in Samples) sum += (double)s * s;
            return Math.Sqrt(sum / Samples.Length);
        }
    }
}
