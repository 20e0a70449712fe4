// Stand-in for the Kitana host's start-up: registers the host services a plugin reaches through Splat's Locator.
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Hardware.Utility;
using DortaTor.Desktop.Kitana.Plugin;
using DortaTor.Desktop.Kitana.Services;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using Splat;

namespace DortaTor.Desktop.Kitana;

public static class HostServices
{
    /// <summary>
    /// Registers the host services: plugin manager, hardware service (attached controllers, open systems), event
    /// aggregator, custom user settings (kept in the JSON file at settingsFilePath), toast and message-box services
    /// (on the given text streams) and the USB notifier. Returns the plugin manager.
    /// </summary>
    public static PluginManager Register(string settingsFilePath, TextReader input, TextWriter output)
    {
        var resolver = Locator.CurrentMutable;
        var plugins = new PluginManager();
        resolver.RegisterConstant(plugins);
        resolver.RegisterConstant<IPluginLifecycleService>(plugins);
        resolver.RegisterConstant<IHardwareService>(new HardwareService());
        resolver.RegisterConstant<IEventAggregator>(new EventAggregator());
        var settings = new CustomUserSettingsService(settingsFilePath);
        resolver.RegisterConstant(settings);
        resolver.RegisterConstant<ICustomUserSettingsService>(settings);
        resolver.RegisterConstant<IToastService>(new ToastService(output));
        resolver.RegisterConstant<IMessageBoxService>(new ConsoleMessageBoxService(input, output));
        resolver.RegisterConstant(new USBNotifier());
        return plugins;
    }
}
