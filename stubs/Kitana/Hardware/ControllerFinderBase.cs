// Stand-in for the Kitana host's controller finders: each refresh finds controllers and attaches them to the host.
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using Splat;

namespace DortaTor.Desktop.Kitana.Hardware;

public abstract class ControllerFinderBase : ExtensionBase
{
    private readonly List<IController> controllers = new();

    /// <summary>The controllers this finder has attached.</summary>
    public IReadOnlyList<IController> ControllerList => controllers.ToList();

    public abstract StartupExtensionPriority StartupPriority { get; }

    public Task LoadAsync() => DoLoadAsync();

    protected virtual Task DoLoadAsync() => Task.CompletedTask;

    public Task RefreshAsync() => DoRefreshAsync();

    protected abstract Task DoRefreshAsync();

    /// <summary>
    /// Attaches a controller unless one with the same hardware id is attached already, then builds its system
    /// info. True when it was attached.
    /// </summary>
    protected async Task<bool> TryAttachAsync(IController controller)
    {
        var hardware = Locator.Current.GetService<IHardwareService>();
        lock (controllers)
        {
            if (controllers.Contains(controller) || (hardware?.Controllers ?? controllers).Any(c => SafeHardwareId(c) == SafeHardwareId(controller)))
            {
                return false;
            }
            controllers.Add(controller);
            hardware?.Attach(controller);
        }

        if (!await controller.TryBuildSystemInfoAsync())
        {
            this.Log().Warn($"No system info for controller {controller.HardwareId}.");
        }
        return true;
    }

    /// <summary>The controller's hardware id, or null when it cannot be read (e.g. its connection is closed).</summary>
    private static string? SafeHardwareId(IController controller)
    {
        try { return controller.HardwareId; }
        catch (Exception) { return null; }
    }

    protected void Detach(IController controller)
    {
        lock (controllers)
        {
            controllers.Remove(controller);
        }
        Locator.Current.GetService<IHardwareService>()?.Detach(controller);
    }
}
