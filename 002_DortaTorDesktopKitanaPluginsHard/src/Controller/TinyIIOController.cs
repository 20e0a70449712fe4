/*
 * Drives a serial IIO board. After the base system info is built, the context's hw_carrier
 * attribute selects a board description from those registered with Splat, and that description's
 * VID/PID later locates the board on USB. Firmware loading holds LockHandler for the whole
 * sequence: it finds the board's drive by VID/PID and current COM port, and notes the USB instance
 * ID. It then watches for that device's removal while copying the file, waits for a device with
 * the same instance ID to be added, and points the context at its new COM port.
 * ControllerBoardInfo must therefore be set before flashing.
 */
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using DynamicData;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Utility;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;

public class TinyIIOController : IIOController
{
    private const string HwCarrierAttributeName = "hw_carrier";

    /// <summary>
    /// Queried from the Splat locator on each access, so every enumeration sees the board types
    /// registered at that moment.
    /// </summary>
    internal static IEnumerable<ITinyIIOControllerBoard> ControllerBoards => Locator.Current.GetServices<ITinyIIOControllerBoard>();
    
    /// <summary>
    /// Null until TryBuildSystemInfoAsync finds a hw_carrier attribute; GetRootDrive and
    /// SelectReconnectedDeviceAsync throw while it is null.
    /// </summary>
    public ITinyIIOControllerBoard? ControllerBoardInfo { get; protected set; }
    
    public virtual string? COMPortName
    {
        get
        {
            // Without a context or URI there is no port to report.
            if (Context?.Uri is null)
            {
                return null;
            }

            // For example "serial:COM12,230400" yields "COM12"; the match ignores case, so
            // "serial:com3" yields "com3" as written.
            var m = Regex.Match(Context.Uri, "serial:(COM\\d+)", RegexOptions.IgnoreCase);
            
            if (!m.Success)
            {
                return null;
            }
            
            return m.Groups[1].Value;
        }
    }
    
    /// <summary>
    /// Returns null, after logging, when the context for the URI cannot be set, so callers never
    /// receive a controller without a context.
    /// </summary>
    public static async Task<TinyIIOController?> CreateAsync(string uri)
    {
        var controller = new TinyIIOController();
        if (!await controller.TrySetContextAsync(uri))
        {
            LogHost.Default.Warn($"Failed to create controller for {uri}");
            return null;
        }
        return controller;
    }

    /// <inheritdoc/>
    public override async Task<bool> TryBuildSystemInfoAsync()
    {
        // The base result is returned unchanged; the board lookup below only affects
        // ControllerBoardInfo.
        var res = await base.TryBuildSystemInfoAsync();
        
        if (!Context.Attributes.TryGetValue(HwCarrierAttributeName, out var carrier))
        {
            this.Log().Warn($"Could not find 'hw_carrier' attribute in the context {Name}");
            return res;
        }

        // The first registered board whose Carrier equals the attribute value wins.
        var boardInfo = ControllerBoards.FirstOrDefault(b => b.Carrier.EqualsOrdinal(carrier));
        if (boardInfo is null)
        {
            this.Log().Warn($"Could not find a controller board with carrier '{carrier}' in the available boards.");
            // A registered UnknownIIOControllerBoard is preferred, otherwise a new one is made, so
            // ControllerBoardInfo is never null once the attribute exists.
            boardInfo = ControllerBoards.OfType<UnknownIIOControllerBoard>().FirstOrDefault() ?? new UnknownIIOControllerBoard();
        }
        
        ControllerBoardInfo = boardInfo;

        return res;
    }
    
