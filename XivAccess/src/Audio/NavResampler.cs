namespace XivAccess.Audio;

/// Deterministic 147:160 sample-rate converter (for example 44.1 kHz to
/// 48 kHz). All arithmetic uses the exact integer ratio; no rate ratio passes
/// through floating point. History starts zeroed and phase starts at zero,
/// and Reset clears all filter history, phase and pending marks. The filter
/// is a Kaiser-windowed sinc lowpass with a 0.475 cutoff, normalized to unity
/// gain at every phase.
internal sealed class NavResampler
{
    /// <summary>
    /// Up/Down is the output-to-input rate ratio: 48000/44100 reduces to 160/147, so each output
    /// advances the phase by 147 of 160 steps.
    /// </summary>
    internal const int Up = 160, Down = 147;
    /// <summary>
    /// Taps is 2*Half: each output reads 15 samples before its position, the sample at its position
    /// and 16 after it.
    /// </summary>
    private const int Half = 16, Taps = 32;
    private const double Cutoff = 0.475, Beta = 8.0;

    // Indexed [phase*Taps + tap].
    private static readonly float[] Kernel = BuildKernel();

    /// <summary>
    /// Holds one call's input plus at most 31 samples carried over between calls, so input.Length
    /// must not exceed maxInput.
    /// </summary>
    private readonly float[] history;
    private int count, position, phase;
    private readonly List<int> pending = new(4);

    internal NavResampler(int maxInput)
    {
        history = new float[maxInput + Taps];
        Reset();
    }

    /// <summary>
    /// The output span must hold at least this many samples. Example: 441 inputs give 441*160/147 =
    /// 480, plus 2 of slack for phase carry, so 482.
    /// </summary>
    internal static int MaxOutput(int input) => input * Up / Down + 2;

    internal void Reset()
    {
        Array.Clear(history);
        // Fifteen zeros come before the first input sample at index 15, so at phase 0 the first
        // output lands exactly on that sample.
        count = Half - 1;
        position = Half - 1;
        phase = 0;
        pending.Clear();
    }

    internal int Process(ReadOnlySpan<float> input, Span<float> output) =>
        Process(input, output, null, null);

    internal int Process(ReadOnlySpan<float> input, Span<float> output,
                         List<int>? marks, List<int>? marked)
    {
        marked?.Clear();
        if (marks != null)
            foreach (int mark in marks) pending.Add(count + mark);
        input.CopyTo(history.AsSpan(count));
        count += input.Length;
        int produced = 0;
        // The window reaches position+16, so an output waits until that sample exists.
        while (position + Half < count)
        {
            while (pending.Count > 0 && position >= pending[0])
            {
                // The output index recorded is the first output at or after the marked input
                // sample.
                marked?.Add(produced);
                pending.RemoveAt(0);
            }
            int kernel = phase * Taps, start = position - (Half - 1);
            float value = 0f;
            for (int i = 0; i < Taps; i++) value += history[start + i] * Kernel[kernel + i];
            output[produced++] = value;
            phase += Down;
            // Down is less than Up, so position advances at most once per output.
            while (phase >= Up) { phase -= Up; position++; }
        }
        // Keeps the 15 samples before position. After the shift, fewer than 32 samples remain.
        int drop = position - (Half - 1);
        if (drop > 0)
        {
            Array.Copy(history, drop, history, 0, count - drop);
            count -= drop; position -= drop;
            // Pending marks must shift with the history, or they would fire late.
            for (int i = 0; i < pending.Count; i++) pending[i] -= drop;
        }
        return produced;
    }

    // Kaiser-windowed sinc lowpass, one normalized set of taps per phase.
    private static float[] BuildKernel()
    {
        var kernel = new float[Up * Taps];
        double i0 = BesselI0(Beta);
        for (int phase = 0; phase < Up; phase++)
        {
            double delta = phase / (double)Up;
            double sum = 0;
            var buffer = new double[Taps];
            for (int tap = 0; tap < Taps; tap++)
            {
                // This is the distance from this tap's sample to the output instant at position +
                // phase/Up.
                double distance = delta - (tap - (Half - 1));
                double rad = Cutoff * 2 * distance;
                double sinc = Math.Abs(rad) < 1e-12
                    ? 1
                    : Math.Sin(Math.PI * rad) / (Math.PI * rad);
                double position = distance / Half;
                // Taps 16 or more samples away get zero weight. For example, at phase 0 the last
                // tap sits at distance -16.
                double window = Math.Abs(position) >= 1
                    ? 0
                    : BesselI0(Beta * Math.Sqrt(1 - position * position)) / i0;
                buffer[tap] = 2 * Cutoff * sinc * window;
                sum += buffer[tap];
            }
            for (int tap = 0; tap < Taps; tap++)
                kernel[phase * Taps + tap] = (float)(buffer[tap] / sum);
        }
        return kernel;
    }

    // Power series for the modified Bessel function I0, summed to convergence.
    private static double BesselI0(double x)
    {
        double sum = 1, term = 1, half = x / 2;
        for (int k = 1; k < 64; k++)
        {
            // Builds term k = (x/2)^(2k)/(k!)^2 from the previous term.
            term *= half / k * (half / k);
            sum += term;
            // Stops once a term falls below the double resolution of the sum. The loop ends at 64
            // terms in any case.
            if (term < sum * 1e-17) break;
        }
        return sum;
    }
}
