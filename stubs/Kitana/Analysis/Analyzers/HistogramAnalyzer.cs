// Stand-in for the Kitana host's analysis: the code histogram of a channel's samples.
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Enumerations;
using DortaTor.Desktop.Kitana.Analysis.Extensions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Analysis.Analyzers;

[Result("Min Code", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Max Code", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Codes Hit", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Mean Code", typeof(double), Unit.None, NumberFormats.Auto5)]
[Result("Std Dev", typeof(double), Unit.None, NumberFormats.Auto5)]
public class HistogramAnalyzer : AnalyzerBase
{
    public override string Title { get; set; } = "Histogram";

    /// <summary>Bits per code; 0 leaves the codes as captured.</summary>
    public int Resolution { get; set; }

    public BinaryNumberFormat Format { get; set; }

    public override void ProcessData(Channel channel)
    {
        base.ProcessData(channel);
        var data = channel.RawData;
        if (data.Length == 0) return;

        var codes = data.Select(x => ToSignedCode((long)Math.Round(x))).ToArray();
        var mean = codes.Average();
        var results = channel.AnalyzedData[Title];
        results.SetResultParameterIfFinite("Min Code", codes.Min());
        results.SetResultParameterIfFinite("Max Code", codes.Max());
        results.SetResultParameterIfFinite("Codes Hit", codes.Distinct().Count());
        results.SetResultParameterIfFinite("Mean Code", mean);
        results.SetResultParameterIfFinite("Std Dev", Math.Sqrt(codes.Sum(c => (c - mean) * (c - mean)) / codes.Length));
    }

    /// <summary>A raw unsigned code read as two's complement, e.g. 16 bits: 0xFFFF is -1.</summary>
    private long ToSignedCode(long code)
    {
        if (Resolution <= 0 || code < 0) return code;
        var half = 1L << (Resolution - 1);
        return code >= half ? code - (half << 1) : code;
    }
}
