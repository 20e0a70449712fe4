// Stand-in for the Kitana host's parameter wizards: tabs of steps, each step a list of parameters.
using DortaTor.Desktop.Kitana.Parameter.UI;

namespace DortaTor.Desktop.Kitana.Parameter.UI.ViewModels
{
    public class WizardViewModel
    {
        public List<WizardTab> Tabs { get; } = new();
    }
}

namespace DortaTor.Desktop.Kitana.Parameter.UI
{
    public class WizardTab
    {
        public List<WizardStep> Steps { get; } = new();
    }

    public class WizardStep
    {
        public List<IParameter> Parameters { get; } = new();
    }
}
