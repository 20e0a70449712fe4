// Example of the diagram libraries: opens a configured-diagram file (JSON, or an .svg) named on the
// command line, loads it with DiagramLoader into a DiagramViewModel and shows it in a DiagramView,
// with the file's virtual parameters listed and editable beside it.
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.DiagramViewer.ViewModels;
using DortaTor.DiagramViewer.Views;
using DortaTor.EvalStudioDiagramViewer;
using ReactiveUI;

// The command-line arguments go to the desktop lifetime, and App reads them back from
// desktop.Args.
AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

class App : Application
{
    // The host's theme colours that the diagram elements name (see ColorHelper).
    static readonly Dictionary<string, string> Palette = new()
    {
        ["layout-divider-strong"] = "#5B6770", ["layout-divider"] = "#A0A8AE", ["layout-divider-silent"] = "#D5D9DC",
        ["content"] = "#1B1F22", ["content-subtle"] = "#4A545B", ["content-silent"] = "#7A848B", ["content-inverse"] = "#FFFFFF",
        ["layout-container"] = "#F2F4F5", ["layout-canvas"] = "#FFFFFF", ["system-primary-subtle"] = "#DDEBF7",
        ["interactive-primary"] = "#0067B9", ["interactive-primary-disabled"] = "#9CC3E3",
        ["interactive-subtle"] = "#E3EEF8", ["interactive-subtle-disabled"] = "#F0F4F8", ["dataviz-background"] = "#FAFAFA",
        ["dataviz-categorical-1"] = "#1F77B4", ["dataviz-categorical-2"] = "#FF7F0E", ["dataviz-categorical-3"] = "#2CA02C",
        ["dataviz-categorical-4"] = "#D62728", ["dataviz-categorical-5"] = "#9467BD", ["dataviz-categorical-6"] = "#8C564B",
    };

    public override void Initialize()
    {
        // The light variant is fixed so the light palette below matches the theme's own surfaces.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
        // Each palette entry becomes a brush in the application resources under the name the
        // diagram elements use; Color.Parse throws on a malformed value.
        foreach (var (key, color) in Palette)
            Resources[key] = new SolidColorBrush(Color.Parse(color));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the first argument is used. With none, the example file next to the executable is
        // opened, found from AppContext.BaseDirectory and not from the current directory.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(desktop.Args is [var path, ..] ? path : Path.Combine(AppContext.BaseDirectory, "ExampleDiagram.json"));
        base.OnFrameworkInitializationCompleted();
    }
}

class MainWindow : Window
{
    public MainWindow(string path)
    {
        Title = $"Diagram Viewer - {Path.GetFileName(path)}";
        Width = 900;
        Height = 520;
        var list = new StackPanel { Spacing = 8, Margin = new Thickness(12), MinWidth = 220 };
        list.Children.Add(new TextBlock { Text = "Virtual parameters", FontWeight = FontWeight.Bold });
        var viewModel = new DiagramViewModel();
        var dock = new DockPanel();
        // The parameter list docks right before the DiagramView is added, so the view, as the
        // DockPanel's last child, fills the rest.
        dock.Children.Add(new Border { Child = list, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1, 0, 0, 0), [DockPanel.DockProperty] = Dock.Right });
        dock.Children.Add(new DiagramView { DataContext = viewModel, Margin = new Thickness(12) });
        Content = dock;
        // The window is built before loading, so a refused file still shows it, with the error in
        // it.
        try
        {
            var result = new DiagramLoader().Load(viewModel, ConfiguredDiagramFile.Read(path), []);
            foreach (var parameter in result.Parameters)
                list.Children.Add(new DockPanel { Children = { new TextBlock { Text = parameter.DisplayName, Width = 100, VerticalAlignment = VerticalAlignment.Center }, Editor(parameter) } });
            if (result.Parameters.Count == 0)
                list.Children.Add(new TextBlock { Text = "(none)" });
        }
        catch (Exception e)
        {
            // A newer version, a missing required value or an unreadable file is refused, not fatal.
            Console.Error.WriteLine($"Refused {path}: {e.Message}");
            // Inserted first so it docks across the full width at the top, and the DiagramView
            // stays last and fills the space left.
            dock.Children.Insert(0, new TextBlock { Text = $"Refused {path}:\n{e.Message}", Foreground = Brushes.DarkRed, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap, [DockPanel.DockProperty] = Dock.Top });
        }
    }

    /// <summary>A check box for a Boolean parameter, else a text box committed on Enter or leaving it.</summary>
    static Control Editor(IParameter parameter) => parameter is IParameter<bool> flag ? BoolEditor(flag)
        : (Control)typeof(MainWindow).GetMethod(nameof(TextEditor), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(
            parameter.GetType().GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParameter<>)).GetGenericArguments())
            .Invoke(null, [parameter])!;

    static Control BoolEditor(IParameter<bool> parameter)
    {
        var box = new CheckBox();
        parameter.WhenAnyValue(p => p.SoftwareValue).Subscribe(v => box.IsChecked = v);
        // An indeterminate check box (null) is sent as false.
        box.IsCheckedChanged += async (_, _) => await parameter.TrySetDataAsync(box.IsChecked == true);
        return box;
    }

    static Control TextEditor<T>(IParameter<T> parameter)
    {
        var box = new TextBox { MinWidth = 100 };
        // The invariant culture makes a value read the same way it is written, e.g. "1.5" in any
        // locale.
        parameter.WhenAnyValue(p => p.SoftwareValue).Subscribe(v => box.Text = Convert.ToString(v, CultureInfo.InvariantCulture));
        async void Commit()
        {
            // A null Text is treated as "", which fails to convert for numeric types and is
            // ignored like any other bad entry.
            try { await parameter.TrySetDataAsync((T)Convert.ChangeType(box.Text ?? "", typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { }
            // The box is always reset to the parameter's value, so an unparsable or refused entry
            // reverts; typing "abc" into an int parameter holding 5 shows "5" again.
            box.Text = Convert.ToString(parameter.SoftwareValue, CultureInfo.InvariantCulture);
        }
        // Enter and losing focus both commit, so Enter followed by leaving the box commits the
        // same text twice.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        box.LostFocus += (_, _) => Commit();
        return box;
    }
}
