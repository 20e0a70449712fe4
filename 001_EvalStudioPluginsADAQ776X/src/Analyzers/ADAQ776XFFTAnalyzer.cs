/*
 * Provides the FFT analyzer for the ADAQ776X boards. It adds no computation of its own: all
 * processing comes from CommonFFTAnalyzer. The Result attributes list the named results with their
 * value type, unit and number format, from fundamental and harmonic frequencies and powers to SNR,
 * SFDR, THD and DC power.
 */
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Analyzers.CommonFFT;
using DortaTor.Desktop.Kitana.Analysis.Extensions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;
using DortaTor.Shared.FftAnalysis;
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Parameter;
using CommonFFTAnalyzer = DortaTor.Desktop.Kitana.Analysis.Analyzers.CommonFFT.CommonFFTAnalyzer;
namespace EvalStudio.Plugins.ADAQ776X.Analyzers;

[Result("F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("F1 Power", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
[Result("SNR", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("SNR FS", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("Avg Bin Noise", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("Noise Per Hz", typeof(double), Unit.DecibelsFSPerHertz, NumberFormats.Auto5)]
[Result("SFDR", typeof(double), Unit.Decibels, NumberFormats.Auto5)]
[Result("THD", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
[Result("2F1 Power", typeof(double), Unit.Decibel, NumberFormats.Auto5)]
[Result("2F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("3F1 Power", typeof(double), Unit.Decibel, NumberFormats.Auto5)]
[Result("3F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("4F1 Power", typeof(double), Unit.Decibel, NumberFormats.Auto5)]
[Result("4F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("5F1 Power", typeof(double), Unit.Decibel, NumberFormats.Auto5)]
[Result("5F1 Frequency", typeof(double), Unit.Hertz, NumberFormats.Auto5)]
[Result("DC Power", typeof(double), Unit.DecibelFS, NumberFormats.Auto5)]
public class ADAQ776XFFTAnalyzer : CommonFFTAnalyzer
{
    /// <summary>
    /// The parameterless constructor leaves the base analyzer's default FFT settings in place.
    /// </summary>
    public ADAQ776XFFTAnalyzer()
    {
    }

    /// <summary>
    /// Hands the given FFT settings to the base analyzer unchanged.
    /// </summary>
    public ADAQ776XFFTAnalyzer(FFTSettings settings) : base(settings)
    {
    }
    /// <summary>
    /// The title has a setter, so a caller can rename an instance; its default differs from the
    /// class name.
    /// </summary>
    public override string Title { get; set; } = "CommonFFT";
}
