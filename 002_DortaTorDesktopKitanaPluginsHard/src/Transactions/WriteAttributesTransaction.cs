/*
 * Sends the software value of each dirty wizard attribute to the device level;
 * ResetAttributesTransaction calls this after restoring defaults. Attributes come from the
 * provider's WizardViewModel wizards and are filtered on IsDirty.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.UI.ViewModels;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Transaction to write (Software -> Device) the dirty attributes to the device.
/// </summary>
internal class WriteAttributesTransaction : TransactionWithParameters<AttributeTransactionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeTransactionParameters parameters,
        CancellationToken cancellation)
    {
        var attributeParameters = AttributeHelper.GetAttributeParametersFromWizards(parameters.WizardProvider.Wizards.OfType<WizardViewModel>())
            .Where(a => a.IsDirty).ToList();

        async Task WriteAttributeParameterAsync(AttributeParameter attribute)
        {
            await attribute.SetDataAsync(DataLevel.Device, attribute.SoftwareValue);
        }

        // The writes run concurrently; when no attribute is dirty, WhenAll gets an empty list and
        // completes at once without sending anything.
        await Task.WhenAll(attributeParameters.Select(WriteAttributeParameterAsync));
    }
}
