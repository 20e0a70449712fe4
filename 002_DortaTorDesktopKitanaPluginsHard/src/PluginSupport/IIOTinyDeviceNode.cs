using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

/// <summary>
/// Device node of a board running tiny IIO firmware. Beside the node's own device, the board's
/// system configuration device "system_config" holds the firmware's settings: its
/// device attributes form one group named after it, each of its channels one more group named after
/// the channel (keyed "channel.attribute"), and writing its reconfigure_system attribute applies
/// them.
/// </summary>
public abstract class IIOTinyDeviceNode : IIODeviceNode
{
    private const string ReconfigureSystemAttributeName = "reconfigure_system";
    private const string SystemConfigIIODeviceName = "system_config";

    /// <summary>
    /// Group name to the unique ids of its parameters in Parameters; empty when the board has no
    /// system configuration.
    /// </summary>
    public IDictionary<string, IList<string>> SystemConfigParameterLookup { get; private set; } = new Dictionary<string, IList<string>>();

    /// <summary>
    /// The reconfigure_system attribute's parameter, or null when the board has none.
    /// </summary>
    public AttributeParameter? SystemConfigApplyReconfigureParameter { get; private set; }

    /// <summary>
    /// Rebuilds the node after its system configuration or firmware changed. The context is created
    /// anew first, since a reconfigured board can show other devices and attributes; the
    /// re-initialization then rebuilds the tabs.
    /// </summary>
    public async Task UpdateSystemConfigParametersAsync()
    {
        await new GetIIOContextHandler { Context = this }.ExecuteAsync(new GetIIOContextHandler.GetContextParameters(true));
        await InitializeNodeAsync();
    }

    protected override async Task CreateDeviceAttributeParametersAsync()
    {
        await base.CreateDeviceAttributeParametersAsync();

        var systemConfigDevice = Context?.Devices.FirstOrDefault(d => d.Name.EqualsOrdinal(SystemConfigIIODeviceName));
        if (systemConfigDevice == null)
        {
            LogHost.Log(this).Info($"No {SystemConfigIIODeviceName} device in context {Context?.Uri}; the node has no system configuration.");
            return;
        }

        var lookup = new Dictionary<string, IList<string>>();
        var deviceParameters = await CreateAttributeParametersAsync(systemConfigDevice.Attributes);
        SystemConfigApplyReconfigureParameter = deviceParameters.FirstOrDefault(p => p.UniqueId.EqualsOrdinal(ReconfigureSystemAttributeName));
        AddSystemConfigGroup(lookup, systemConfigDevice.Name, deviceParameters);

        foreach (var channel in systemConfigDevice.Channels)
        {
            AddSystemConfigGroup(lookup, channel.GetName(), await CreateAttributeParametersAsync(channel.Attributes));
        }

        SystemConfigParameterLookup = lookup;
    }

    internal override void ResetIIOAttributeParameters()
    {
        base.ResetIIOAttributeParameters();
        SystemConfigParameterLookup = new Dictionary<string, IList<string>>();
        SystemConfigApplyReconfigureParameter = null;
    }

    /// <summary>
    /// Every parameter joins the node's parameters; the reconfigure parameter is kept out of the
    /// group, and a group left empty is not listed.
    /// </summary>
    private void AddSystemConfigGroup(IDictionary<string, IList<string>> lookup, string groupName, IEnumerable<AttributeParameter> parameters)
    {
        var keys = new List<string>();
        foreach (var parameter in parameters)
        {
            Parameters.Add(parameter);
            if (parameter != SystemConfigApplyReconfigureParameter)
            {
                keys.Add(parameter.UniqueId);
            }
        }

        if (keys.Count > 0)
        {
            lookup[groupName] = keys;
        }
    }
}
