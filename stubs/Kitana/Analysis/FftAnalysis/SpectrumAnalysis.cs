// Stand-in for the Kitana host's analysis: single- and two-tone FFT analysis of a sampled signal, with FftSharp.
using System.Numerics;
using FftSharp;

namespace DortaTor.Shared.FftAnalysis;

public static class SpectrumAnalysis
{
    /// <summary>
    /// One-sided power spectrum of the windowed samples, scaled so that summing the bins of a tone gives
    /// its mean-square power (a sine of amplitude A gives A²/2) and white noise of variance σ² sums to σ².
    /// Any length: powers of two go to FFT, others to Bluestein's algorithm.
    /// </summary>
    public static double[] PowerSpectrum(double[] samples, WindowType window)
    {
        int n = samples.Length;
        var weights = window switch
        {
            WindowType.Rectangular => Enumerable.Repeat(1.0, n).ToArray(),
            // Four-term Blackman-Harris (sidelobes below -92 dB), which FftSharp does not offer.
            WindowType.BlackmanHarris => Enumerable.Range(0, n).Select(i => 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * i / n)
                + 0.14128 * Math.Cos(4 * Math.PI * i / n) - 0.01168 * Math.Cos(6 * Math.PI * i / n)).ToArray(),
            _ => CreateWindow(window).Create(n, false),
        };
        var windowed = samples.Select((x, i) => new Complex(x * weights[i], 0)).ToArray();
        if ((n & (n - 1)) == 0)
            FFT.Forward(windowed);
        else
            Bluestein.Forward(windowed);

        double norm = n * weights.Sum(w => w * w);
        var power = new double[n / 2 + 1];
        for (int k = 0; k < power.Length; k++)
        {
            var p = windowed[k].Magnitude * windowed[k].Magnitude / norm;
            power[k] = (k == 0 || 2 * k == n) ? p : 2 * p;
        }
        return power;
    }

    private static IWindow CreateWindow(WindowType window) => window switch
    {
        WindowType.Hanning => new FftSharp.Windows.Hanning(),
        WindowType.Hamming => new FftSharp.Windows.Hamming(),
        WindowType.FlatTop => new FftSharp.Windows.FlatTop(),
        _ => new FftSharp.Windows.Blackman(),
    };

    /// <summary>
    /// The results of the analysis by name: F1 Frequency and Power, SNR, SNR FS, Avg Bin Noise, Noise Per Hz,
    /// SFDR, THD, hF1 Power and Frequency for h = 2..NumberOfHarmonics, DC Power. Ratios (SNR, SFDR, THD)
    /// are relative to F1; a value that cannot be had (e.g. SNR FS without Resolution) is NaN.
    /// Empty when there are too few samples to hold DC and a tone.
    /// </summary>
    public static Dictionary<string, double> Analyze(double[] samples, double sampleRateHz, FFTSettings settings)
    {
        var results = new Dictionary<string, double>();
        int n = samples.Length;
        if (n / 2 <= settings.DcBins + 1) return results;

        var power = PowerSpectrum(samples, settings.Window);
        int last = power.Length - 1;
        double binHz = sampleRateHz / n;
        double fullScale = settings.Resolution > 0 ? Math.Pow(2, 2 * (settings.Resolution - 1)) / 2 : double.NaN;
        double reference = settings.PreferFullScalePower && settings.Resolution > 0 ? fullScale : 1;
        double Db(double ratio) => 10 * Math.Log10(ratio);

        // Bins already given to DC or a tone are not counted again.
        var used = new bool[power.Length];
        double Take(int center, int halfWidth)
        {
            double sum = 0;
            for (int k = Math.Max(0, center - halfWidth); k <= Math.Min(last, center + halfWidth); k++)
            {
                if (used[k]) continue;
                used[k] = true;
                sum += power[k];
            }
            return sum;
        }
        int PeakNear(int center, int halfWidth)
        {
            int from = Math.Max(settings.DcBins + 1, center - halfWidth), to = Math.Min(last, center + halfWidth), best = Math.Clamp(center, from, to);
            for (int k = from; k <= to; k++) if (power[k] > power[best]) best = k;
            return best;
        }
        int BinOf(double hz) => (int)Math.Round(hz / binHz);

        double dc = Take(0, settings.DcBins);

        int f1Bin = settings.FundamentalProvider == FundamentalStrategy.FixedFrequency
            ? PeakNear(BinOf(settings.FundamentalHz1), settings.FundamentalBins)
            : PeakNear(settings.DcBins + 1, last);
        // The fundamental's frequency is the power-weighted centre of its bins, finer than one bin.
        double weighted = 0, f1 = 0;
        for (int k = Math.Max(0, f1Bin - settings.FundamentalBins); k <= Math.Min(last, f1Bin + settings.FundamentalBins); k++)
        {
            if (used[k]) continue;
            weighted += k * power[k];
            f1 += power[k];
        }
        double f1Center = weighted / f1;
        f1 = Take(f1Bin, settings.FundamentalBins);
        var fundamentalOrDc = (bool[])used.Clone();

        if (settings.Preset == TonePreset.TwoTone)
            Take(PeakNear(BinOf(settings.FundamentalHz2), settings.FundamentalBins), settings.FundamentalBins);

        double harmonics = 0;
        for (int h = 2; h <= settings.NumberOfHarmonics; h++)
        {
            // The harmonic folds back into the first Nyquist zone.
            double bin = (h * f1Center) % n;
            if (bin > n / 2.0) bin = n - bin;
            double hp = Take((int)Math.Round(bin), settings.HarmonicBins);
            harmonics += hp;
            results[$"{h}F1 Power"] = Db(hp / reference);
            results[$"{h}F1 Frequency"] = bin * binHz;
        }

        var noiseBins = Enumerable.Range(0, power.Length).Where(k => !used[k]).ToArray();
        double averageNoise = noiseBins.Length > 0 ? noiseBins.Average(k => power[k]) : double.NaN;
        double noise = averageNoise * (last - settings.DcBins);

        // The worst spur is the highest bin outside DC and the fundamental, harmonics included.
        var spurBins = Enumerable.Range(0, power.Length).Where(k => !fundamentalOrDc[k]).ToArray();
        double spur = double.NaN;
        if (spurBins.Length > 0)
        {
            int spurBin = spurBins.MaxBy(k => power[k]);
            spur = Enumerable.Range(spurBin - settings.WorstOtherBins, 2 * settings.WorstOtherBins + 1)
                .Where(k => k >= 0 && k <= last && !fundamentalOrDc[k]).Sum(k => power[k]);
        }

        results["F1 Frequency"] = f1Center * binHz;
        results["F1 Power"] = Db(f1 / reference);
        results["SNR"] = Db(f1 / noise);
        results["SNR FS"] = Db(fullScale / noise);
        results["Avg Bin Noise"] = Db(averageNoise / reference);
        results["Noise Per Hz"] = Db(averageNoise / binHz / reference);
        results["SFDR"] = Db(f1 / spur);
        results["THD"] = Db(harmonics / f1);
        results["DC Power"] = Db(dc / reference);
        return results;
    }
}
