// Stand-in for the Kitana host's analysis: [Analysis] on a device node class names the analysis node the host adds to it.
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Analysis.Analyzers;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

namespace DortaTor.Desktop.Kitana.Plugin.Common.Analysis;

/// <summary>
/// The host adds an <see cref="AnalysisNode"/> titled <paramref name="title"/>: a new data provider of the given
/// type (its Parent becomes the device node when the analysis node is loaded), a new analyzer of each type, and
/// no channels until the device node gives them.
/// </summary>
public class AnalysisAttribute : ExtensionAttribute
{
    public AnalysisAttribute(string title, Type dataProviderType, Type[] analyzerTypes, string[] arguments)
        : base(typeof(AnalysisNode), title)
    {
        DataProviderType = dataProviderType;
        AnalyzerTypes = analyzerTypes;
        Arguments = arguments;
    }

    public Type DataProviderType { get; }
    public Type[] AnalyzerTypes { get; }

    public override ObjectNode CreateNode()
    {
        var provider = (DataProviderBase)Activator.CreateInstance(DataProviderType)!;
        var analyzers = AnalyzerTypes.Select(t => (AnalyzerBase)Activator.CreateInstance(t)!);
        return new AnalysisNode(provider, analyzers, []) { Title = Title, OptionalArguments = Arguments };
    }
}
