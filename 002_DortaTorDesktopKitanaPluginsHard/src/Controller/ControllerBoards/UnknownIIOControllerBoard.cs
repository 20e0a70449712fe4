/*
 * Fallback board description that TinyIIOController uses when no registered board's carrier
 * matches the context's hw_carrier attribute.
 */
namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;

public class UnknownIIOControllerBoard: ITinyIIOControllerBoard
{
    public string Carrier => string.Empty;
    public string VidPid => string.Empty;
}
