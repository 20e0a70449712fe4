// Stand-in for the Kitana host's USB utilities. The host's USB lookups use the Windows device manager; this stand-in has
// none, so on Linux (and elsewhere) the lookups find no devices, drives or ports. Copying a file to a drive folder and
// reading a Linux serial port's USB VID/PID from sysfs are done for real.
using DynamicData;

namespace DortaTor.Desktop.Kitana.Hardware.Utility;

public class UsbDeviceInfo
{
    /// <summary>e.g. USB\VID_0483&amp;PID_374E\0671FF</summary>
    public string DeviceID { get; init; } = string.Empty;
    /// <summary>e.g. VID_0483&amp;PID_374E</summary>
    public string? VidPid { get; init; }
    public string Caption { get; init; } = string.Empty;
}

public static class WinUsbUtility
{
    /// <summary>The USB devices with that VID/PID: none, without the Windows device manager.</summary>
    public static IEnumerable<UsbDeviceInfo>? GetUsbDeviceInfosFromVidPid(string vidPid) => [];

    /// <summary>The drive a USB mass-storage device is mounted as: none, without the Windows device manager.</summary>
    public static string? GetDriveLetterFromDeviceId(string deviceId) => null;

    public static Task<string?> GetComPortNameFromDeviceIdAsync(string deviceId) => Task.FromResult<string?>(null);

    public static string? GetComPortNameFromDeviceInfo(UsbDeviceInfo device) => null;

    /// <summary>The COM ports of devices with these VID/PIDs: (false, none) without the Windows device manager.</summary>
    public static Task<(bool Result, IEnumerable<string> Ports)> TryGetCOMPortsForVidPidsAsync(IEnumerable<string> vidPids) =>
        Task.FromResult<(bool, IEnumerable<string>)>((false, []));

    /// <summary>Copies the file into the drive's root folder; false when the copy fails.</summary>
    public static async Task<bool> TryCopyFileToDriveAsync(string filePath, string drive)
    {
        try
        {
            await using var source = File.OpenRead(filePath);
            await using var target = File.Create(Path.Combine(drive, Path.GetFileName(filePath)));
            await source.CopyToAsync(target);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public static class LinuxUtility
{
    /// <summary>
    /// The VID/PID ("VID_0483&amp;PID_374E") of the USB device behind a serial port such as /dev/ttyACM0, read from
    /// /sys/class/tty/NAME/device upwards; null when the port is not a USB device.
    /// </summary>
    public static async Task<string?> GetVidPidAsync(string port)
    {
        var device = new DirectoryInfo($"/sys/class/tty/{Path.GetFileName(port)}/device");
        if (!device.Exists) return null;
        for (var dir = new DirectoryInfo(device.ResolveLinkTarget(true)?.FullName ?? device.FullName); dir != null; dir = dir.Parent)
        {
            var vendor = Path.Combine(dir.FullName, "idVendor");
            var product = Path.Combine(dir.FullName, "idProduct");
            if (File.Exists(vendor) && File.Exists(product))
            {
                return $"VID_{(await File.ReadAllTextAsync(vendor)).Trim().ToUpperInvariant()}&PID_{(await File.ReadAllTextAsync(product)).Trim().ToUpperInvariant()}";
            }
        }
        return null;
    }
}

/// <summary>Reports USB devices arriving and leaving, keyed by DeviceID. Without the Windows device manager none are seen.</summary>
public class USBNotifier : IDisposable
{
    private readonly SourceCache<UsbDeviceInfo, string> devices = new(d => d.DeviceID);

    public IObservable<IChangeSet<UsbDeviceInfo, string>> WatchUsbDevices() => devices.Connect();

    public void Dispose() => devices.Dispose();
}
