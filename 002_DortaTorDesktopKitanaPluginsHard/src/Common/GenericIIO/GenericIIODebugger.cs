/*
 * Loads the IIO context through a transaction and fills the debugger tree with one device node for
 * each named device in that context. The context has to be fetched first, because the device list
 * comes from it and the context is stored for later use.
 */
using DortaTor.Desktop.Kitana.Extension;
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Common.Analysis;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Transactions;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Protocol;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Wrappers;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.AttributeWizardsNode;
using A = DortaTor.Desktop.Kitana.Analysis.Analyzers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common.GenericIIO;

public class GenericIIODebugger : ObjectNode
{
  public IIOContext Context { get; private set; } = default!;
  
  protected override async Task DoLoadAsync()
  {
    var transaction = new GetIIOContextHandler() { Context = this };
    // RecreateContext: false asks for the existing context without recreating it.
    var stub = transaction.ExecuteAsync(new GetIIOContextHandler.GetContextParameters(RecreateContext: false));
    
    var result = await stub;
    // The load fails on any of three conditions: a non-success transaction outcome, an
    // unsuccessful result, or a missing context. The transaction's exceptions become the inner
    // exception.
    if (stub.Outcome is not TransactionOutcome.Success || !result.Success || result.Context is not { } context)
      throw new InvalidOperationException($"Failed to get IIO context for Generic IIO Debugger. Transaction outcome: {stub.Outcome}", new AggregateException(stub.Exceptions));
    
    Context = context;

    // Devices with blank names are skipped, because GenericIIODeviceNode rejects such names in its
    // constructor.
    var devices = Context.Devices
      .Where(d => !string.IsNullOrWhiteSpace(d.Name))
      .Select(d => new GenericIIODeviceNode(d.Name))
      .ToArray();

    await AddChildrenAsync(devices);
  }

  public override string Title { get; set; } = "Generic IIO Debugger";
}
