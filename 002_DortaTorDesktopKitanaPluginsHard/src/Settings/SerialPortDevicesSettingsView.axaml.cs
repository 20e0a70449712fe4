using Avalonia.Controls;
using Avalonia.Interactivity;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;

/// <summary>
/// Lists the serial port devices of a SerialPortDevicesSettingsParameter; Add appends an empty one.
/// </summary>
public partial class SerialPortDevicesSettingsView : UserControl
{
    public SerialPortDevicesSettingsView()
    {
        InitializeComponent();
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as SerialPortDevicesSettingsParameter)?.Devices.Add(new SerialPortDevice());
    }
}
