using DynamicData.Binding;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;

/// <summary>
/// An item of the settings tab: its title and description, and the editable list of devices.
/// </summary>
public abstract class DevicesSettingsParameter<TDevice>
{
    protected DevicesSettingsParameter(int id, string name, string description)
    {
        Id = id;
        Name = name;
        Description = description;
    }

    public int Id { get; }
    public string Name { get; }
    public string Description { get; }
    public ObservableCollectionExtended<TDevice> Devices { get; } = [];
}

public class SerialPortDevicesSettingsParameter(int id, string name, string description)
    : DevicesSettingsParameter<SerialPortDevice>(id, name, description);

public class EthernetDevicesSettingsParameter(int id, string name, string description)
    : DevicesSettingsParameter<EthernetDevice>(id, name, description);
