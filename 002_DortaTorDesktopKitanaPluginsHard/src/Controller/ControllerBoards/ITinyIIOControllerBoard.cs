namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;

/// <summary>
/// A board that runs tiny IIO firmware. Every class implementing it in this assembly is registered
/// by the plugin.
/// </summary>
public interface ITinyIIOControllerBoard
{
    /// <summary>
    /// USB id such as "VID_0483&amp;PID_374E", used to find the board's port and drive.
    /// </summary>
    string VidPid { get; }

    /// <summary>
    /// Matched ordinally against the context's hw_carrier attribute.
    /// </summary>
    string Carrier { get; }
}
