// Stand-in for the Kitana host's analysis: the channels a data provider fills and analyzers read.
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;

namespace DortaTor.Desktop.Kitana.Analysis;

/// <summary>
/// One captured signal. A data provider writes raw codes into <see cref="Samples"/> (the first
/// <see cref="SampleCount"/> of them count) and sets <see cref="HasSamples"/>; each analyzer reads
/// <see cref="RawData"/> and keeps its results in <see cref="AnalyzedData"/> under its Title.
/// </summary>
public class Channel : IDisposable
{
    private int sampleCount;
    private bool disposed;

    public string Name { get; set; } = string.Empty;
    public int Index { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>Bits per sample of the converter behind the channel.</summary>
    public int Resolution { get; set; }
    public double SampleFrequencyHz { get; set; }

    /// <summary>How many samples a capture puts in the channel; Samples grows to hold them.</summary>
    public int SampleCount
    {
        get => sampleCount;
        set
        {
            sampleCount = value;
            if (Samples.Length < value) Samples = new double[value];
        }
    }

    public double[] Samples { get; private set; } = [];
    public bool HasSamples { get; set; }

    /// <summary>The captured samples, or none before a capture.</summary>
    public double[] RawData => HasSamples ? Samples[..Math.Min(SampleCount, Samples.Length)] : [];

    /// <summary>Results of the last capture, keyed by analyzer Title.</summary>
    public Dictionary<string, AnalyzerResultCollection> AnalyzedData { get; } = new();

    public override string ToString() => string.IsNullOrEmpty(Name) ? $"Channel {Index}" : Name;

    protected virtual void DoDispose()
    {
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        DoDispose();
    }
}

/// <summary>How a channel's raw codes map to its unit: value = code × ConversionFactor.</summary>
public record ChannelDataMap(double ConversionFactor = 1);

/// <summary>A channel whose codes carry a conversion to a physical value.</summary>
public class GenericChannel : Channel
{
    public ChannelDataMap DataMap { get; private set; } = new();

    public void UpdateDataMap(ChannelDataMap dataMap) => DataMap = dataMap;
}
