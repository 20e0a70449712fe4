// Stand-in for the Kitana host's analysis: the base of the analyzers an analysis node runs on each channel.
using System.Reflection;
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;

namespace DortaTor.Desktop.Kitana.Analysis.Analyzers;

public abstract class AnalyzerBase
{
    /// <summary>Key of this analyzer's results in Channel.AnalyzedData.</summary>
    public abstract string Title { get; set; }

    /// <summary>The [Result] declarations of this class and its bases; a derived class's declaration of a name wins.</summary>
    public IReadOnlyList<ResultAttribute> DeclaredResults
    {
        get
        {
            var declared = new List<ResultAttribute>();
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                declared.AddRange(type.GetCustomAttributes<ResultAttribute>(false).Where(r => declared.All(d => d.Name != r.Name)));
            }
            return declared;
        }
    }

    /// <summary>Starts this analyzer's results for the channel afresh: every declared result without a value.</summary>
    public virtual void ProcessData(Channel channel)
    {
        channel.AnalyzedData[Title] = new AnalyzerResultCollection(DeclaredResults);
    }
}
