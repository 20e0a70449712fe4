/*
 * Specialises the IIO controller for Linux boards. Identity comes from the board's hw_session_id
 * attribute when present, and IP-connected boards also get an SSH client. CreateAsync installs the
 * context first and only then tries SSH, so an SSH failure is logged but a working controller is
 * still returned.
 */
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Toolbox.Extensions;
using Renci.SshNet;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller
{
    public class LinuxIIOController : IIOController
    {

        /// <summary>
        /// Because the Context setter builds the system builder from HardwareId, the builder is
        /// keyed by the session id when that attribute exists, and by the URI otherwise.
        /// </summary>
        public override string? HardwareId =>
            Context!.Attributes.TryGetValue("hw_session_id", out var id)
                ? id
                : Context.Uri;

        public SshClient? SSHClient { get; private set; }

        /// <summary>
        /// Hides the base factory so it returns the derived type; calls made through
        /// IIOController.CreateAsync still produce a plain IIOController.
        /// </summary>
        new public static async Task<LinuxIIOController?> CreateAsync(string uri)
        {
            var controller = new LinuxIIOController();
            var result = await controller.TrySetContextAsync(uri);
            if (!result)
            {
                LogHost.Default.Error($"Failed to create controller for {uri}");
                return default;
            }

            if (controller.Context!.ConnectionType == IIOContext.Backend.IP)
            {
                try
                {
                    await controller.TryCreateSSHClientAsync();
                }
                catch (Exception e)
                {
                    LogHost.Default.Error($"Failed to connect to SSH client for {uri}: {e.Message}");
                }
            }

            return controller;
        }

        /// <summary>
        /// Connects only for IP backends. The host comes from the ip,ip-addr attribute, or a fixed
        /// fallback name if that is absent. A client already connected to the same host is reused.
        /// Otherwise a new password-authenticated client is built, and it becomes SSHClient only
        /// after Connect succeeds, so a failed attempt leaves the previous client in place.
        /// </summary>
        public async Task<bool> TryCreateSSHClientAsync()
        {
            if (Context!.ConnectionType != IIOContext.Backend.IP)
            {
                this.Log().Warn("SSH client is only available for IP connections.");
                return false;
            }

            if (!Context.Attributes.TryGetValue("ip,ip-addr", out var ip))
            {
                ip = "iio-device.example";
            }

            if (SSHClient is null || !SSHClient.IsConnected || !SSHClient.ConnectionInfo.Host.EqualsOrdinal(ip))
            {

                this.Log().Info($"Connecting to SSHClient at {ip}...");
                try
                {
                    var connectionInfo = new PasswordConnectionInfo(ip, "root", LinuxHelpers.BoardPassword("<ssh-password>"));
                    var client = new SshClient(connectionInfo);
                    // SshClient.Connect blocks, so it runs on the thread pool to keep the caller's
                    // thread free.
                    await Task.Run(client.Connect);
                    SSHClient = client;
                }
                catch (Exception e)
                {
                    this.Log().Error($"Failed to connect to the SSH server. Exception: {e}");
                    return false;
                }
            }

            // Reports the client's live connection status rather than whether a connect was
            // attempted.
            return SSHClient is not null && SSHClient.IsConnected;
        }
    }
}
