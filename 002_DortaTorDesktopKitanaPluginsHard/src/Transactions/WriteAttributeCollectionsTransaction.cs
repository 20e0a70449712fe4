/*
 * Sends to the device the software value of each AttributeParameter in the given collections whose
 * IsDirty flag is set, running all of the writes concurrently.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Transaction to write (Software -> Device) the dirty attributes to the device.
/// </summary>
internal class WriteAttributeCollectionsTransaction : TransactionWithParameters<AttributeCollectionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeCollectionParameters parameters,
        CancellationToken cancellation)
    {
        // ToList fixes the dirty set before any write starts, so a flag that changes while writes
        // run neither adds nor drops an attribute.
        var attributeParameters = AttributeHelper.GetAttributeParametersFromCollections(parameters.Collections)
            .Where(a => a.IsDirty).ToList();

        async Task WriteAttributeParameterAsync(AttributeParameter attribute)
        {
            await attribute.SetDataAsync(DataLevel.Device, attribute.SoftwareValue);
        }

        await Task.WhenAll(attributeParameters.Select(WriteAttributeParameterAsync));
    }
}
