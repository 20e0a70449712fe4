// Stand-in for the Kitana host's analysis: helpers analyzers use to set their results.
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;

namespace DortaTor.Desktop.Kitana.Analysis.Extensions;

public static class AnalyzerResultExtensions
{
    /// <summary>Sets the result unless the value is NaN or infinite (then it keeps no value).</summary>
    public static void SetResultParameterIfFinite(this AnalyzerResultCollection results, string name, double value)
    {
        if (double.IsFinite(value)) results.Set(name, value);
    }
}
