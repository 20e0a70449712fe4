/*
 * Resets every attribute parameter found in the given collections to its default value at the
 * System data level, all in parallel, and then writes the collections through
 * WriteAttributeCollectionsTransaction with the same parameters.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

internal class ResetAttributeCollectionsTransaction : TransactionWithParameters<AttributeCollectionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeCollectionParameters parameters,
        CancellationToken cancellation)
    {
        await Task.WhenAll(
            AttributeHelper.GetAttributeParametersFromCollections(parameters.Collections).Select(a =>
                a.SetDataAsync(Parameter.DataLevel.System, a.DefaultValue)));

        // Runs only after every reset has completed.
        await new WriteAttributeCollectionsTransaction().ExecuteAsync(parameters);
    }
}
