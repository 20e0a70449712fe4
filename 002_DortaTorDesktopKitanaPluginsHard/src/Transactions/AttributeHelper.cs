/*
 * Flattens UI wizards (through their tabs and steps) or parameter collections into the
 * AttributeParameter instances they hold, dropping other parameter kinds; the attribute
 * transactions here read, write or reset attributes through these lazy sequences.
 */
using System.Collections.Generic;
using System.Linq;
using DortaTor.Desktop.Kitana.Parameter.UI.ViewModels;
using DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.PluginSupport;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Transactions;

internal static class AttributeHelper
{
    internal static IEnumerable<AttributeParameter> GetAttributeParametersFromWizards(IEnumerable<WizardViewModel> wizards) =>
        wizards.SelectMany(w => w.Tabs.SelectMany(t => t.Steps.SelectMany(s => s.Parameters)))
            .OfType<AttributeParameter>();

    internal static IEnumerable<AttributeParameter> GetAttributeParametersFromCollections(IEnumerable<Kitana.Parameter.IParameterCollection> collections) =>
        collections.SelectMany(c => c).OfType<AttributeParameter>();
}
