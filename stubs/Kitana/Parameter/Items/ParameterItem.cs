// Stand-in for the Kitana host's ParameterItem: one selectable value of a parameter.
namespace DortaTor.Desktop.Kitana.Parameter.Items;

public class ParameterItem<T>
{
    public ParameterItem(T rawValue, string? displayName = null, bool isEnabled = true)
    {
        RawValue = rawValue;
        DisplayName = displayName ?? rawValue?.ToString() ?? string.Empty;
    }

    public T RawValue { get; }
    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
