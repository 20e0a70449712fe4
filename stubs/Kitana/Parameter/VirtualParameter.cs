// Stand-in for the Kitana host's VirtualParameter: a parameter held in software only, with no device behind it.
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Parameter;

public class VirtualParameter<T> : ParameterBase<T>
{
    /// <summary>The display name is the name.</summary>
    public VirtualParameter(string name, T value) : this(name, name, value)
    {
    }

    public VirtualParameter(string name, string displayName, T value) : this(name, displayName, value, value)
    {
    }

    public VirtualParameter(string name, string displayName, T value, T defaultValue, Widget widget = Widget.Default)
        : base(name, displayName, value, defaultValue, widget)
    {
    }
}