    /// <summary>
    /// Asynchronously loads a firmware file onto the controller and attempts to re-establish a connection to the
    /// controller after drive appears.
    /// </summary>
    /// <remarks>This will change the comport and other details of the controller context on successful completion of the operation.</remarks>
    /// <param name="firmwareFilePath">The file system path to the firmware file to be copied to the controller. Cannot be null or empty.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the firmware
    /// was loaded and the controller was reacquired successfully; otherwise, <see langword="false"/>.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the controller device or drive cannot be found during the firmware load process.</exception>
    internal async Task<bool> TryLoadFirmwareAsync(string firmwareFilePath)
    {
        // Waits up to 2 s for the lock and gives up with false; this exit is outside the try, so
        // no unlock is attempted for a lock never taken.
        if (!await LockHandler.TryLockAsync(TimeSpan.FromSeconds(2)))
        {
            return false;
        }

        try
        {
            var watcher = Locator.Current.GetServiceOrThrow<USBNotifier>().WatchUsbDevices();
            watcher.AssertNotNull(nameof(watcher), "USB watcher is not available.");
        
            // Throws InvalidOperationException when the board info, COM port, USB device or drive
            // is missing; the finally block still releases the lock.
            var rootDrive = GetRootDrive();
        
            // Step 2: Wait for the COM port to disconnect (device reboots).
            var instanceId = GetCurrentDeviceInfo()?.DeviceID.Split('\\').LastOrDefault();
            // The instance ID is the last backslash-separated part of the device ID, e.g.
            // "A\B\123" gives "123"; no matching device gives null and ends the load.
            if (string.IsNullOrEmpty(instanceId))
            {
                this.Log().Error("Could not determine USB instance ID for current device before flashing.");
                return false;
            }

            // Completes with true on removal or false after 3 s; whichever comes first wins,
            // because later TrySetResult calls are ignored.
            var disconnectTcs = new TaskCompletionSource<bool>();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            
            cts.Token.Register(() => disconnectTcs.TrySetResult(false));
            
            // The subscription is made before the copy so a removal triggered during the copy is
            // not missed.
            var disconnectDisposable = watcher
                .SubscribeAsync(changes =>
                {
                    // Look for any monitored removal of the same instance id.
                    if (changes
                        .Where(c => c.Reason == ChangeReason.Remove)
                        .Select(c => c.Current)
                        .ToList()
                        .Any(d => d.DeviceID.EndsWith($@"\{instanceId}", StringComparison.OrdinalIgnoreCase)))
                    {
                        // The backslash in the suffix keeps instance ID "12" from matching a
                        // device ending in "\112".
                        disconnectTcs.TrySetResult(true);
                    }

                    return Task.CompletedTask;
                });
            
            // Copy the firmware to the root drive.
            if (!await WinUsbUtility.TryCopyFileToDriveAsync(firmwareFilePath, rootDrive))
            {
                // This subscription is not under a using, so each exit path must dispose it.
                disconnectDisposable.Dispose();
                LogHost.Log(this).Error($"Failed to copy firmware file '{firmwareFilePath}' to the root drive '{rootDrive}'.");
                return false;
            }
        
            // Wait for device to disappear
            if (!(await disconnectTcs.Task))
            {
                // A missed removal does not abort the load; the reconnect wait below decides the
                // result.
                LogHost.Log(this).Warn("Firmware load: Device did not disconnect within timeout after file copy. Continuing to wait for reconnect.");
            }

            disconnectDisposable.Dispose();
        
            // Step 3: Wait for device to reappear
            var reconnectedDevice = await WaitForReconnectAsync(watcher!, instanceId);
            // WaitForReconnectAsync gives null after 10 s without a matching added device.
            if (reconnectedDevice is null)
            {
                LogHost.Log(this).Warn("Firmware load: Timeout waiting for device to reappear after firmware update.");
                return false;
            }

            // The port is looked up again from the reconnected device, since it can differ from
            // the one before flashing.
            var newPort = await WinUsbUtility.GetComPortNameFromDeviceIdAsync(reconnectedDevice.DeviceID);
            if (string.IsNullOrEmpty(newPort))
            {
                LogHost.Log(this).Warn("Controller was reacquired after flashing firmware but could not find comport.");
                return false;
            }

            // For newPort "com7" this gives "serial:COM7,230400", from which COMPortName later
            // extracts "COM7".
            var uri = "serial:" + newPort.ToUpperInvariant() + ",230400";

            // A missing or disposed context is replaced by a new one; otherwise the existing
            // context is retargeted to the new URI.
            if (Context is null || Context.IsDisposed)
            {
                try
                {
                    Context = await IIOContext.CreateAsync(uri);
                    return Context is not null;
                }
                catch (Exception e)
                {
                    LogHost.Log(this).Error(e, $"Failed to create IIO context for new URI: {uri}");
                    return false;
                }
            }
            
            return await Context.TrySetURIAsync(uri);
        }
        finally
        {
            // Runs on every path after the lock was taken, including exceptions from GetRootDrive.
            LockHandler.TryUnlock();
        }
    }

