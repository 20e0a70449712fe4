// Stand-in for the Kitana host's analysis: the FFT analyzer, computing its results with SpectrumAnalysis (FftSharp).
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Extensions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;
using DortaTor.Shared.FftAnalysis;

namespace DortaTor.Desktop.Kitana.Analysis.Analyzers.CommonFFT;

[Result("F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("F1 Power", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
[Result("SNR", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("SFDR", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("THD", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
[Result("DC Power", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
public class CommonFFTAnalyzer : AnalyzerBase
{
    public CommonFFTAnalyzer() : this(new FFTSettings())
    {
    }

    public CommonFFTAnalyzer(FFTSettings settings)
    {
        Settings = settings;
    }

    public override string Title { get; set; } = "FFT";

    /// <summary>Read at each capture, so a change applies to the next one.</summary>
    public FFTSettings Settings { get; }

    /// <summary>
    /// The spectrum results of the raw samples at the channel's sample rate (bins when it is not known);
    /// the declared ones are listed, others the analysis gives are added.
    /// </summary>
    public override void ProcessData(Channel channel)
    {
        base.ProcessData(channel);
        var sampleRateHz = channel.SampleFrequencyHz > 0 ? channel.SampleFrequencyHz : channel.RawData.Length;
        var results = channel.AnalyzedData[Title];
        foreach (var (name, value) in SpectrumAnalysis.Analyze(channel.RawData, sampleRateHz, Settings))
        {
            results.SetResultParameterIfFinite(name, value);
        }
    }
}
