// Stand-in for the Kitana host's plugin lifecycle service: uninstalls plugins by identity.
namespace DortaTor.Desktop.Kitana.Plugin;

public record PluginVersion(Version Version, string? PreRelease, string? Build);

/// <summary>A plugin by id (its assembly name) and version.</summary>
public record PluginIdentity(string Id, PluginVersion Version);

public interface IPluginLifecycleService
{
    Task<bool> TryUninstallPluginsAsync(IEnumerable<PluginIdentity> identities, CancellationToken cancellationToken);
}
