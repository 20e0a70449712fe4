/*
 * Parameter records for IIO attribute transactions: one carries an IIO wizard provider, the other
 * the parameter collections that the reset and write attribute transactions work on.
 */
using System.Collections.Generic;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;
using DortaTor.Desktop.Kitana.Transactions;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

internal record AttributeTransactionParameters(IWizardProviderIIO WizardProvider) : ITransactionParameters;

internal record AttributeCollectionParameters(IEnumerable<IParameterCollection> Collections) : ITransactionParameters;
