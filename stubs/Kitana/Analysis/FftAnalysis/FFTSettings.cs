// Stand-in for the Kitana host's analysis: the settings of an FFT analysis.
namespace DortaTor.Shared.FftAnalysis;

public enum WindowType
{
    Rectangular,
    Hanning,
    Hamming,
    Blackman,
    FlatTop,
    BlackmanHarris,
}

/// <summary>The input the analysis expects: one tone, or two (the second is then left out of the noise).</summary>
public enum TonePreset
{
    SingleTone,
    TwoTone,
}

/// <summary>How the fundamental is found: the highest bin above DC, or the bin nearest FundamentalHz1.</summary>
public enum FundamentalStrategy
{
    HighestPeak,
    FixedFrequency,
}

public class FFTSettings
{
    /// <summary>Powers in dB relative to a full-scale sine (needs Resolution), else relative to one code squared.</summary>
    public bool PreferFullScalePower { get; set; } = true;
    public TonePreset Preset { get; set; } = TonePreset.SingleTone;
    public FundamentalStrategy FundamentalProvider { get; set; } = FundamentalStrategy.HighestPeak;
    public WindowType Window { get; set; } = WindowType.BlackmanHarris;
    /// <summary>Harmonics 2 up to this one are measured.</summary>
    public int NumberOfHarmonics { get; set; } = 5;
    /// <summary>Bins on each side of a peak that count as its power.</summary>
    public int FundamentalBins { get; set; } = 5;
    public int HarmonicBins { get; set; } = 3;
    /// <summary>Bins from 0 up that count as DC.</summary>
    public int DcBins { get; set; } = 5;
    public int WorstOtherBins { get; set; } = 3;
    public double FundamentalHz1 { get; set; }
    public double FundamentalHz2 { get; set; }
    /// <summary>Bits per sample of the converter; a full-scale sine has amplitude 2^(Resolution-1) codes.</summary>
    public int Resolution { get; set; }
}
