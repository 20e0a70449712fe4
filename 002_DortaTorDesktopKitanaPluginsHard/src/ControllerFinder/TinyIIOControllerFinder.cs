/*
 * Discovers TinyIIO serial boards and SDP-K1 boards and turns them into controllers.
 * GetControllersAsync lists serial URIs for supported VID/PIDs (on Windows through a COM port
 * lookup, on Linux port by port). It disposes existing TinyIIO controllers whose context is
 * disposed or whose URI disappeared, and creates controllers only for URIs not already held by a
 * live one. The result holds the SDP-K1 controllers plus the newly created TinyIIO controllers;
 * existing ones are not returned again.
 */
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using System.IO.Ports;
using System.Runtime.Versioning;
using DortaTor.Desktop.Kitana.Hardware.Utility;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder;

internal class TinyIIOControllerFinder : IEnableLogger
{
    /// <summary>
    /// Built once from every board's VidPid, skipping empty entries, plus one extra id; both URI
    /// lookups match against this list.
    /// </summary>
    private static readonly List<string> TinyIIOSupportedVidPids = [
        ..TinyIIOController.ControllerBoards.Select(c => c.VidPid).Where(v => !string.IsNullOrEmpty(v)),
        "VID_0456&PID_B66C"
    ];

    internal async Task<IEnumerable<IIOController>> GetControllersAsync(IEnumerable<IController>? existingControllers = null)
    {
        var uris = await GetUrisAsync();

        // Locked controllers are never picked as stale here, even when their URI is missing, so
        // work running under their lock is not cut off by disposal.
        var staleControllers = (existingControllers?.OfType<TinyIIOController>() ?? [])
            .Where(c => !c.LockHandler.IsLocked && c.Context != null && (c.Context.IsDisposed || !uris.Contains(c.Context.Uri)))
            .ToList();
        staleControllers.ForEach(c => c.Dispose());

        var sdpControllers = GetSDPFirmwareControllers();

        // TinyIIO behavior
        var includedList = (existingControllers?.OfType<TinyIIOController>() ?? [])
            .Where(c => c.Context is { IsDisposed: false })
            .Select(c => c.Context!.Uri);

        // URIs already held by a live controller are skipped. The rest are created in parallel,
        // and failed creations, which come back null, are dropped by OfType.
        var newControllers = await Task.WhenAll(uris
            .Except(includedList)
            .ToList()
            .Select(TinyIIOController.CreateAsync));

        return sdpControllers.Union(newControllers.OfType<IIOController>());
    }

    /// <summary>
    /// Runs on Windows only. A new SDPK1IIOController is built for each K1 device on every call,
    /// and any lookup error yields an empty list after a warning.
    /// </summary>
    private IList<SDPK1IIOController> GetSDPFirmwareControllers()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return SDPUtility.RefreshDevices().ToList()
                    .Where(d => d.Type == SdpInfo.ControllerType.SDPK1)
                    .Select(k1 => new SDPK1IIOController {K1Info = k1})
                    .ToList();
            }
            catch (Exception e)
            {
                this.Log().Warn("Could not search for legacy SDP controllers", e);
            }
        }

        return [];
    }

    private async Task<IEnumerable<string>> GetUrisAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            return await GetWindowsUrisAsync();
        }

        if (OperatingSystem.IsLinux())
        {
            return await GetLinuxUrisAsync();
        }

        return [];
    }

    /// <summary>
    /// Keeps only ports that the VID/PID lookup found and the serial API currently lists. For
    /// example, COM5 becomes "serial:COM5,230400", with 230400 as the baud rate.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<IEnumerable<string>> GetWindowsUrisAsync()
    {
        // Windows behavior
        var (result, availablePorts) = await WinUsbUtility.TryGetCOMPortsForVidPidsAsync(TinyIIOSupportedVidPids);
        if (result)
        {
            return availablePorts.Intersect(SerialPort.GetPortNames()).Select(port => $"serial:{port},230400");
        }

        this.Log().Info("TinyIIO Controllers not available.");
        return [];
    }

    [SupportedOSPlatform("linux")]
    private async Task<IEnumerable<string>> GetLinuxUrisAsync()
    {
        // Looks up each serial port's VID/PID one after another. Ports with no VID/PID or an
        // unlisted one are skipped, and the match ignores case.
        var uris = new List<string>();
        var ports = SerialPort.GetPortNames();
        foreach (var port in ports)
        {
            var vidPid = await LinuxUtility.GetVidPidAsync(port);
            if (vidPid is not null && TinyIIOSupportedVidPids.Contains(vidPid, StringComparer.OrdinalIgnoreCase))
            {
                uris.Add($"serial:{port},230400");
            }
        }
        return uris;
    }
}