    protected virtual string GetRootDrive()
    {
        if (ControllerBoardInfo is null)
        {
            throw new InvalidOperationException("Controller board information is not available.");
        }
        
        if (string.IsNullOrEmpty(COMPortName))
        {
            throw new InvalidOperationException("COMPort is not set");
        }

        // Several boards of the same type can share this VID/PID, so the COM port check below
        // picks the one this controller uses.
        IEnumerable<UsbDeviceInfo>? devs = WinUsbUtility.GetUsbDeviceInfosFromVidPid(ControllerBoardInfo.VidPid);
        // The device on this controller's port, so a second board of the same type is not taken.
        var dev = devs?.FirstOrDefault(i => i.VidPid?.EqualsOrdinal(ControllerBoardInfo.VidPid) == true
                                            && WinUsbUtility.GetComPortNameFromDeviceInfo(i).EqualsOrdinal(COMPortName, true));
        
        // Throws both when the query returns null and when no listed device sits on this
        // controller's port.
        if (devs is null || dev is null)
        {
            throw new InvalidOperationException($"No USB device found with VID/PID {ControllerBoardInfo.VidPid}.");
        }

        var drive = WinUsbUtility.GetDriveLetterFromDeviceId(dev.DeviceID);
        // The drive must also exist as a directory before the firmware file is copied to it.
        if (drive is null || !Directory.Exists(drive))
        {
            throw new InvalidOperationException("Controller board root drive is not available or does not exist.");
        }

        return drive;
    }

    /// <summary>
    /// Accepts a device whose ID ends in the old instance ID and whose VID/PID starts with the
    /// board's value or with the second VID/PID that GetCurrentDeviceInfo also searches.
    /// </summary>
    protected virtual Task<UsbDeviceInfo?> SelectReconnectedDeviceAsync(IEnumerable<UsbDeviceInfo> devices, string instanceId)
    {
        if (this.ControllerBoardInfo is null)
        {
            throw new InvalidOperationException("Controller board information is not available.");
        }
        
        // Find device with matching instance ID and VID/PID
        return Task.FromResult(devices.FirstOrDefault(d => d.DeviceID.EndsWith($@"\{instanceId}", StringComparison.OrdinalIgnoreCase) &&
                                                          (d.VidPid?.StartsWithOrdinal(ControllerBoardInfo.VidPid) == true ||
                                                           d.VidPid?.StartsWithOrdinal("VID_0456&PID_B66C") == true)));
    }

    /// <summary>
    /// Completes with the first added device that SelectReconnectedDeviceAsync accepts, or null
    /// after 10 s.
    /// </summary>
    private async Task<UsbDeviceInfo?> WaitForReconnectAsync(IObservable<IChangeSet<UsbDeviceInfo, string>> usbWatcher, string instanceId)
    {
        var tcs = new TaskCompletionSource<UsbDeviceInfo?>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        cts.Token.Register(() => tcs.TrySetResult(null));

        // The using ends the subscription when the method returns, whether by match or timeout.
        using var addDisposable = usbWatcher
            .SubscribeAsync(async changes =>
            {
                // Only additions count; removals and updates in the same change set are ignored.
                var added = changes
                    .Where(c => c.Reason == ChangeReason.Add)
                    .Select(c => c.Current)
                    .ToList();

                var candidate = await SelectReconnectedDeviceAsync(added, instanceId);

                if (candidate is not null)
                {
                    tcs.TrySetResult(candidate);
                }
            });

        return await tcs.Task;
    }

    private UsbDeviceInfo? GetCurrentDeviceInfo()
    {
        // The board's VID/PID and a second fixed VID/PID are both searched; the null-forgiving
        // operator assumes TryBuildSystemInfoAsync has set ControllerBoardInfo.
        var devices = (WinUsbUtility.GetUsbDeviceInfosFromVidPid(this.ControllerBoardInfo!.VidPid) ?? [])
            .Union(WinUsbUtility.GetUsbDeviceInfosFromVidPid("VID_0456&PID_B66C") ?? []);

        var comport = this.COMPortName;
        if (string.IsNullOrEmpty(comport))
        {
            // With no known port, any caption containing "COM" matches, so the first such device
            // is returned.
            comport = "COM";
        }
        else
        {
            // A known port is matched as "(COM1)", so it does not match a caption containing "(COM10)".
            comport = $"({comport})";
        }

        // A device is chosen by its caption text, compared without regard to case.
        return devices.FirstOrDefault(d => d.Caption.Contains(comport, StringComparison.OrdinalIgnoreCase));
    }
}
