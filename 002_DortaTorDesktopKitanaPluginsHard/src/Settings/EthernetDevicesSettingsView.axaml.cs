using Avalonia.Controls;
using Avalonia.Interactivity;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;

/// <summary>
/// Lists the ethernet devices of an EthernetDevicesSettingsParameter; Add appends an empty one.
/// </summary>
public partial class EthernetDevicesSettingsView : UserControl
{
    public EthernetDevicesSettingsView()
    {
        InitializeComponent();
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as EthernetDevicesSettingsParameter)?.Devices.Add(new EthernetDevice());
    }
}
