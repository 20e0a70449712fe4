/*
 * Copies every AttributeParameter in the given collections from the device level into the file
 * level. Each attribute gets its own task that reads and then stores, and Task.WhenAll runs all
 * tasks concurrently, so attributes complete in no fixed order.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Transaction to read (Device -> File) parameter collections on the HW.
/// </summary>
internal class ReadAttributeCollectionsTransaction : TransactionWithParameters<AttributeCollectionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeCollectionParameters parameters,
        CancellationToken cancellation)
    {
        var attributeParameters = AttributeHelper.GetAttributeParametersFromCollections(parameters.Collections);

        async Task ReadAttributeParameterAsync(AttributeParameter attribute)
        {
            // The read must finish before the store, so each attribute's two calls stay in
            // sequence inside one task.
            var value = await attribute.GetDataAsync(DataLevel.Device);
            await attribute.SetDataAsync(DataLevel.File, value);
        }

        await Task.WhenAll(attributeParameters.Select(ReadAttributeParameterAsync));
    }
}
