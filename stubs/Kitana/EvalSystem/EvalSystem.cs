// Stand-in for the Kitana host's evaluation systems: what a controller's board is (EvalSystemInfo) and the open node tree for it (EvalSystem).
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.EvalSystem;

/// <summary>Describes a system: the extensions (node types, by contract) its tree is built from.</summary>
public class EvalSystemInfo
{
    public EvalSystemInfo(IEnumerable<ExtensionMetadata> extensions)
    {
        Extensions = extensions.ToList();
    }

    public IReadOnlyList<ExtensionMetadata> Extensions { get; }
    public string? Title { get; set; }
    /// <summary>The plugin whose node types the system is built from.</summary>
    public PluginMetadata? Metadata { get; set; }
    /// <summary>The controller carrier the system was built for (ISystemBuilder.SetControllerCompatibility).</summary>
    public string? ControllerCompatibility { get; set; }
}

/// <summary>A built system: its root nodes and the controller that reaches its board.</summary>
public class EvalSystem
{
    public EvalSystem(EvalSystemInfo info, string? hardwareId, IEnumerable<ObjectNode> nodes)
    {
        Info = info;
        Nodes = nodes.ToList();
        foreach (var node in Nodes) node.System = this;
    }

    public EvalSystemInfo Info { get; }
    public IReadOnlyList<ObjectNode> Nodes { get; }
    public IController? Controller { get; set; }

    /// <summary>Opens the tree on the controller: each root node is loaded and initialized with its children, then the views are built.</summary>
    public async Task OpenAsync(IController controller)
    {
        Controller = controller;
        foreach (var node in Nodes) await node.OpenAsync();
        foreach (var node in Nodes) await node.ViewModelsBuiltAsync();
    }

    public void Close()
    {
        foreach (var node in Nodes) node.Dispose();
    }
}
