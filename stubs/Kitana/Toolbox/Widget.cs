// Stand-in for the Kitana host's toolbox widget kinds: how a parameter is edited on screen.
namespace DortaTor.Desktop.Toolbox.Enumerations.Numerics;

public enum Widget
{
    Default,
    ReadOnlyTextBox,
    MultiSelect,
    HexNumeric,
}
