/*
 * Loads the IIO hardware plugin. On load it registers each concrete ITinyIIOControllerBoard class
 * in its own assembly as a lazy singleton. It then builds a settings tab for extra serial and
 * Ethernet devices and maps the two settings view models to their views. The tab's WriteTo and
 * ReadFrom delegates copy device lists in both directions between the view models and one shared
 * DevicesSettings object. The tab is kept in a field so that DoUnload can unregister and dispose
 * it.
 */
using DortaTor.Desktop.Kitana.Core.Plugin;
using DortaTor.Desktop.Kitana.DependencyInjection;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller.ControllerBoards;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using DortaTor.Desktop.Kitana.UI.Extensions;
using DortaTor.Desktop.Toolbox.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using static DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings.DevicesSettings;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO;

[Plugin("Hardware.IIO", "IIO Hardware", "IIO hardware for testing", Version = "0.2.0")]
public class HardwareIIOPlugin : PluginBase
{
    public const string IIODevicesSettingsHeader = "Additional IIO Devices";

    private CustomSettingsTabViewModel settingsTabViewModel;
    private ICustomUserSettingsService settingsService;

    protected override void DoLoad()
    {
        base.DoLoad();

        // Register built-in tiny boards
        Type tinyIIOBoardType = typeof(ITinyIIOControllerBoard);
        // Only this assembly is scanned, and interfaces and abstract classes are skipped, because
        // Activator.CreateInstance needs a concrete class with a public parameterless constructor.
        var tinyIIOBoards = typeof(HardwareIIOPlugin).Assembly
            .GetTypes()
            .Where(t => t != null && t.IsClass && !t.IsAbstract && tinyIIOBoardType.IsAssignableFrom(t))
            .ToList();
        foreach (Type type in tinyIIOBoards)
        {
            // Every board is registered under the interface type, not its own type. The foreach
            // variable is fresh on each iteration, so each lazy factory creates its own board
            // type.
            serviceLocator.RegisterLazySingleton(() => Activator.CreateInstance(type), tinyIIOBoardType);
        }

        //Create the settings for the new source and ViewModel elements
        settingsService = serviceLocator.GetServiceOrThrow<ICustomUserSettingsService>();

        // The same instance is captured by both delegates and also set as SettingsSource, so
        // ReadFrom later reads what WriteTo fills.
        var settingsSource = new DevicesSettings();
        var serialSettingsVm = new SerialPortDevicesSettingsParameter(0, "Serial Ports", "Add Serial Ports to include in the IIO Device search");
        var ethernetSettingsVm = new EthernetDevicesSettingsParameter(0, "Ethernet", "Add IP addresses or hostnames to include in the IIO Device search");

        //Registers the settings tab with the App's UI
        settingsService.RegisterSettingsTab(settingsTabViewModel = new CustomSettingsTabViewModel
        {
            Header = IIODevicesSettingsHeader,
            Details = "Register additional IIO devices",
            Items = [serialSettingsVm, ethernetSettingsVm],
            WriteTo = s => { //How to save the user's settings to file
                // Clearing before AddRange replaces the stored list; without it every save would
                // append the devices again.
                settingsSource.SerialPortDevices.Clear();
                settingsSource.SerialPortDevices.AddRange(serialSettingsVm.Devices);
                settingsSource.EthernetDevices.Clear();
                settingsSource.EthernetDevices.AddRange(ethernetSettingsVm.Devices);
            },
            ReadFrom = s => { //How to read the user's settings from file (i.e. the inverse of WriteTo)
                // Clearing first keeps each view model list an exact copy of the stored one,
                // instead of a merge.
                serialSettingsVm.Devices.Clear();
                serialSettingsVm.Devices.AddRange(settingsSource.SerialPortDevices);

                ethernetSettingsVm.Devices.Clear();
                ethernetSettingsVm.Devices.AddRange(settingsSource.EthernetDevices);
            },
            SettingsSource = settingsSource
        });

        //Register UI-related services
        serviceLocator.RegisterViewForViewModel<SerialPortDevicesSettingsParameter, SerialPortDevicesSettingsView>();
        serviceLocator.RegisterViewForViewModel<EthernetDevicesSettingsParameter, EthernetDevicesSettingsView>();
    }

    protected override void DoUnload()
    {
        base.DoUnload();

        // The field is null if DoLoad never reached the registration, or once an earlier unload
        // ran, so a second unload does nothing.
        if (settingsTabViewModel is not null)
        {
            // settingsService is null-checked separately, since it is only set once DoLoad has
            // resolved it.
            settingsService?.UnRegisterSettingsTab(settingsTabViewModel);
            settingsTabViewModel.Dispose();
            settingsTabViewModel = null;
        }
    }
}
