/*
 * Finds IIO controllers and keeps the controller list in step with them on each refresh. A refresh
 * queries two finders and the user's enabled serial and network device entries at the same time,
 * then merges what they return. Known controllers not found in this pass that report themselves
 * detached are detached and disposed. Every found controller is then passed to TryAttachAsync. The
 * two libiio helpers at the end check for the library and offer to install it or to uninstall the
 * plugin.
 */
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Settings;
using DortaTor.Desktop.Kitana.Settings.UI.CustomUserSettings;
using DortaTor.Desktop.Kitana.Hardware;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Services;
using DortaTor.Desktop.Toolbox.Extensions;
using Splat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.ControllerFinder
{
    [Singleton]
    public class IIOControllerFinder : ControllerFinderBase, IEnableLogger, IStartupExtension
    {
        /// <summary>
        /// Each finder is given the current ControllerList on every refresh. Their results are
        /// merged in DoRefreshAsync.
        /// </summary>
        private readonly LinuxIIOControllerFinder linuxIIOControllerFinder = new LinuxIIOControllerFinder();
        private readonly TinyIIOControllerFinder tinyIIOControllerFinder = new TinyIIOControllerFinder();

        public override string Title { get; set; } = "IIO Controller Finder";

        public override StartupExtensionPriority StartupPriority => StartupExtensionPriority.TitleBarServices;

        /// <summary>
        /// Adds nothing of its own and defers entirely to the base load.
        /// </summary>
        protected override async Task DoLoadAsync()
        {
            await base.DoLoadAsync();
        }

        protected override async Task DoRefreshAsync()
        {
            // Task.WhenAll returns one result per source, in argument order. If any source faults,
            // the refresh throws before anything is detached or attached.
            IEnumerable<IIOController>[] controllers = await Task.WhenAll(
                tinyIIOControllerFinder.GetControllersAsync(ControllerList),
                linuxIIOControllerFinder.GetControllersAsync(ControllerList),
                GetEthernetAndCOMSettingsControllersAsync());

            // The controllers found in this pass; they are excluded from detaching below and then
            // attached.
            List<IIOController> foundControllers = [.. controllers.SelectMany(c => c)];

            // Known controllers are probed in parallel. Probes that get no answer therefore delay
            // the refresh by about three seconds in total, not three seconds per controller.
            var detachedChecks = await Task.WhenAll(
                ControllerList.OfType<IIOController>().Select(async c => new { Controller = c, IsDetached = await IsControllerDetachedAsync(c) })
            );

            // Except uses the controllers' own equality to drop the ones found again. ToList runs
            // the whole query before the first Detach call.
            foreach (IIOController controller in detachedChecks.Where(x => x.IsDetached).Select(x => x.Controller).Except(foundControllers).ToList())
            {
                Detach(controller);
                controller.Dispose();
            }

            await Task.WhenAll(foundControllers.Select(TryAttachAsync));
        }

        /// <summary>
        /// Returns true only when a fresh attachment state arrives and it is Detached. A locked
        /// controller or a timeout counts as not detached.
        /// </summary>
        private async Task<bool> IsControllerDetachedAsync(IIOController controller)
        {
            // No need to check if we're detached when the device is still in use
            if (controller.LockHandler.IsLocked)
            {
                return false;
            }

            // Subscribe before refreshing: Skip(1) drops the state replayed on subscription so
            // only the answer to the refresh below is awaited. If no new state arrives within
            // three seconds the token cancels, and the controller is not taken as detached.
            Task<ControllerAttachmentState> attachmentStateTask = controller.AttachmentStateObservable.Skip(1).FirstAsync().ToTask(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
            controller.RefreshAttachmentState();
            try
            {
                return await attachmentStateTask == ControllerAttachmentState.Detached;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates Tiny controllers from the serial URIs and Linux controllers from the network
        /// URIs. Each kind is created concurrently, and the serial ones come first in the result.
        /// </summary>
        private async Task<IEnumerable<IIOController>> GetEthernetAndCOMSettingsControllersAsync()
        {
            var (comDevicesToAdd, ipDevicesToAdd) = GetEthernetAndCOMSettingsUris();

            TinyIIOController[] comControllers = await Task.WhenAll(comDevicesToAdd.Select(TinyIIOController.CreateAsync));
            LinuxIIOController[] ipControllers = await Task.WhenAll(ipDevicesToAdd.Select(LinuxIIOController.CreateAsync));

            List<IIOController> controllers = [];
            // OfType leaves out null results, so an entry whose CreateAsync returned null adds no
            // controller.
            controllers.AddRange(comControllers.OfType<TinyIIOController>());
            controllers.AddRange(ipControllers.OfType<LinuxIIOController>());
            return controllers;
        }

        /// <summary>
        /// Looks for the settings tab whose header matches "Additional IIO Devices" by ordinal
        /// comparison. If the tab is missing or holds another settings type, a warning is logged
        /// and both lists are empty.
        /// </summary>
        private (IEnumerable<string> comDevicesToAdd, IEnumerable<string> ipDevicesToAdd) GetEthernetAndCOMSettingsUris()
        {
            ICustomUserSettingsService customSettingsService = Locator.Current.GetServiceOrThrow<ICustomUserSettingsService>();
            CustomSettingsTabViewModel? iioSettingsTab = customSettingsService.GetCustomSettingsTabs().FirstOrDefault(tab => tab.Header.EqualsOrdinal("Additional IIO Devices"));

            if (iioSettingsTab is null)
            {
                this.Log().Warn("IIO Settings tab not found. Cannot get Ethernet and COM IIO device URIs.");
                return ([], []);
            }

            if (iioSettingsTab.SettingsSource is not DevicesSettings devicesSettings)
            {
                this.Log().Warn("IIO Settings source is not of type DevicesSettings. Cannot get Ethernet and COM IIO device URIs.");
                return ([], []);
            }

            // For example, an enabled COM3 entry at 115200 baud yields "serial:COM3,115200", and
            // an enabled host named board yields "ip:board". Disabled entries are skipped, and
            // both queries run lazily when enumerated.
            IEnumerable<string> COMdevices = devicesSettings.SerialPortDevices.Where(d => d.Enabled).Select(device => $"serial:{device.PortName},{device.BaudRate}");
            IEnumerable<string> IPdevices = devicesSettings.EthernetDevices.Where(d => d.Enabled).Select(device => $"ip:{device.Host}");

            return (COMdevices, IPdevices);
        }

        /// <summary>
        /// Only checks that libiio1.dll exists in the system folder. It neither loads the library
        /// nor checks its version.
        /// </summary>
        private static bool IsLibiioInstalled()
        {
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string libiioPath = Path.Combine(systemDir, "libiio1.dll");
            if (!File.Exists(libiioPath))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows an error box with install and uninstall choices. Any other result, such as OK,
        /// does nothing.
        /// </summary>
        private async Task ShowLibiioMissingDialogAsync()
        {
            IMessageBoxHandle messageBoxHandle = Locator.Current.GetServiceOrThrow<IMessageBoxService>().CreateMessageBox("libiio Not Found", "The Hardware IIO plugin requires libiio 1.x to be installed on the system. Please install libiio or uninstall this plugin.", MessageBoxButton.OK);
            messageBoxHandle.CustomPrimaryButtonText = "Install libiio";
            messageBoxHandle.CustomSecondaryButtonText = "Uninstall Plugin";
            messageBoxHandle.Type = MessageBoxType.Error;
            MessageBoxResult result = await messageBoxHandle.ShowAsync();

            if (result == MessageBoxResult.Custom1)
            {
                // UseShellExecute is required to open a web address through the default handler in
                // .NET.
                Process.Start(new ProcessStartInfo("https://github.com/dortatorinc/libiio/releases") { UseShellExecute = true });
            }
            else if (result == MessageBoxResult.Custom2)
            {
                Version? pluginVersion = typeof(HardwareIIOPlugin).Assembly.GetName().Version;
                // Identifies this plugin by its id string and this assembly's version, with the
                // other two parts left null.
                PluginIdentity identity = new PluginIdentity("DortaTor.Desktop.Kitana.Plugins.Hardware.IIO", new(pluginVersion!, null, null));
                await Locator.Current.GetServiceOrThrow<IPluginLifecycleService>().TryUninstallPluginsAsync([identity], CancellationToken.None);
            }
        }
    }
}
