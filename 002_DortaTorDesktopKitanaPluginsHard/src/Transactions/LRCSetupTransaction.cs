/*
 * Prepares a Linux IIO board over SSH for the current hardware carrier before the IIO context is
 * used again. SetupParameters must run first: it finds the carrier's Resources folder in the
 * plugin tree and fills the SSH client, controller and path fields that the other methods read.
 * DoTransactionAsync then syncs resources, kernel, overlays, bitstream and config by comparing
 * hashes and copying only what differs. It then runs the caller's CustomSetup, re-opens the
 * context and checks that the expected devices exist. Each board step is a shell command sent
 * through LinuxHelpers.WriteRead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware.Transactions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux;
using DortaTor.Desktop.Kitana.Services;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using Renci.SshNet;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

[TransactionAttribute("lrc_setup", IsScriptable = false)]
public class LRCSetupTransaction : ControllerAwareTransaction<LRCParameters, Nothing>, IContextTransaction
{
    /// <summary>
    /// Resolved through the Splat locator when the transaction object is constructed, not when it
    /// runs.
    /// </summary>
    private readonly IToastService toast = Locator.Current.GetServiceOrThrow<IToastService>();
    /// <summary>
    /// These fields start empty and are filled by SetupParameters; the methods below dereference
    /// SSHClient and LinuxController with ! on that basis.
    /// </summary>
    private SshClient? SSHClient;
    private string hwCarrier = string.Empty;
    private string pluginResourcesPath = string.Empty;
    private string embeddedCarrierLocation = string.Empty;
    private LinuxIIOController? LinuxController;

    /// <summary>
    /// Brings the board in line with the plugin: the carrier Resources folder is uploaded when the
    /// board's copy differs by SHA-1, a differing kernel is copied to /boot and the board rebooted,
    /// the overlays and config go to the active folder and are reloaded when something changed (or
    /// ForceReloadOverlay), then CustomSetup runs and the context is re-opened.
    /// </summary>
    protected override async Task<Nothing> DoTransactionAsync(LRCParameters parameters, CancellationToken cancellation)
    {
        SetupParameters();
        var resources = parameters.Resources;

        // Example: local file <res>\dt\a.dtbo gives the relative path dt\a.dtbo, which becomes
        // <carrier location>/dt/a.dtbo on the board, so boardFiles and localFiles line up index by
        // index.
        var localFiles = Directory.GetFiles(pluginResourcesPath, "*", SearchOption.AllDirectories);
        var boardFiles = localFiles.Select(f =>
            $"{embeddedCarrierLocation}/{Path.GetRelativePath(pluginResourcesPath, f).Replace('\\', '/')}").ToArray();
        // The local SHA-1 list is built in the same order as boardFiles, and any mismatch leads to
        // one upload of the whole folder.
        bool changed = !LinuxHelpers.CompareFilesToHash(SSHClient!, boardFiles, localFiles.Select(GetSha1).ToArray());
        if (changed)
        {
            toast.Show("LRC Setup", $"Copying {hwCarrier} resources to the board");
            LinuxHelpers.WriteFolderToEvb(new DirectoryInfo(pluginResourcesPath), embeddedCarrierLocation,
                SSHClient!.ConnectionInfo.Host);
        }

        // CheckKernel returns false when the chosen kernel file differs from /boot/uImage on the
        // board.
        if (!CheckKernel(resources, out string kernelPath))
        {
            toast.Show("LRC Setup", $"Loading kernel {kernelPath}, the board reboots");
            LinuxHelpers.WriteRead(SSHClient!, $"cp {kernelPath} /boot/uImage", false);
            LinuxHelpers.WriteRead(SSHClient!, "reboot", true);
            // Waits up to 120000 ms (two minutes) for the board to come back; on failure the
            // returned error text becomes the TimeoutException message.
            var (success, error) = await TryWaitForRebootAsync(120000);
            if (!success)
            {
                throw new TimeoutException(error);
            }

            // Forces the config copy and overlay reload below even when the resource files already
            // matched.
            changed = true;
        }

        // Runs on every call, not only when changed is set; it copies overlays only if one differs
        // from the active folder.
        CopyDtboToActiveDir(resources);

        if (changed || parameters.ForceReloadOverlay)
        {
            // A null or empty ConfigFilePath skips the config copy but not the overlay reload.
            if (!string.IsNullOrEmpty(resources.ConfigFilePath))
            {
                CopyCfgToActiveDir(resources.ConfigFilePath, EmbeddedPaths.ActiveLocation);
            }

            await ReloadOverlaysAsync(resources, parameters.BitstreamFilePathLocator);
        }

        parameters.CustomSetup?.Invoke();

        // The context is re-opened with its own URI; a false result aborts the transaction.
        if (!await LinuxController!.Context.TrySetURIAsync(LinuxController.Context.Uri))
        {
            throw new InvalidOperationException($"Could not re-open the IIO context {LinuxController.Context.Uri}");
        }

        // A null ContextDeviceNames is treated as empty, so no device check happens; otherwise
        // each listed name must match a device name exactly.
        var missing = (parameters.ContextDeviceNames ?? [])
            .Where(name => !LinuxController.Context.Devices.Any(d => d.Name == name)).ToList();
        if (missing.Any())
        {
            throw new InvalidOperationException($"IIO context lacks the devices {string.Join(", ", missing)}");
        }

        return Nothing.Default;
    }

    private void SetupParameters()
    {
        // The plugin's load path comes from the evaluation system metadata; a missing link
        // anywhere in that chain yields null.
        string? pluginDir = Context.GetEvalSystem()?.Info.Metadata?.LoadContext?.LoadPath;

        if (pluginDir is null)
        {
            throw new InvalidOperationException("Plugin is not available in the current context.");
        }

        var linuxController = Controller as LinuxIIOController;

        if (linuxController is null)
        {
            throw new InvalidCastException("Controller is not a LinuxIIOController");
        }

        // Example: a carrier attribute of "Board X" becomes "board_x", used both for the local
        // folder name and for the board path.
        hwCarrier = linuxController.Context.Attributes["hw_carrier"].Replace(" ", "_")
            .ToLowerInvariant();
        string resourceDirPattern = "Resources" + Path.DirectorySeparatorChar + hwCarrier;

        // Searches the whole plugin tree and takes the first folder ending in Resources/<carrier>
        // (with the platform's separator), ignoring case. If several match, enumeration order picks one.
        string? pluginResourcePath = Directory
           .EnumerateDirectories(pluginDir, "*", SearchOption.AllDirectories)
           .FirstOrDefault(d => d.EndsWith(resourceDirPattern, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrEmpty(pluginResourcePath) || !Directory.Exists(pluginResourcePath))
        {
            throw new DirectoryNotFoundException(
                $"Could not find Resources directory for {hwCarrier} in {pluginDir}");
        }

        this.pluginResourcesPath = pluginResourcePath;
        embeddedCarrierLocation = $"{EmbeddedPaths.CarriersLocation}/{hwCarrier}";

        LinuxController = linuxController;

        if (LinuxController.SSHClient is null)
        {
            throw new NullReferenceException("SSHClient is not initialized for the controller");
        }

        SSHClient = LinuxController.SSHClient;

        SSHClient.AssertNotNull(nameof(SSHClient),
            $"SetupFpgaHandler requires an {nameof(SSHClient)}: {LinuxController.Context.Uri}");
    }

    private async Task<(bool Success, string Error)> TryWaitForRebootAsync(int timeoutMs)
    {
        var transaction = new WaitForRebootTransaction();
        return await transaction.ExecuteAsync(new WaitForRebootTransactionParameters(SSHClient!, timeoutMs));
    }

    /// <summary>
    /// Uses KernelFilePath when set, else EmbeddedPaths.DefaultKernelFile; kernelPath is returned
    /// in both cases so the caller can name and copy it.
    /// </summary>
    private bool CheckKernel(LRCResources resources, out string kernelPath)
    {
        kernelPath = !string.IsNullOrEmpty(resources.KernelFilePath)
            ? resources.KernelFilePath : EmbeddedPaths.DefaultKernelFile;

        LinuxPathValidator.ValidateFilePath(kernelPath, nameof(kernelPath));

        string uimagePath = "/boot/uImage";
        return LinuxHelpers.CompareFilesOnEvb(SSHClient!, kernelPath, uimagePath);
    }

    private async Task ReloadOverlaysAsync(LRCResources resources,
        Func<IEnumerable<DeviceTreeProperty>, string> bitstreamSelector)
    {
        // The mezzanine marker file is removed and the driver unbound before the new bitstream and
        // overlays load; the marker is recreated only after ImplementOverlays.
        LinuxHelpers.WriteRead(SSHClient!, $"rm {EmbeddedPaths.ActiveLocation}/hw_mezzanine", false);
        LinuxHelpers.WriteRead(SSHClient!, $"{resources.DriverToUnbindCmd}/unbind", false);

        CopyBitstreamToActiveDir(resources, bitstreamSelector);
        ImplementOverlays();

        LinuxHelpers.WriteRead(SSHClient!, $"touch {EmbeddedPaths.ActiveLocation}/hw_mezzanine", false);

        string hwMezzanine = LinuxController!.Context.Attributes["hw_mezzanine"];
        // The attribute value is validated because it is interpolated into the echo command below.
        LinuxPathValidator.ValidateShellArgument(hwMezzanine, nameof(hwMezzanine));

        LinuxHelpers.WriteRead(SSHClient!, $"echo {hwMezzanine} > {EmbeddedPaths.ActiveLocation}/hw_mezzanine", false);

        // The result is ignored here; DoTransactionAsync re-opens the context again afterwards and
        // checks that result.
        await LinuxController.Context.TrySetURIAsync(LinuxController.Context.Uri);
    }

    private void CopyBitstreamToActiveDir(LRCResources resources,
        Func<IEnumerable<DeviceTreeProperty>, string> bitstreamSelector)
    {
        // The caller's selector picks the bitstream file name from the device tree properties; the
        // name is taken as relative to the carrier folder.
        string bitstreamFile = bitstreamSelector(resources.DTProperties);
        string bitstreamFilePath = $"{embeddedCarrierLocation}/{bitstreamFile}";

        LinuxPathValidator.ValidateFilePath(bitstreamFilePath, nameof(bitstreamFilePath));

        // Only the last '/' segment is kept, so "fpga/top.bin" lands as <active>/top.bin.
        string fileName = bitstreamFilePath.Split('/').LastOrDefault();
        string fileInActivePath = $"{EmbeddedPaths.ActiveLocation}/{fileName}";

        bool isSameSha = LinuxHelpers.CompareFilesOnEvb(SSHClient!, bitstreamFilePath, fileInActivePath);

        if (!isSameSha)
        {
            string cmd = $"cp {bitstreamFilePath} {EmbeddedPaths.ActiveLocation}/";
            LinuxHelpers.WriteRead(SSHClient!, cmd, false);
        }
    }

    private void CopyDtboToActiveDir(LRCResources resources)
    {
        // Maps an overlay path to its file name in the active folder, for example "dt/a.dtbo" to
        // <active>/a.dtbo.
        static string activeDtboPath(string dtbo)
            => $"{EmbeddedPaths.ActiveLocation}/{dtbo.Split('/').LastOrDefault()}";

        LinuxPathValidator.ValidateFilePaths(
            resources.OverlayFilePaths.Select(dtbo => $"{embeddedCarrierLocation}/{dtbo}"),
            nameof(resources.OverlayFilePaths));

        // If any overlay differs, every overlay is copied, not just the changed ones; All stops
        // comparing at the first mismatch.
        if (!resources.OverlayFilePaths.All(dtbo =>
                    LinuxHelpers.CompareFilesOnEvb(SSHClient!, $"{embeddedCarrierLocation}/{dtbo}", activeDtboPath(dtbo))))
        {
            IEnumerable<string> cmds = resources.OverlayFilePaths.Select(dtbo =>
                $"cp {embeddedCarrierLocation}/{dtbo} {EmbeddedPaths.ActiveLocation}/");
            // Joined with && so the copies run as one command and stop at the first failing cp.
            string combinedCmds = string.Join("&&", cmds);
            LinuxHelpers.WriteRead(SSHClient!, combinedCmds, false);
        }
    }

    private void CopyCfgToActiveDir(string configToCopy, string destination)
    {
        // configToCopy is relative to the carrier folder on the board.
        string cmd = $"cp {embeddedCarrierLocation}/{configToCopy} {destination}";
        LinuxHelpers.WriteRead(SSHClient!, cmd, false);
    }

    /// <summary>
    /// Returns the lowercase hex SHA-1 of a local file, 40 characters long; a read failure is
    /// logged and yields an empty string instead of throwing.
    /// </summary>
    private string GetSha1(string filename)
    {
        try
        {
            using FileStream fileStream = File.OpenRead(filename);
            using var sha = System.Security.Cryptography.SHA1.Create();
            return BitConverter.ToString(sha.ComputeHash(fileStream))
                .Replace("-", string.Empty)
                .ToLower();
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Error: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs the board scripts in order: bitstream load, overlay load, then LED configuration.
    /// </summary>
    private void ImplementOverlays()
    {
        LinuxHelpers.WriteRead(SSHClient!, EmbeddedPaths.ScriptPaths.LoadBitstream, false);
        LinuxHelpers.WriteRead(SSHClient!, EmbeddedPaths.ScriptPaths.LoadEvbOverlay, false);
        LinuxHelpers.WriteRead(SSHClient!, EmbeddedPaths.ScriptPaths.ConfigureLeds, false);
    }
}
