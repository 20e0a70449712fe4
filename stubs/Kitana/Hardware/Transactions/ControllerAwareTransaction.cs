// Stand-in for the Kitana host's controller-aware transactions: a transaction on a node, reaching the controller of the node's system.
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Transactions;
using Splat;

namespace DortaTor.Desktop.Kitana.Hardware.Transactions;

public abstract class ControllerAwareTransaction<TParameters, TResult> : Transaction<TParameters, TResult>, IContextTransaction
{
    /// <summary>The node the transaction acts for.</summary>
    public IObjectNode? Context { get; set; }

    /// <summary>The controller of the system the context node belongs to (null when it has none).</summary>
    public IController? Controller => Context?.GetEvalSystem()?.Controller;
}

public record OpenAttachedHardwareParameters(string? HardwareId, EvalSystem.EvalSystem System) : ITransactionParameters;

/// <summary>Opens a built system on the attached controller with the given hardware id.</summary>
public class OpenAttachedHardwareTransaction : Transaction<OpenAttachedHardwareParameters, Nothing>
{
    protected override async Task<Nothing> DoTransactionAsync(OpenAttachedHardwareParameters parameters, CancellationToken cancellation)
    {
        var hardware = Locator.Current.GetServiceOrThrow<IHardwareService>();
        var controller = hardware.Controllers.FirstOrDefault(c => c.HardwareId == parameters.HardwareId)
            ?? throw new InvalidOperationException($"No attached controller has hardware id {parameters.HardwareId}.");
        await hardware.OpenSystemAsync(controller, parameters.System);
        return Nothing.Default;
    }
}
