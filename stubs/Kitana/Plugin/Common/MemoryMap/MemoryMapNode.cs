// Stand-in for the Kitana host's memory-map tab: [MemoryMap] on a device node makes the host read the map file and create its register controller.
using System.Numerics;
using DortaTor.Desktop.Hubble.Interfaces;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.MemoryMap;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Enumerations.Numerics;

namespace DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;

/// <summary>A memory-map tab: the map file (found under the plugin's folder) and the IRegisterController type that accesses the registers.</summary>
public class MemoryMapAttribute : ExtensionAttribute
{
    public MemoryMapAttribute(string fileName, Type registerControllerType, string title) : base(typeof(MemoryMapNode), title)
    {
        Arguments = [fileName, registerControllerType];
    }
}

/// <summary>
/// On load: reads the registers from the map file (OptionalArguments[0]) and creates the register controller (OptionalArguments[1]) on this node.
/// Its parameters are the registers' values, with a Read button (all registers) and a Write button (the edited ones), both through the controller.
/// </summary>
public class MemoryMapNode : ObjectNode, IContainsParameterCollection
{
    public IReadOnlyList<IRegister> Registers { get; private set; } = [];
    public IRegisterController? Controller { get; private set; }
    public IParameterCollection Parameters { get; } = new ParameterCollection("Registers");

    protected override Task DoLoadAsync()
    {
        var fileName = (string)OptionalArguments![0];
        var path = this.FindPluginFile(fileName) ?? throw new FileNotFoundException($"Memory map {fileName} not found in the plugin's folder.", fileName);
        Registers = MemoryMapFile.Parse(path);
        Controller = (IRegisterController)Activator.CreateInstance((Type)OptionalArguments[1])!;
        Controller.Parent = this;
        var values = Registers.Select(r => new SyncableParameter<uint>(r.Name, $"{r.Name} @0x{uint.Parse(r.Address):X2}", 0, Widget.HexNumeric)).ToList();
        Parameters.AddRange(values);
        Parameters.Add(ButtonParameter.Create("memoryMapRead", "Read", new RegistersTransaction(async () =>
        {
            var read = await Controller.ReadRegistersAsync([.. Registers]);
            for (var i = 0; i < values.Count; i++) await values[i].SetDataAsync(DataLevel.Settings, (uint)read[i]);
        })));
        Parameters.Add(ButtonParameter.Create("memoryMapWrite", "Write", new RegistersTransaction(async () =>
        {
            var edited = Enumerable.Range(0, values.Count).Where(i => values[i].IsDirty).ToList();
            await Controller.WriteRegistersAsync([.. edited.Select(i => Registers[i])], [.. edited.Select(i => new BigInteger(values[i].SoftwareValue))]);
            foreach (var i in edited) await values[i].SetDataAsync(DataLevel.Settings, values[i].SoftwareValue);
        })));
        return base.DoLoadAsync();
    }

    private sealed class RegistersTransaction(Func<Task> run) : Transaction
    {
        protected override Task DoTransactionAsync(CancellationToken cancellation) => run();
    }
}
