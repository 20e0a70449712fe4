// Stand-in for the Kitana host's extension methods: service lookup and node-tree navigation.
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using Splat;

namespace DortaTor.Desktop.Kitana.Extensions;

public static class ServiceLocatorExtensions
{
    public static T GetServiceOrThrow<T>(this IReadonlyDependencyResolver resolver) =>
        resolver.GetService<T>() ?? throw new InvalidOperationException($"No {typeof(T).Name} service is registered.");
}

public static class ObjectNodeExtensions
{
    /// <summary>The nearest ancestor (not the node itself) that is a T, or default.</summary>
    public static T? GetParentOfType<T>(this IObjectNode node)
    {
        for (var parent = node.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is T found) return found;
        }
        return default;
    }

    /// <summary>The system the node's tree belongs to (kept on its root node), or null.</summary>
    public static EvalSystem.EvalSystem? GetEvalSystem(this IObjectNode node)
    {
        var root = node;
        while (root.Parent != null) root = root.Parent;
        return (root as ObjectNode)?.System;
    }

    /// <summary>
    /// A file of the plugin whose system holds the node, by path relative to the plugin's folder ('\' or '/'
    /// separated): that path, else the first file below the folder whose path ends with it; null when none.
    /// </summary>
    public static string? FindPluginFile(this IObjectNode node, string relativePath)
    {
        var folder = node.GetEvalSystem()?.Info.Metadata?.LoadContext?.LoadPath;
        if (folder == null || !Directory.Exists(folder)) return null;
        var relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var direct = Path.Combine(folder, relative);
        if (File.Exists(direct)) return direct;
        return Directory.EnumerateFiles(folder, Path.GetFileName(relative), SearchOption.AllDirectories)
            .FirstOrDefault(f => f.EndsWith(Path.DirectorySeparatorChar + relative, StringComparison.Ordinal));
    }
}
