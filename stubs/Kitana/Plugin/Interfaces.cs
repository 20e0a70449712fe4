// Stand-in for the Kitana host's plugin interfaces: controller info providers and startup extensions.
using DortaTor.Desktop.Kitana.Hardware.Interfaces;

namespace DortaTor.Desktop.Kitana.Plugin.Interfaces;

/// <summary>A controller that offers information of type T about its board (e.g. its connection).</summary>
public interface IControllerInfoProvider<out T>
{
    T Info { get; }
}

public static class ControllerInterfaceExtensions
{
    public static bool TryGetInterface<T>(this IController controller, out T result)
    {
        if (controller is T found)
        {
            result = found;
            return true;
        }
        result = default!;
        return false;
    }
}

public enum StartupExtensionPriority
{
    TitleBarServices,
}

/// <summary>An extension the host creates and loads when its plugin loads.</summary>
public interface IStartupExtension
{
    Task LoadAsync();
}
