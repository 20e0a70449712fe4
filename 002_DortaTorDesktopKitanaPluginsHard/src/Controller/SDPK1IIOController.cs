using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Hardware.Utility;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using System.Globalization;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;

public class SDPK1IIOController : TinyIIOController
{
    internal bool RequiresFirmwareUpdate { get; private set; } = true;

    /// <summary>
    /// Before a context exists, the MAC address identifies the board.
    /// </summary>
    public override string HardwareId => Context?.Uri ?? K1Info.MacAddress.ToString();

    public override ISystemBuilder SystemBuilder => base.SystemBuilder ?? (systemBuilder ??= new SimpleSystemBuilder(K1Info.MacAddress.ToString(), GetType()));

    private ISystemBuilder? systemBuilder;

    internal SdpInfo K1Info
    {
        get; set;
    }

    public override string COMPortName
    {
        get
        {
            string result;

            // Without a context the base port name is not used; the locally held name is returned
            // instead.
            if (Context != null)
                result = base.COMPortName;
            else
                result = comportName;
            return result;
        }
    }

    private string comportName = string.Empty;

    public override async Task<bool> TryBuildSystemInfoAsync()
    {
        // If there's no Context then the IIO device was not interfaceable.  As of May 2025, the only available 
        // reason for that was it requires a firmware update before it can be interfaced.  Try to build the system
        // info here based upon the component information in the Details.txt file,
        // then keep track of requiring firmware updates for later during the connection process.

        if (Context == null)
        {
            // Without a SAP code from Details.txt there is nothing to build the system from, so
            // the board cannot be described.
            if (!string.IsNullOrEmpty(K1Info.SapCode))
            {
                RequiresFirmwareUpdate = true;

                var sysInfo = await this.SystemBuilder.BuildSystemInfoAsync([K1Info.SapCode]);

                if (sysInfo != null)
                    this.SystemInfo = sysInfo;

                // Set even when no system info was built, so firmware update handling can still
                // find the board.
                ControllerBoardInfo = ControllerBoards.OfType<SDPK1ControllerBoard>().FirstOrDefault();

                return SystemInfo != null;
            }
            else
                return false;
        }
        else
        {
            // A usable context means the firmware already talks IIO, so no update is needed.
            RequiresFirmwareUpdate = false;
            return await base.TryBuildSystemInfoAsync();
        }
    }

    protected override string GetRootDrive()
    {
        foreach (var d in DriveInfo.GetDrives()
                                           .Where(d => d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed)))
        {
            var detailsFile = d.RootDirectory.GetFiles("Details.txt", SearchOption.TopDirectoryOnly)?.FirstOrDefault();

            if (detailsFile != null)
            {
                var lines = File.ReadAllLines(detailsFile.FullName);

                if (!lines.Any())
                {
                    throw new InvalidOperationException("Invalid Details.txt file!");
                }

                // Throws if no line starts with "Unique ID:", so a Details.txt from another device
                // ends the search instead of being skipped.
                var ecid = lines.First(line => line.StartsWith("Unique ID:", StringComparison.OrdinalIgnoreCase))
                                .Split(':')[1]
                                .Trim(' ');

                // Characters 8 to 23 and 24 to 39 of the unique ID are read as two 16-digit hex
                // values; an ID shorter than 40 characters throws here.
                var second8 = ecid.Substring(8, 16);
                var third = ecid.Substring(24, 16);

                // Converting hexadecimal string to ulong  
                ulong second8Value = ulong.Parse(second8, NumberStyles.HexNumber);
                ulong thirdValue = ulong.Parse(third, NumberStyles.HexNumber);

                // Perform XOR operation  
                ulong xorResult = second8Value ^ thirdValue;

                // Compare the result with the MAC address  
                if (K1Info.MacAddress == xorResult)
                    return d.RootDirectory.FullName;
            }
        }

        throw new InvalidOperationException($"FLASH drive for this SDP-K1 could not be found!");
    }

    protected override async Task<UsbDeviceInfo?> SelectReconnectedDeviceAsync(IEnumerable<UsbDeviceInfo> devices, string instanceId)
    {
        const int MaxCompatiblePortCount = 3;

        // More candidate devices than the board can expose means the reconnect cannot be matched
        // to this board, so none is chosen.
        if (devices.Count() > MaxCompatiblePortCount)
            return null;

        // Filter the devices by matching the VID/PID.  Compatible devices: SDP-K1, SDP-K2 and Linux.
        string expectedVidPid = $"VID_{K1Info.Vid:X4}&PID_{K1Info.Pid:X4}";

        HashSet<string> vidpids = new() { expectedVidPid,
                                          new SDPK1ControllerBoard().VidPid,
                                          "VID_0456&PID_B66C" }; // Linux

        var matchingDevices = devices.Where(d => d.VidPid != null && vidpids.Contains(d.VidPid));

        // Test each device for a working IIOContext
        foreach (var device in matchingDevices)
        {
            // Get the COM port name if available
            string? comPort = WinUsbUtility.GetComPortNameFromDeviceInfo(device);

            if (!string.IsNullOrEmpty(comPort))
            {
                string simpleComPort = comPort.ToUpperInvariant();

                var uri = $"serial:{simpleComPort},230400";

                try
                {
                    // A device counts as working only if an IIO context opens on its serial port;
                    // the context is disposed right away so the port is free for the real
                    // connection.
                    using var context = await IIOContext.CreateAsync(uri);

                    if (context != null)
                        return device; // Return the device if IIOContext is functional
                }
                catch
                {
                }
            }
        }

        return null; // No working device found
    }
}
