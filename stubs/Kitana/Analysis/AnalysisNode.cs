// Stand-in for the Kitana host's analysis: the node that captures channels through a data provider and runs analyzers.
using DortaTor.Desktop.Kitana.Analysis;
using DortaTor.Desktop.Kitana.Analysis.AnalyzerResults;
using DortaTor.Desktop.Kitana.Analysis.Analyzers;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.Plugin.Common.Analysis;

/// <summary>One analyzer's results for one channel.</summary>
public record AnalysisResult(Channel Channel, AnalyzerBase Analyzer, AnalyzerResultCollection Values);

/// <summary>
/// Holds a data provider, its analyzers and the channels they work on. <see cref="CaptureAsync"/> has the
/// provider fill the channels (each sized by the provider's sample count), then runs every analyzer on each
/// channel that got samples; the results stay
/// in each channel's AnalyzedData and are listed in <see cref="Results"/> until the next capture.
/// Its parameters are the data provider's capture settings.
/// </summary>
public class AnalysisNode : ObjectNode, IContainsParameterCollection
{
    private IEnumerable<Channel> channels = [];

    public AnalysisNode(DataProviderBase dataProvider, IEnumerable<AnalyzerBase> analyzers, IEnumerable<Channel> channels)
    {
        DataProvider = dataProvider;
        Analyzers = analyzers.ToList();
        Channels = channels;
    }

    public override string Title { get; set; } = "Analysis";

    public DataProviderBase DataProvider { get; }

    public IReadOnlyList<AnalyzerBase> Analyzers { get; }

    /// <summary>The channels captured; the data provider is given the same ones.</summary>
    public IEnumerable<Channel> Channels
    {
        get => channels;
        set
        {
            channels = value;
            DataProvider.Channels = value;
        }
    }

    public IReadOnlyList<AnalysisResult> Results { get; private set; } = [];

    public IParameterCollection Parameters => DataProvider.Parameters;

    /// <summary>A provider made without a parent (by [Analysis]) gets the node this one is added to.</summary>
    protected override Task DoLoadAsync()
    {
        if (DataProvider.Parent == null && Parent != null) DataProvider.Parent = Parent;
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<AnalysisResult>> CaptureAsync()
    {
        var captured = Channels.ToArray();
        // Each channel is sized by the provider's configured sample count, where it has one.
        var sampleCount = DataProvider.Parameters.TryGetParameter("samplecountperchannel", out var count) ? count as IParameter<int> : null;
        foreach (var channel in captured)
        {
            if (sampleCount != null) channel.SampleCount = sampleCount.SoftwareValue;
            channel.HasSamples = false;
            channel.AnalyzedData.Clear();
        }

        await DataProvider.CaptureDataAsync(captured);

        var results = new List<AnalysisResult>();
        foreach (var channel in captured.Where(c => c.HasSamples))
        {
            foreach (var analyzer in Analyzers)
            {
                analyzer.ProcessData(channel);
                results.Add(new AnalysisResult(channel, analyzer, channel.AnalyzedData[analyzer.Title]));
            }
        }
        return Results = results;
    }

    /// <summary>Ends a continuous capture: the provider releases what it holds for capturing.</summary>
    public Task StopCaptureAsync() => DataProvider.StopContinuousCaptureAsync(Channels);
}
