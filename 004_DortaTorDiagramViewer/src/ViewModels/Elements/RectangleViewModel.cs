using System;
using System.Collections.Generic;
using System.Globalization;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using DortaTor.Desktop.Harmonic.Enumerations;
using DortaTor.DiagramViewer.Attribute;

namespace DortaTor.DiagramViewer.ViewModels.Elements;

public partial class RectangleViewModel : ReactiveObject, IElementViewModel<RectangleViewModel>, IDisposable
{
    public static string Category => "Common";
    public static string Name => "Rectangle";

    public uint Id { get; set; }
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; } =
        IElementViewModel<RectangleViewModel>.NewAttributes;

    [Reactive] private string borderColor = "layout-divider-strong";
    [Reactive] private string borderStyle = "Solid";
    [Reactive] private double borderThickness = 1;
    [Reactive] private double cornerRadius;
    [Reactive] private string? bottomText;
    [Reactive] private string? centerText;
    [Reactive] private string fillColor = "layout-container";
    [Reactive] private string fontColor = "content";
    [Reactive(SetModifier = AccessModifier.Private)] private Avalonia.Size size = new(96, 64);
    [Reactive] private string? topText;

    private readonly System.Reactive.Disposables.CompositeDisposable subscriptions;

    public RectangleViewModel()
    {
        subscriptions = new System.Reactive.Disposables.CompositeDisposable([
            Attributes[nameof(BorderColor)].WhenValueChanged.Subscribe(v => BorderColor = v),
            Attributes[nameof(BorderStyle)].WhenValueChanged.Subscribe(v => BorderStyle = v),
            Attributes[nameof(BorderThickness)].WhenValueChanged.Subscribe(v =>
            {
                if (double.TryParse(v, CultureInfo.InvariantCulture, out double newValue))
                    BorderThickness = newValue;
            }),
            Attributes[nameof(CornerRadius)].WhenValueChanged.Subscribe(v =>
            {
                if (double.TryParse(v, CultureInfo.InvariantCulture, out double newValue))
                    CornerRadius = newValue;
            }),
            Attributes[nameof(BottomText)].WhenValueChanged.Subscribe(v => BottomText = v),
            Attributes[nameof(CenterText)].WhenValueChanged.Subscribe(v => CenterText = v),
            Attributes[nameof(FillColor)].WhenValueChanged.Subscribe(v => FillColor = v),
            Attributes[nameof(FontColor)].WhenValueChanged.Subscribe(v => FontColor = v switch
            {
                "Black" => "black",
                "White" => "white",
                _ => "content",
            }),
            Attributes[nameof(TopText)].WhenValueChanged.Subscribe(v => TopText = v),
        ]);
    }

    public void Dispose()
    {
        subscriptions.Dispose();
        foreach (ElementAttribute e in Attributes.Values)
            e.Dispose();
        GC.SuppressFinalize(this);
    }

    public bool TrySetSize(Avalonia.Size newSize)
    {
        Size = newSize;
        return true;
    }

    static Func<string, string> Clamp(double max) => v => double.TryParse(v, CultureInfo.InvariantCulture, out var d)
        ? Math.Max(0d, Math.Min(max, Math.Round(d))).ToString(CultureInfo.InvariantCulture) : null;

    public static IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } = new Dictionary<string, AttributeDescriptor>
    {
        [nameof(BorderColor)] = new(nameof(BorderColor), "Border Color", typeof(string), ColorHelper.BorderColors[0], Validator: ColorHelper.ValidateBorderColor),
        [nameof(BorderStyle)] = new(nameof(BorderStyle), "Border Style", typeof(string), "Solid", InputFieldType.ComboBox, ["Solid", "Dashed"]),
        [nameof(BorderThickness)] = new(nameof(BorderThickness), "Border Thickness", typeof(double), "2", InputFieldType.NumericUpDown, Validator: Clamp(16)),
        [nameof(CornerRadius)] = new(nameof(CornerRadius), "Corner Radius", typeof(double), "0", InputFieldType.NumericUpDown, Validator: Clamp(64)),
        [nameof(BottomText)] = new(nameof(BottomText), "Bottom Text", typeof(string), ""),
        [nameof(CenterText)] = new(nameof(CenterText), "Center Text", typeof(string), ""),
        [nameof(FillColor)] = new(nameof(FillColor), "Fill Color", typeof(string), ColorHelper.FillColors[0], Validator: ColorHelper.ValidateFillColor),
        [nameof(FontColor)] = new(nameof(FontColor), "Font Color", typeof(string), "Theme", Validator: ColorHelper.ValidateFontColor),
        [nameof(TopText)] = new(nameof(TopText), "Top Text", typeof(string), ""),
    };
}
