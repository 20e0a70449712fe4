// Stand-in for the Kitana host's system builder: from a board id to the loaded plugin's device node class and its child nodes.
using System.Reflection;
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.EvalSystem;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Common;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using Splat;

namespace DortaTor.Desktop.Kitana.Hardware;

public class SimpleSystemBuilder : ISystemBuilder, IEnableLogger
{
    private string? controllerCompatibility;

    /// <summary>The controller's hardware id and type are not needed to build its systems.</summary>
    public SimpleSystemBuilder(string? hardwareId, Type controllerType)
    {
    }

    private static PluginManager Plugins => Locator.Current.GetService<PluginManager>()
        ?? throw new InvalidOperationException("No plugin manager is registered.");

    public void SetControllerCompatibility(string carrier) => controllerCompatibility = carrier;

    public Task<EvalSystemInfo?> BuildSystemInfoAsync(IReadOnlyList<string> boardIds)
    {
        foreach (var plugin in Plugins.Plugins)
        {
            foreach (var type in PluginManager.NodeTypes(plugin))
            {
                var board = type.GetCustomAttributes<EvalBoardIdAttribute>().FirstOrDefault(a => boardIds.Contains(a.Id));
                if (board == null) continue;
                return Task.FromResult<EvalSystemInfo?>(new EvalSystemInfo(
                    [new ExtensionMetadata { Contract = type.GetContract(), DisplayName = board.Name, Name = type.Name }])
                {
                    Title = board.Name,
                    Metadata = plugin.Metadata,
                    ControllerCompatibility = controllerCompatibility,
                });
            }
        }

        this.Log().Info($"No loaded plugin knows board {string.Join(", ", boardIds)}.");
        return Task.FromResult<EvalSystemInfo?>(new UnknownEvalSystemInfo(string.Join(" ", boardIds)) { ControllerCompatibility = controllerCompatibility });
    }

    public Task<EvalSystem.EvalSystem?> BuildSystemAsync(EvalSystemInfo info)
    {
        var nodes = new List<ObjectNode>();
        foreach (var extension in info.Extensions)
        {
            var found = Plugins.Plugins
                .SelectMany(p => PluginManager.NodeTypes(p).Select(t => (Plugin: p, Type: t)))
                .FirstOrDefault(x => x.Type.GetContract() == extension.Contract);
            if (found.Type == null)
            {
                this.Log().Warn($"No loaded plugin has node type {extension.Contract}.");
                return Task.FromResult<EvalSystem.EvalSystem?>(null);
            }
            info.Metadata ??= found.Plugin.Metadata;
            nodes.Add(CreateNode(found.Type));
        }
        return Task.FromResult<EvalSystem.EvalSystem?>(new EvalSystem.EvalSystem(info, null, nodes));
    }

    /// <summary>Creates a node of the type with, as children, the nodes its extension attributes name (in their order).</summary>
    public static ObjectNode CreateNode(Type nodeType)
    {
        var node = (ObjectNode)Activator.CreateInstance(nodeType)!;
        foreach (var attribute in nodeType.GetCustomAttributes<ExtensionAttribute>(true))
        {
            node.AddChildrenAsync(attribute.CreateNode()).GetAwaiter().GetResult();
        }
        return node;
    }
}
