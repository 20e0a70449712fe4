// Stand-in for the Kitana host's analysis: units, number formats and code formats of analysis results.
namespace DortaTor.Desktop.Toolbox.Enumerations.Numerics
{
    public enum Unit
    {
        None,
        Hertz,
        Decibel,
        Decibels,
        DecibelFS,
        DecibelsFSPerHertz,
    }

    public enum NumberFormats
    {
        /// <summary>Five significant digits.</summary>
        Auto5,
        /// <summary>Volts to the microvolt.</summary>
        OscilloscopeVoltage,
    }
}

namespace DortaTor.Desktop.Kitana.Analysis.Enumerations
{
    /// <summary>How a converter's raw codes encode signed values.</summary>
    public enum BinaryNumberFormat
    {
        TwosComplement,
    }
}
