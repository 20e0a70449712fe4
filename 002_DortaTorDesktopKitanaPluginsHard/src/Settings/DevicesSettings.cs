using System.Collections.Generic;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;

/// <summary>
/// The "Additional IIO Devices" settings: serial ports and ethernet hosts that the controller finder
/// opens besides the boards it discovers. Only enabled entries are opened.
/// </summary>
public class DevicesSettings
{
    public List<SerialPortDevice> SerialPortDevices { get; set; } = [];

    public List<EthernetDevice> EthernetDevices { get; set; } = [];

    /// <summary>
    /// Opened as "serial:PortName,BaudRate".
    /// </summary>
    public class SerialPortDevice
    {
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 230400;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Opened as "ip:Host"; Host is an IP address or a host name.
    /// </summary>
    public class EthernetDevice
    {
        public string Host { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
    }
}
