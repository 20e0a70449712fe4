// Stand-in for the Kitana host's plugin manager: loads and unloads plugins and starts their startup extensions.
using System.Reflection;
using DortaTor.Desktop.Kitana.Plugin;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using Splat;

namespace DortaTor.Desktop.Kitana.Core.Plugin;

public class PluginManager : IPluginLifecycleService, IEnableLogger
{
    private readonly List<PluginBase> plugins = new();
    private readonly Dictionary<PluginBase, List<IStartupExtension>> startupExtensions = new();

    public IReadOnlyList<PluginBase> Plugins => plugins.ToList();

    /// <summary>
    /// Creates the plugin, runs its DoLoad, then creates its startup extensions (the IStartupExtension classes of its
    /// assembly), registers each as a service under its own type and loads it.
    /// </summary>
    public async Task<PluginBase> LoadAsync<TPlugin>() where TPlugin : PluginBase, new()
    {
        var attribute = typeof(TPlugin).GetCustomAttribute<PluginAttribute>()
            ?? throw new InvalidOperationException($"{typeof(TPlugin)} has no PluginAttribute.");
        var plugin = new TPlugin();
        var assembly = typeof(TPlugin).Assembly;
        plugin.Metadata = new PluginMetadata
        {
            Id = attribute.Id,
            Name = attribute.Name,
            Version = attribute.Version,
            Assembly = assembly,
            LoadContext = new PluginLoadContext(Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory),
        };
        plugin.Load();
        plugins.Add(plugin);

        var extensions = assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IStartupExtension).IsAssignableFrom(t)
                        && t.GetCustomAttribute<DisableAutoRegistrationAttribute>() == null)
            .Select(t => (IStartupExtension)Activator.CreateInstance(t)!)
            .ToList();
        startupExtensions[plugin] = extensions;
        foreach (var extension in extensions)
        {
            Locator.CurrentMutable.RegisterConstant(extension, extension.GetType());
            await extension.LoadAsync();
        }

        this.Log().Info($"Loaded plugin {attribute.Id} {attribute.Version}");
        return plugin;
    }

    /// <summary>Runs the plugin's DoUnload and removes it and its startup extensions.</summary>
    public void Unload(PluginBase plugin)
    {
        if (!plugins.Remove(plugin)) return;
        plugin.Unload();
        if (startupExtensions.Remove(plugin, out var extensions))
        {
            foreach (var extension in extensions)
            {
                Locator.CurrentMutable.UnregisterCurrent(extension.GetType());
            }
        }
    }

    public Task<bool> TryUninstallPluginsAsync(IEnumerable<PluginIdentity> identities, CancellationToken cancellationToken)
    {
        var toRemove = plugins.Where(p => identities.Any(i => i.Id == p.Metadata.Assembly.GetName().Name)).ToList();
        toRemove.ForEach(Unload);
        return Task.FromResult(toRemove.Count > 0);
    }

    /// <summary>The node classes a plugin offers to the host (not those marked DisableAutoRegistration).</summary>
    public static IEnumerable<Type> NodeTypes(PluginBase plugin) => plugin.Metadata.Assembly.GetTypes()
        .Where(t => t.IsClass && !t.IsAbstract && typeof(ObjectNode).IsAssignableFrom(t)
                    && t.GetCustomAttribute<DisableAutoRegistrationAttribute>() == null);
}
