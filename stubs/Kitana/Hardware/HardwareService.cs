// Stand-in for the Kitana host's hardware service: the attached controllers and the systems opened on them.
using DortaTor.Desktop.Kitana.Hardware.Interfaces;

namespace DortaTor.Desktop.Kitana.Hardware;

public class HardwareService : IHardwareService
{
    private readonly List<IController> controllers = new();
    private readonly List<EvalSystem.EvalSystem> systems = new();

    public IReadOnlyList<IController> Controllers { get { lock (controllers) return controllers.ToList(); } }
    public IReadOnlyList<EvalSystem.EvalSystem> OpenSystems => systems.ToList();

    public void Attach(IController controller)
    {
        lock (controllers) controllers.Add(controller);
    }

    /// <summary>Removes the controller and closes the systems open on it.</summary>
    public void Detach(IController controller)
    {
        lock (controllers) controllers.Remove(controller);
        foreach (var system in systems.Where(s => s.Controller == controller).ToList())
        {
            systems.Remove(system);
            system.Close();
        }
    }

    public async Task OpenSystemAsync(IController controller, EvalSystem.EvalSystem system)
    {
        systems.Add(system);
        await system.OpenAsync(controller);
    }
}
