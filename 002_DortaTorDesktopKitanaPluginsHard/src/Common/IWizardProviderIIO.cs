using System.Collections.Generic;

namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Common;

/// <summary>
/// A node that shows its attributes in wizards; the attribute transactions act on their parameters.
/// </summary>
public interface IWizardProviderIIO
{
    IEnumerable<object> Wizards { get; }
}
