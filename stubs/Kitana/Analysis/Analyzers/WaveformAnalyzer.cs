// Stand-in for the Kitana host's analysis: time-domain results of a channel's samples.
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Extensions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Analysis.Analyzers;

[Result("Max", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Min", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Range", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Average", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("RMS", typeof(double), Unit.None, NumberFormats.Auto5)]
public class WaveformAnalyzer : AnalyzerBase
{
    public override string Title { get; set; } = "Waveform";

    /// <summary>Max, Min, Range, Average and RMS (DC included) of the raw samples; none when there are none.</summary>
    public override void ProcessData(Channel channel)
    {
        base.ProcessData(channel);
        var data = channel.RawData;
        if (data.Length == 0) return;

        var results = channel.AnalyzedData[Title];
        double max = data.Max(), min = data.Min();
        results.SetResultParameterIfFinite("Max", max);
        results.SetResultParameterIfFinite("Min", min);
        results.SetResultParameterIfFinite("Range", max - min);
        results.SetResultParameterIfFinite("Average", data.Average());
        results.SetResultParameterIfFinite("RMS", Math.Sqrt(data.Sum(x => x * x) / data.Length));
    }
}
