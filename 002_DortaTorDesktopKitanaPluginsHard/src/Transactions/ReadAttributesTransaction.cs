/*
 * Copies the attributes found in the wizard provider's wizards from the device level to the file
 * level, one concurrent read-then-store task per attribute. Attributes are gathered from wizard
 * tabs and steps, and wizards that are not WizardViewModel are skipped by OfType.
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
/// Transaction to read (Device -> File) the attributes from the device.
/// </summary>
internal class ReadAttributesTransaction : TransactionWithParameters<AttributeTransactionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeTransactionParameters parameters,
        CancellationToken cancellation)
    {
        var attributeParameters = AttributeHelper.GetAttributeParametersFromWizards(parameters.WizardProvider.Wizards.OfType<WizardViewModel>());

        async Task ReadAttributeParameterAsync(AttributeParameter attribute)
        {
            var value = await attribute.GetDataAsync(DataLevel.Device);
            await attribute.SetDataAsync(DataLevel.File, value);
        }

        // All reads start together; if any of them fails, awaiting WhenAll rethrows that failure,
        // but only after every other task has finished.
        await Task.WhenAll(attributeParameters.Select(ReadAttributeParameterAsync));
    }
}
