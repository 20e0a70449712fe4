/*
 * Checkbox element view model that keeps its IsChecked property and its "IsChecked" element
 * attribute in two-way sync. Both subscriptions are created in the constructor and released by
 * Dispose. Attribute text is parsed into the bool, and bool changes are written back as "True" or
 * "False".
 */
using DortaTor.Desktop.Harmonic.Enumerations;
using DortaTor.DiagramViewer;
using DortaTor.DiagramViewer.Attribute;
using Avalonia;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace DortaTor.EvalStudioDiagramViewer.Elements;

public partial class CheckBoxViewModel : ReactiveObject, IElementViewModel<CheckBoxViewModel>, IDisposable
{
    public static string Category => "Other";
    public static string Name => "CheckBox";
    public uint Id { get; set; }
    public Size Size { get; } = new(24, 24);
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; } = IElementViewModel<CheckBoxViewModel>.NewAttributes;

    [Reactive]
    private bool isChecked;

    private readonly CompositeDisposable _subscriptions;

    public CheckBoxViewModel()
    {
        ElementAttribute attr = Attributes["IsChecked"];

        // Both subscriptions compare before assigning, so an update echoed back from the other
        // side stops after one round. For example, attribute "true" sets IsChecked to true, which
        // writes "True"; that text parses to the same value, so nothing further changes.
        _subscriptions = [
            attr.WhenValueChanged.Subscribe((v) =>
            {
                // Unparseable text is ignored, leaving IsChecked unchanged.
                if (bool.TryParse(v, out bool parsed) && parsed != IsChecked)
                {
                    IsChecked = parsed;
                }
            }),
            this.WhenAnyValue(vm => vm.IsChecked).Subscribe(b =>
            {
                string v = b ? "True" : "False";
                if (attr.Value != v)
                {
                    attr.Value = v;
                }
            })];
    }

    /// <summary>
    /// The default is "False"; the converters render booleans as "True" or "False" and return null
    /// for unparseable text.
    /// </summary>
    public static IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } = new Dictionary<string, AttributeDescriptor>()
        {
            ["IsChecked"] = new AttributeDescriptor("IsChecked", "IsChecked", typeof(bool), "False", InputFieldType.None, null, null, (v) => (bool)v ? "True" : "False", (s) => bool.TryParse(s, out bool v) ? v : null, "A CheckBox"),
        };

    public void Dispose()
    {
        _subscriptions.Dispose();
        GC.SuppressFinalize(this);
    }
}
