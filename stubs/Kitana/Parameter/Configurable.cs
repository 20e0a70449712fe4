// Stand-in for the Kitana host's configuration markers: [Configurable] properties are ones the user may set; IConfigurable exposes a value.
namespace DortaTor.Desktop.Kitana.Parameter;

[AttributeUsage(AttributeTargets.Property)]
public class ConfigurableAttribute : Attribute
{
}

public interface IConfigurable<out T>
{
    T Value { get; }
}

/// <summary>A node that holds a collection of parameters.</summary>
public interface IContainsParameterCollection
{
    IParameterCollection Parameters { get; }
}
