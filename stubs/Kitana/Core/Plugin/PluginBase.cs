// Stand-in for the Kitana host's plugin base: a plugin is loaded (DoLoad) and unloaded (DoUnload) by the host.
using System.Reflection;
using Splat;

namespace DortaTor.Desktop.Kitana.Core.Plugin;

/// <summary>Where a plugin was loaded from.</summary>
public class PluginLoadContext
{
    public PluginLoadContext(string loadPath)
    {
        LoadPath = loadPath;
    }

    /// <summary>The folder of the plugin's assembly; its resources are looked up below it.</summary>
    public string LoadPath { get; }
}

/// <summary>A loaded plugin's identity (from its PluginAttribute) and origin.</summary>
public class PluginMetadata
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Version { get; init; }
    public required Assembly Assembly { get; init; }
    public PluginLoadContext? LoadContext { get; init; }
}

public abstract class PluginBase
{
    /// <summary>The host's service locator.</summary>
    protected IDependencyResolver serviceLocator => Locator.GetLocator();

    public PluginMetadata Metadata { get; internal set; } = null!;

    internal void Load() => DoLoad();

    internal void Unload() => DoUnload();

    protected virtual void DoLoad()
    {
    }

    protected virtual void DoUnload()
    {
    }
}
