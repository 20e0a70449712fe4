// Stand-in for the Kitana host's controller interfaces: a controller reaches one board; its system builder turns the board's id into a system.
using DortaTor.Desktop.Kitana.EvalSystem;

namespace DortaTor.Desktop.Kitana.Hardware.Interfaces;

public enum ControllerAttachmentState
{
    Missing,
    Ready,
    Error,
    /// <summary>The board no longer answers: what a controller in <see cref="Error"/> reports, so the host detaches it.</summary>
    Detached = Error,
}

public enum TransportMode
{
    Unknown,
    USB,
    Local,
    IP,
    Serial,
}

public interface IController
{
    string? HardwareId { get; }
    EvalSystemInfo? SystemInfo { get; }
    ISystemBuilder? SystemBuilder { get; }
    ControllerAttachmentState AttachmentState { get; }
    LockHandler LockHandler { get; }
    Task<bool> TryBuildSystemInfoAsync();
}

public interface ISystemBuilder
{
    /// <summary>Records the controller's carrier; the built system info carries it.</summary>
    void SetControllerCompatibility(string carrier);
    /// <summary>The system of the first loaded plugin's node class whose EvalBoardId is one of the ids, else an UnknownEvalSystemInfo.</summary>
    Task<EvalSystemInfo?> BuildSystemInfoAsync(IReadOnlyList<string> boardIds);
    /// <summary>Creates the info's node types (each with the children its attributes name) as a system; null when a type is not found.</summary>
    Task<EvalSystem.EvalSystem?> BuildSystemAsync(EvalSystemInfo info);
}

/// <summary>The host's list of attached controllers and open systems.</summary>
public interface IHardwareService
{
    IReadOnlyList<IController> Controllers { get; }
    IReadOnlyList<EvalSystem.EvalSystem> OpenSystems { get; }
    void Attach(IController controller);
    void Detach(IController controller);
    Task OpenSystemAsync(IController controller, EvalSystem.EvalSystem system);
}
