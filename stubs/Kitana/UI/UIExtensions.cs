// Stand-in for the Kitana host's UI registration helpers: which view shows a view model.
using Avalonia.Controls;
using Splat;

namespace DortaTor.Desktop.Kitana.UI.Extensions;

public static class ViewRegistrationExtensions
{
    /// <summary>Registers TView as the view of TViewModel (a Control service under the view model's full name).</summary>
    public static void RegisterViewForViewModel<TViewModel, TView>(this IMutableDependencyResolver resolver)
        where TView : Control, new() =>
        resolver.Register(() => new TView(), typeof(Control), typeof(TViewModel).FullName);
}
