namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

using DortaTor.Desktop.Kitana.EvalSystem;
using DortaTor.Desktop.Kitana.Hardware.Transactions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Transactions;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Attempts to load the debugger version of the given <see cref="IIOController"/>.
/// <br/>
/// The debugger version is a simple system that only connects to the IIO Context.
/// </summary>
internal class OpenGenericIIODebuggerTransaction : Transaction<OpenGenericIIODebuggerTransaction.OpenGenericIIOParameters, Nothing>
{
    /// <inheritdoc/>
    protected override async Task<Nothing> DoTransactionAsync(OpenGenericIIOParameters parameters, CancellationToken cancellation)
    {
        IIOController controller = parameters.Controller;

        // Build system info only when it is missing, so existing info is reused rather than
        // rebuilt on every open.
        if (controller.SystemInfo is null)
        {
            await controller.TryBuildSystemInfoAsync();
        }

        EvalSystemInfo? currentSystem = controller.SystemInfo;

        // Building can still leave the info null, so it is checked again after the attempt rather
        // than assumed.
        if (currentSystem is null)
        {
            throw new InvalidOperationException($"Could not get {nameof(controller.SystemInfo)} for {controller.Name}!");
        }

        // The debugger system keeps only the title of the controller's system info; a null title
        // becomes an empty string so a debugger system can still be built.
        EvalSystemInfo sysInfo = IIOController.BuildDebuggerSystemInfo(currentSystem.Title ?? "");

        EvalSystem? sys = await controller.SystemBuilder.BuildSystemAsync(sysInfo);

        if (sys is null)
        {
            throw new InvalidOperationException($"Could not build debug system for {currentSystem.Title}!");
        }

        // The debugger system is opened against the controller's own hardware ID.
        await new OpenAttachedHardwareTransaction().ExecuteAsync(new(controller.HardwareId, sys));

        return Nothing.Default;
    }

    /// <summary>
    /// Parameters for the <see cref="OpenGenericIIODebuggerTransaction"/>.
    /// </summary>
    /// <param name="Controller">The <see cref="IIOController"/> to create a debugger for.</param>
    internal record OpenGenericIIOParameters(IIOController Controller)
        : ITransactionParameters;
}
