/*
 * Resets the wizard attributes by storing each one's DefaultValue at the file level, then runs
 * WriteAttributesTransaction with the same parameters to push the changed values to the device.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Parameter.UI.ViewModels;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

/// <summary>
/// Transaction to reset the software attributes to their default values.
/// </summary>
internal class ResetAttributesTransaction : TransactionWithParameters<AttributeTransactionParameters>
{
    protected override async Task DoTransactionWithParametersAsync(AttributeTransactionParameters parameters,
        CancellationToken cancellation)
    {
        var attributeParameters = AttributeHelper.GetAttributeParametersFromWizards(parameters.WizardProvider.Wizards.OfType<WizardViewModel>());

        await Task.WhenAll(attributeParameters.Select(a =>
            a.SetDataAsync(DataLevel.File, a.DefaultValue)));

        // The device write starts only after every file-level reset has completed, and it sends
        // just those attributes that report IsDirty at that point.
        await new WriteAttributesTransaction().ExecuteAsync(parameters);
    }
}
