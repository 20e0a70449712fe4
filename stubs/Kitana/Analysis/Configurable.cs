// Stand-in for the Kitana host's analysis: a data provider's [Configurable] capture setting shown as a parameter.
using System.Reflection;

namespace DortaTor.Desktop.Kitana.Parameter;

internal interface IConfigurableParameter
{
    void Refresh();
}

/// <summary>A parameter over a [Configurable] property: a user edit sets the property.</summary>
public class ConfigurableParameter<T> : VirtualParameter<T>, IConfigurableParameter
{
    private readonly object owner;
    private readonly PropertyInfo property;

    public ConfigurableParameter(object owner, PropertyInfo property)
        : base(property.Name.ToLowerInvariant(), property.Name, (T)property.GetValue(owner)!)
    {
        this.owner = owner;
        this.property = property;
    }

    public override async Task<bool> TrySetDataAsync(T value)
    {
        if (!await base.TrySetDataAsync(value)) return false;
        property.SetValue(owner, value);
        return true;
    }

    /// <summary>Shows the property's current value.</summary>
    void IConfigurableParameter.Refresh() => SoftwareValue = (T)property.GetValue(owner)!;
}
