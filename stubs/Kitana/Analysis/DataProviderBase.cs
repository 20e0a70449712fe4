// Stand-in for the Kitana host's analysis: the base of the data providers that fill channels on a capture.
using System.Reflection;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;

namespace DortaTor.Desktop.Kitana.Analysis;

/// <summary>
/// Fills the channels of an analysis node with samples. Each [Configurable] property of the provider
/// becomes a parameter in <see cref="Parameters"/>, keyed by its lowercased name; setting the
/// parameter sets the property.
/// </summary>
public abstract class DataProviderBase
{
    private readonly ParameterCollection parameters = new("Capture Settings");

    protected DataProviderBase()
    {
        foreach (var property in GetType().GetProperties().Where(p => p.GetCustomAttribute<ConfigurableAttribute>(true) != null))
        {
            var parameterType = typeof(ConfigurableParameter<>).MakeGenericType(property.PropertyType);
            parameters.Add((IParameter)Activator.CreateInstance(parameterType, this, property)!);
        }
    }

    public virtual IObjectNode? Parent { get; set; }

    /// <summary>The channels of the analysis node this provider captures for.</summary>
    public IEnumerable<Channel> Channels { get; set; } = [];

    /// <summary>The [Configurable] properties as parameters, showing the properties' current values.</summary>
    public IParameterCollection Parameters
    {
        get
        {
            foreach (var parameter in parameters.OfType<IConfigurableParameter>()) parameter.Refresh();
            return parameters;
        }
    }

    public abstract Task CaptureDataAsync(IEnumerable<Channel> channels);

    public virtual Task StopContinuousCaptureAsync(IEnumerable<Channel> channels) => Task.CompletedTask;
}
