using System.Text.Json;
using Avalonia.Controls;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.DiagramViewer.ViewModels;
using DortaTor.DiagramViewer.Views;
using Splat;

namespace DortaTor.EvalStudioDiagramViewer.Plugin;

/// <summary>
/// The diagram tab: shows the file named by OptionalArguments[0] (a configured diagram, or an .svg
/// shown as an Svg element), found in the folder of the plugin whose node holds this one. The
/// parameters of the nodes above it are bound as "{node title}.{parameter id}"; the file's virtual
/// parameters as "Virtual.{name}".
/// </summary>
public class DiagramNode : ObjectNode
{
    public override string Title { get; set; } = "Diagram";

    public DiagramViewModel ViewModel { get; } = new();
    public Dictionary<string, IParameter> Parameters { get; } = [];
    public LoadResult? Result { get; private set; }
    /// <summary>The diagram, or the message of why the file was refused.</summary>
    public Control? View { get; private set; }
    public string? Error { get; private set; }

    public override async Task InitializeNodeAsync()
    {
        await base.InitializeNodeAsync();
        var fileName = OptionalArguments?.FirstOrDefault() as string;
        try
        {
            List<IObjectNode> ancestors = [];
            for (var node = Parent; node is not null; node = node.Parent)
                ancestors.Add(node);
            foreach (var node in ancestors.OfType<IContainsParameterCollection>())
                foreach (var parameter in node.Parameters)
                    Parameters.TryAdd($"{((IObjectNode)node).Title}.{parameter.UniqueId}", parameter);

            // The plugin's folder is the folder of the assembly of a node above this one, nearest first.
            var path = ancestors.Select(n => Path.GetDirectoryName(n.GetType().Assembly.Location))
                .Append(AppContext.BaseDirectory)
                .Select(folder => Path.Combine(folder ?? "", fileName ?? throw new NotSupportedException($"{Title} names no diagram file")))
                .FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException($"Diagram file {fileName} was not found in the plugin's folder", fileName);

            Result = new DiagramLoader().Load(ViewModel, ConfiguredDiagramFile.Read(path), Parameters);
            View = new DiagramView { DataContext = ViewModel };
        }
        catch (Exception e) when (e is IOException or NotSupportedException or JsonException or KeyNotFoundException)
        {
            Error = e.Message;
            View = new TextBlock { Text = e.Message };
            this.Log().Error(e, $"{Title}: diagram {fileName} refused");
        }
    }

    protected override void DoDispose()
    {
        // Ends the bindings to the parameters.
        foreach (var attribute in Result?.Elements.Values.SelectMany(e => e.Attributes.Values) ?? [])
            attribute.Dispose();
        base.DoDispose();
    }
}
