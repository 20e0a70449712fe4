/*
 * Board description giving the USB VID/PID and the carrier name used to recognise this board type.
 */
namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;

internal class SDPK1ControllerBoard:ITinyIIOControllerBoard
{
    public string VidPid => "VID_0D28&PID_0204";
    public string Carrier => "sdp_k1";
}
