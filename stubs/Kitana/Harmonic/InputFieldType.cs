// Stand-in for the Kitana host's Harmonic controls library (DortaTor.Desktop.Harmonic): only what the project uses.
namespace DortaTor.Desktop.Harmonic.Enumerations;

public enum InputFieldType
{
    None,
    ComboBox,
    NumericUpDown,
}
