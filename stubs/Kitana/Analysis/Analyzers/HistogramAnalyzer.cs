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

    public BinaryNumberFormat Format { get; set; } = BinaryNumberFormat.TwosComplement;

    /// <summary>Hits per code of the last capture.</summary>
    public SortedDictionary<long, int> Counts { get; private set; } = new();

    public override void ProcessData(Channel channel)
    {
        base.ProcessData(channel);
        Counts = new SortedDictionary<long, int>();
        var data = channel.RawData;
        if (data.Length == 0) return;

        var codes = data.Select(x => ToSignedCode((long)Math.Round(x))).ToArray();
        foreach (var code in codes) Counts[code] = Counts.GetValueOrDefault(code) + 1;

        var mean = codes.Average();
        var results = channel.AnalyzedData[Title];
        results.SetResultParameterIfFinite("Min Code", Counts.Keys.First());
        results.SetResultParameterIfFinite("Max Code", Counts.Keys.Last());
        results.SetResultParameterIfFinite("Codes Hit", Counts.Count);
        results.SetResultParameterIfFinite("Mean Code", mean);
        results.SetResultParameterIfFinite("Std Dev", Math.Sqrt(codes.Sum(c => (c - mean) * (c - mean)) / codes.Length));
    }

    /// <summary>A raw unsigned code read in this format, e.g. 16 bits two's complement: 0xFFFF is -1.</summary>
    private long ToSignedCode(long code)
    {
        if (Resolution <= 0 || code < 0) return code;
        var half = 1L << (Resolution - 1);
        return Format == BinaryNumberFormat.TwosComplement
            ? (code >= half ? code - (half << 1) : code)
            : code - half;
    }
}
