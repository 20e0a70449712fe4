/*
 * Tests the diagram viewer. It loads saved diagram and config data and rejects newer versions or
 * null fields, keeps element control factories in a registry, and moves element attributes through
 * their validation and Static, promoted and Bound states. It also checks that attribute edits
 * reach the Avalonia views, and that a configured diagram binds its attributes to parameters both
 * ways. Saved builds one diagram at a chosen version and X, and Show puts a control into a shown
 * window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using DortaTor.Desktop.Kitana.Parameter;
using DortaTor.DiagramSerializeable;
using DortaTor.DiagramSerializeable.Compatible;
using DortaTor.DiagramViewer;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.DiagramViewer.Elements;
using DortaTor.DiagramViewer.ViewModels;
using DortaTor.DiagramViewer.ViewModels.Elements;
using DortaTor.DiagramViewer.Views;
using DortaTor.EvalStudioDiagramViewer;
using DortaTor.EvalStudioDiagramViewer.Data;
using DortaTor.EvalStudioDiagramViewer.Elements;
using DortaTor.EvalStudioDiagramViewer.Plugin;
using DortaTor.Desktop.Kitana.Extension;
using Xunit;

namespace Tests;

public class DiagramTests
{
    static string Example() => System.IO.Path.Combine(Rig.Root, "examples", "DiagramViewer", "ExampleDiagram.json");

    /// <summary>
    /// Connector 1 sits at (5,6) and connector 2 at (50,6); element 7 is a 96×64 rectangle at
    /// (x,20) using connector 1, and one straight wire runs from 1 to 2.
    /// </summary>
    static DiagramCompatible Saved(Version version, double? x = 10) => new(version,
        new() { [1] = new(1, 5, 6, false), [2] = new(2, 50, 6, true) },
        [new(7, "Common-Rectangle", null, x, 20, 96, 64, 0, [1])],
        [new([new(1, 2, "Straight")])]);

    static (Window, T) Show<T>(T control) where T : Control
    {
        // Showing the window attaches the control to a visual tree, which FindControl,
        // GetVisualDescendants and Canvas placement rely on here.
        var window = new Window { Content = new Canvas { Children = { control } } };
        window.Show();
        return (window, control);
    }

    [Fact]
    public void SavedDiagramLoadsAndNewerOrIncompleteIsRejected()
    {
        var data = DiagramData.FromCompatible(Saved(new(0, 9, 0)));
        Assert.Equal(new Version(0, 9, 0), data.Version);
        // Connectors are copied from the loaded element, so record equality checks only the other
        // fields.
        Assert.Equal(new ElementData(7, "Common-Rectangle", null, 10, 20, 96, 64, 0, [1]) with { Connectors = data.Elements.Single().Connectors }, data.Elements.Single());
        Assert.Equal(2u, data.Wires.Single().Segments[0].End);

        // 1.0.1 is refused as newer, while 1.0.0 loads in the other tests.
        Assert.Contains("newer", Assert.Throws<NotSupportedException>(() => DiagramData.FromCompatible(Saved(new(1, 0, 1)))).Message);
        var incomplete = DiagramData.FromCompatible(Saved(new(1, 0, 0), x: null));
        // A null X passes FromCompatible and is refused only when Elements is enumerated.
        Assert.Equal("Element X cannot be null", Assert.Throws<NotSupportedException>(() => incomplete.Elements.ToList()).Message);
        Assert.Throws<NotSupportedException>(() => ConfigData.FromCompatible(new(new(2, 0, 0), [], [])));
        Assert.Equal("Attribute Value cannot be null", Assert.Throws<NotSupportedException>(() => ConfigData.FromCompatible(new(new(1, 0, 0), [],
            new() { [7] = new("R", new() { ["TopText"] = new("TopText", "Top", null, "String", AttributeState.Static, null, null, null) }) }))).Message);
    }

    [AvaloniaFact]
    public void RegistryKeepsFactoriesAndRefusesABlankName()
    {
        var registry = new ElementControlFactoryRegistry();
        // The factory key joins group and name with a hyphen: "Logic" and "And" give "Logic-And".
        registry.Register("Logic", "And", () => new Border());
        Assert.IsType<Border>(registry.GetFactory("Logic-And")!());
        Assert.Throws<ArgumentException>(() => registry.Register("Logic", " ", () => new Border()));
    }

    [Fact]
    public void AttributeValidatesMovesStateAndClones()
    {
        var attribute = new ElementAttribute(RectangleViewModel.Descriptors["FillColor"]);
        // ColorHelper normalizes the color name to lower case.
        attribute.Value = "RED";
        Assert.Equal("red", attribute.Value);
        attribute.Value = "custom"; // rejected by ColorHelper: the old value stays
        Assert.Equal("red", attribute.Value);
        Assert.Null(ColorHelper.ValidateFontColor("green"));

        // Bind and Demote are refused from Static; Promote must come first, a bound attribute
        // refuses Promote, and Unbind disposes the subscription passed to Bind.
        Assert.Throws<InvalidOperationException>(() => attribute.Bind(System.Reactive.Disposables.Disposable.Empty));
        Assert.Throws<InvalidOperationException>(() => attribute.Demote());
        attribute.Promote();
        var disposed = false;
        attribute.Bind(System.Reactive.Disposables.Disposable.Create(() => disposed = true));
        Assert.Equal(AttributeState.Bound, attribute.State);
        Assert.Throws<InvalidOperationException>(() => attribute.Promote());
        attribute.Unbind();
        Assert.True(disposed);
        attribute.Demote();
        Assert.Equal(AttributeState.Static, attribute.State);

        var clone = attribute.Clone();
        // A clone starts over with its default value and the Static state.
        Assert.Equal((clone.DefaultValue, AttributeState.Static), (clone.Value, clone.State));
    }

    [AvaloniaFact]
    public void AttributeEditsReachTheElementViews()
    {
        var (_, rectangle) = Show(new RectangleView());
        ((RectangleViewModel)rectangle.DataContext!).Attributes["FillColor"].Value = "#ff0000";
        Assert.Equal(Colors.Red, ((ISolidColorBrush)rectangle.FindControl<Rectangle>("Rect")!.Fill!).Color);

        var (_, ellipse) = Show(new EllipseView());
        ((EllipseViewModel)ellipse.DataContext!).Attributes["BorderThickness"].Value = "40";
        // The value is not passed through unchanged: a BorderThickness of 40 gives a stroke of 16.
        Assert.Equal(16, ellipse.FindControl<Ellipse>("Ellipse")!.StrokeThickness);

        // The label is never shown, yet its Text still reaches the TextBlock.
        var label = new LabelView();
        ((LabelViewModel)label.DataContext!).Attributes["Text"].Value = "Gain";
        Assert.Equal("Gain", label.FindControl<TextBlock>("Text")!.Text);

        var (_, svg) = Show(new SvgView());
        var svgVm = (SvgViewModel)svg.DataContext!;
        svgVm.Attributes["ForegroundColor"].Value = "#00ff00";
        svgVm.Attributes["Svg"].Value = "<svg xmlns='http://www.w3.org/2000/svg'><rect width='4' height='4' fill='currentColor'/></svg>";
        // currentColor in the SVG source is replaced with the ForegroundColor value.
        Assert.Contains("fill='#00ff00'", svg.FindControl<Avalonia.Svg.Skia.Svg>("Picture")!.Source);

        var (_, box) = Show(new CheckBoxView());
        ((CheckBoxViewModel)box.DataContext!).Attributes["IsChecked"].Value = "True";
        Assert.True(box.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked);

        var phantom = (IElementViewModel)new PhantomControl().DataContext!;
        Assert.Empty(phantom.Attributes);
        // PhantomControl has no attributes and refuses any resize.
        Assert.False(phantom.TrySetSize(new(5, 5)));
    }

    [AvaloniaFact]
    public void DiagramViewPlacesElementsAndWires()
    {
        var vm = new DiagramViewModel();
        var (_, view) = Show(new DiagramView { DataContext = vm });
        var control = new Border();
        // Load takes the diagram data and pairs of element id and control.
        vm.Load(DiagramData.FromCompatible(Saved(new(1, 0, 0))), [(7, control)]);
        // Wires come first among the Canvas children, so the elements are drawn over them.
        Assert.IsType<WiresView>(view.Children[0]);
        Assert.Same(control, view.Children[1]);
        Assert.Equal((10d, 20d), (Canvas.GetLeft(control), Canvas.GetTop(control)));
        // The wire runs from (5,6) to (50,6), so its bounds are 45 wide and 0 high.
        Assert.Equal(new Avalonia.Rect(5, 6, 45, 0), ((StreamGeometry)view.Children[0].DataContext!).Bounds);
    }

    [AvaloniaFact]
    public void ConfiguredDiagramLoadsAndBindsBothWays()
    {
        var loader = new DiagramLoader();
        // The example file's own TopText ("Rectangle") wins over the registered default, while
        // BottomText, which the file leaves out, takes "below".
        loader.Registry.RegisterDefaults("Common-Rectangle", new Dictionary<string, string> { ["BottomText"] = "below", ["TopText"] = "overridden" });
        Dictionary<string, IParameter> parameters = [];
        var vm = new DiagramViewModel();
        var (_, view) = Show(new DiagramView { DataContext = vm });
        // Load fills the dictionary with the parameters it binds, keyed by group and name, here
        // "Virtual.Enable".
        var result = loader.Load(vm, ConfiguredDiagramFile.Read(Example()), parameters);
        Assert.Equal(6, view.Children.Count);

        var source = result.Elements["Source"].Attributes;
        Assert.Equal(("below", "Rectangle", "8"), (source["BottomText"].Value, source["TopText"].Value, source["CornerRadius"].Value));
        var enable = Assert.IsAssignableFrom<IParameter<bool>>(parameters["Virtual.Enable"]);
        Assert.Same(enable, Assert.Single(result.Parameters));
        var isChecked = result.Elements["EnableBox"].Attributes["IsChecked"];
        Assert.Equal(AttributeState.Bound, isChecked.State);

        var box = (CheckBoxViewModel)view.Children.OfType<CheckBoxView>().Single().DataContext!;
        enable.TrySetDataAsync(true).Wait();
        Assert.True(box.IsChecked);
        // Setting the box from the view writes back to the parameter, the reverse of the step
        // before.
        box.IsChecked = false;
        Assert.False(enable.SoftwareValue);
    }

    [Fact]
    public void UnknownFactoryKeyIsRefused()
    {
        // The element's factory key has no registered factory, and the error message names that
        // key.
        var diagram = DiagramData.FromCompatible(Saved(new(1, 0, 0)) with { Elements = [new(7, "Common-Nope", null, 0, 0, 1, 1, 0, [])] });
        var config = new ConfigData(ConfigData.CurrentVersion, [], new() { [7] = new("N", []) });
        Assert.Contains("Common-Nope", Assert.Throws<KeyNotFoundException>(() => new DiagramLoader().Load(new DiagramViewModel(), new(diagram, config), [])).Message);
    }

    /// <summary>
    /// Its collection is named "Board", so its parameter has the id "Board.Enable", which the
    /// copied diagram file refers to.
    /// </summary>
    class Board : ObjectNode, IContainsParameterCollection
    {
        public IParameterCollection Parameters { get; } = new ParameterCollection("Board");
    }

    /// <summary>A parameter whose write resumes on the caller's context, as a board's does.</summary>
    class YieldingParameter() : VirtualParameter<bool>("Enable", true)
    {
        public override async Task<bool> TrySetDataAsync(bool value)
        {
            // Yielding makes the write complete after the call has returned.
            await Task.Yield();
            return await base.TrySetDataAsync(value);
        }
    }

    [AvaloniaFact]
    public async Task DiagramNodeShowsThePluginsFileBoundToItsParameters()
    {
        var folder = System.IO.Path.GetDirectoryName(typeof(Board).Assembly.Location)!;
        // The example file is copied next to the test assembly with its parameter group renamed
        // from Virtual to Board, because DiagramAttribute file names are looked up in that folder.
        File.WriteAllText(System.IO.Path.Combine(folder, "d7.json"), File.ReadAllText(Example()).Replace("\"Virtual\"", "\"Board\""));
        File.WriteAllText(System.IO.Path.Combine(folder, "d7.svg"), "<svg xmlns='http://www.w3.org/2000/svg'/>");
        var enable = new YieldingParameter();
        var board = new Board { Title = "Board" };
        board.Parameters.Add(enable);
        // One node each for a JSON diagram, a bare SVG and a file that does not exist.
        var nodes = new[] { "d7.json", "d7.svg", "missing.json" }.Select(f => (DiagramNode)new DiagramAttribute(f, "Block Diagram").CreateNode()).ToArray();
        await board.AddChildrenAsync(nodes);
        await board.OpenAsync();

        Assert.Equal("Block Diagram", nodes[0].Title);
        Assert.IsType<DiagramView>(nodes[0].View);
        Assert.Same(enable, nodes[0].Parameters["Board.Enable"]);
        Assert.False(enable.SoftwareValue); // the diagram's value, written on the UI thread
        await enable.TrySetDataAsync(true);
        // A parameter write reaches the bound attribute as the string "True".
        Assert.Equal("True", nodes[0].Result!.Elements["EnableBox"].Attributes["IsChecked"].Value);
        // An SVG file becomes a single element named after the file, whose Svg attribute holds the
        // file's text.
        Assert.StartsWith("<svg", nodes[1].Result!.Elements["d7"].Attributes["Svg"].Value);
        Assert.Contains("missing.json was not found", nodes[2].Error);
        // A missing file leaves an error message and a TextBlock instead of a DiagramView.
        Assert.IsType<TextBlock>(nodes[2].View);
    }
}
