// Stand-in for the Kitana host's memory-map tab: [MemoryMap] on a device node makes the host read the map file and create its register controller.
using DortaTor.Desktop.Hubble.Interfaces;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.MemoryMap;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

namespace DortaTor.Desktop.Kitana.Plugin.Common.MemoryMap;

/// <summary>A memory-map tab: the map file (found under the plugin's folder) and the IRegisterController type that accesses the registers.</summary>
public class MemoryMapAttribute : ExtensionAttribute
{
    public MemoryMapAttribute(string fileName, Type registerControllerType, string title) : base(typeof(MemoryMapNode), title)
    {
        Arguments = [fileName, registerControllerType];
    }
}

/// <summary>On load: reads the registers from the map file (OptionalArguments[0]) and creates the register controller (OptionalArguments[1]) on this node.</summary>
public class MemoryMapNode : ObjectNode
{
    public IReadOnlyList<IRegister> Registers { get; private set; } = [];
    public IRegisterController? Controller { get; private set; }

    protected override Task DoLoadAsync()
    {
        var fileName = (string)OptionalArguments![0];
        var path = this.FindPluginFile(fileName) ?? throw new FileNotFoundException($"Memory map {fileName} not found in the plugin's folder.", fileName);
        Registers = MemoryMapFile.Parse(path);
        Controller = (IRegisterController)Activator.CreateInstance((Type)OptionalArguments[1])!;
        Controller.Parent = this;
        return base.DoLoadAsync();
    }
}
