/*
 * Describes one controller board type by its USB VID/PID text and the carrier name matched against
 * the context's hw_carrier attribute.
 */
namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;

// ReSharper disable once InconsistentNaming
internal class H563ControllerBoard:ITinyIIOControllerBoard
{
    public string VidPid => "VID_0483&PID_374E";
    public string Carrier => "NUCLEO-H563ZI";
}
