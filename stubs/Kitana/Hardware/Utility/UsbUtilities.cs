// Stand-in for the Kitana host's USB utilities. The host asks the Windows device manager; here the USB devices are the
// emulated boards (stubs/iio) in the folder named by IIO_BOARDS whose <emulation> holds a <usb vid-pid instance-id drive
// reboot-uri> element: each is a USB serial device on the port of its first serial: URI, with a mass-storage drive (the
// drive folder, relative to the system's temporary folder). A new file on the drive reboots the board as the iio
// stand-in does: the device leaves, then comes back on the port of its reboot URI. Copying a file to a drive folder
// and reading a Linux serial port's USB VID/PID from sysfs are done for real.
using System.Xml.Linq;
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
    /// <summary>The USB devices present with that VID/PID.</summary>
    public static IEnumerable<UsbDeviceInfo>? GetUsbDeviceInfosFromVidPid(string vidPid) =>
        EmulatedUsb.Scan().Items.Where(d => string.Equals(d.VidPid, vidPid, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The folder the device's mass-storage drive is (its drive letter on Windows); null when it has none.</summary>
    public static string? GetDriveLetterFromDeviceId(string deviceId) => EmulatedUsb.Find(deviceId)?.Drive;

    public static Task<string?> GetComPortNameFromDeviceIdAsync(string deviceId) => Task.FromResult(EmulatedUsb.Find(deviceId)?.Port);

    public static string? GetComPortNameFromDeviceInfo(UsbDeviceInfo device) => EmulatedUsb.Find(device.DeviceID)?.Port;

    /// <summary>The COM ports of the present devices with these VID/PIDs.</summary>
    public static Task<(bool Result, IEnumerable<string> Ports)> TryGetCOMPortsForVidPidsAsync(IEnumerable<string> vidPids) =>
        Task.FromResult<(bool, IEnumerable<string>)>((true, EmulatedUsb.Scan().Items
            .Where(d => vidPids.Contains(d.VidPid, StringComparer.OrdinalIgnoreCase))
            .Select(d => EmulatedUsb.Find(d.DeviceID)?.Port).OfType<string>().ToList()));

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

/// <summary>
/// The emulated USB bus: the boards with a &lt;usb&gt; element in the current IIO_BOARDS folder are present (a board
/// file seen before keeps its state), each watched on its drive folder.
/// </summary>
internal static class EmulatedUsb
{
    private const int RebootMs = 500;
    private static readonly Dictionary<string, UsbBoard?> Known = new();
    private static List<UsbBoard> current = [];

    internal static SourceCache<UsbDeviceInfo, string> Present { get; } = new(d => d.DeviceID);

    internal static SourceCache<UsbDeviceInfo, string> Scan()
    {
        var folder = Environment.GetEnvironmentVariable("IIO_BOARDS");
        var files = string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
            ? [] : Directory.GetFiles(folder, "*.xml").Select(Path.GetFullPath).Order().ToArray();
        lock (Known)
        {
            var boards = files.Select(f => Known.TryGetValue(f, out var b) ? b : Known[f] = UsbBoard.Load(f)).OfType<UsbBoard>().ToList();
            current.Except(boards).ToList().ForEach(b => Present.RemoveKey(b.Id));
            boards.Except(current).Where(b => b.IsPresent).ToList().ForEach(b => Present.AddOrUpdate(b.Info));
            current = boards;
        }
        return Present;
    }

    internal static UsbBoard? Find(string deviceId)
    {
        Scan();
        lock (Known) return current.FirstOrDefault(b => b.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
    }

    internal sealed class UsbBoard
    {
        private readonly string? rebootPort;
        private readonly FileSystemWatcher? watcher;
        private HashSet<string> driveFiles;

        private UsbBoard(XElement emulation, XElement usb)
        {
            VidPid = (string?)usb.Attribute("vid-pid") ?? string.Empty;
            Id = $@"USB\{VidPid}\{(string?)usb.Attribute("instance-id")}";
            Port = PortOf(emulation.Elements("uri").Select(u => u.Value.Trim()).FirstOrDefault(u => u.StartsWith("serial:", StringComparison.OrdinalIgnoreCase)));
            rebootPort = PortOf((string?)usb.Attribute("reboot-uri"));
            Drive = (string?)usb.Attribute("drive") is { Length: > 0 } d ? Path.Combine(Path.GetTempPath(), d) : null;
            driveFiles = DriveFiles();
            if (Directory.Exists(Drive))
            {
                watcher = new FileSystemWatcher(Drive);
                watcher.Created += (_, _) => OnDriveChanged();
                watcher.Changed += (_, _) => OnDriveChanged();
                watcher.Renamed += (_, _) => OnDriveChanged();
                watcher.EnableRaisingEvents = true;
            }
        }

        internal string Id { get; }
        internal string VidPid { get; }
        internal string? Port { get; private set; }
        internal string? Drive { get; }
        internal bool IsPresent { get; private set; } = true;
        internal UsbDeviceInfo Info => new() { DeviceID = Id, VidPid = VidPid, Caption = $"USB Serial Device ({Port})" };

        internal static UsbBoard? Load(string file) =>
            XElement.Load(file).Element("emulation") is { } emulation && emulation.Element("usb") is { } usb ? new UsbBoard(emulation, usb) : null;

        /// <summary>"serial:COM8,230400" gives COM8.</summary>
        private static string? PortOf(string? uri) => uri?.Split(':', 2).ElementAtOrDefault(1)?.Split(',')[0];

        private HashSet<string> DriveFiles() => Directory.Exists(Drive)
            ? [.. new DirectoryInfo(Drive).EnumerateFiles().Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}")]
            : [];

        /// <summary>Files that changed on the drive reboot the board: it leaves the bus and comes back on its reboot port.</summary>
        private void OnDriveChanged()
        {
            lock (Known)
            {
                var files = DriveFiles();
                var changed = !files.SetEquals(driveFiles);
                driveFiles = files;
                if (!changed || !IsPresent || rebootPort is null || !current.Contains(this)) return;
                IsPresent = false;
                Present.RemoveKey(Id);
            }
            _ = Task.Delay(RebootMs).ContinueWith(_ =>
            {
                lock (Known)
                {
                    Port = rebootPort;
                    IsPresent = true;
                    if (current.Contains(this)) Present.AddOrUpdate(Info);
                }
            });
        }
    }
}

/// <summary>Reports USB devices arriving and leaving, keyed by DeviceID (first the ones present).</summary>
public class USBNotifier
{
    public IObservable<IChangeSet<UsbDeviceInfo, string>> WatchUsbDevices() => EmulatedUsb.Scan().Connect();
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
