/*
 * Reads and writes the registers of one IIO device by address, with one transaction per register
 * in input order. Parent supplies the device name. Each call looks the device up by that name in
 * the controller's current context.
 */
using DortaTor.Desktop.Hubble.Interfaces;
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Hardware.Transactions;
using DortaTor.Desktop.Kitana.MemoryMap;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Controller;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Toolbox.Extensions;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;

public class IIORegisterController : ExtensionBase, IRegisterController
{
  private IObjectNode? parent;
  private string iioDeviceName = string.Empty;
  
  public override string Title { get; set; } = "IIO Register Controller";

  public IIORegisterController()
  {

  }

  public IObjectNode? Parent
  {
    get => parent;
    // Null is ignored. A node with no IDeviceInfoIIO on itself or an ancestor throws before any
    // field changes.
    set
    {
      if (value is { } node)
      {
        var iioDeviceNameProvider = node as IDeviceInfoIIO ?? 
          node.GetParentOfType<IDeviceInfoIIO>()
            ?? throw new InvalidOperationException("Parent must be a IDeviceInfoIIO or contain one.");
        parent = node;
        iioDeviceName = iioDeviceNameProvider.IIODeviceName;
      }
    }
  }

  public async Task<BigInteger[]> ReadRegistersAsync(params IRegister[] registers)
  {
    var reader = new ReadRegisterHandler() { Context = Parent! };
    var device = (reader
      .Controller as IIOController)!.Context!.Devices.FirstOrDefault(d => d.Name.EqualsOrdinal(iioDeviceName)) ?? throw new InvalidOperationException($"Device '{iioDeviceName}' not found.");
    var readValues = new BigInteger[registers.Length];
    for (var i = 0; i < registers.Length; i++)
    {
      // The address is parsed with uint.Parse as a decimal integer, so text that is not a plain
      // unsigned number throws.
      var register = uint.Parse(registers[i].Address);
      var readValue = await reader
        .ExecuteAsync(new ReadRegisterHandler.ReadRegisterParameters(device, register));
      // Result i belongs to registers[i], and each read is awaited before the next one starts.
      readValues[i] = new BigInteger(readValue);
    }

    return readValues;
  }

  public async Task WriteRegistersAsync(IRegister[] registers, BigInteger[] values)
  {
    var writer = new WriteRegisterHandler() { Context = Parent! };
    var device = (writer
      .Controller as IIOController)!.Context!.Devices.FirstOrDefault(d => d.Name.EqualsOrdinal(iioDeviceName))
      ?? throw new InvalidOperationException($"Device '{iioDeviceName}' not found.");
    // values needs at least as many entries as registers. Each value is converted to uint, which
    // throws OverflowException for negative values or values above uint.MaxValue.
    for (var i = 0; i < registers.Length; i++)
    {
      var register = uint.Parse(registers[i].Address);
      await writer
        .ExecuteAsync(new WriteRegisterHandler.WriteRegisterParameters(device, register, (uint)values[i]));
    }
  }
}
