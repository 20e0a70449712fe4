/*
 * View model for an SVG diagram element whose display properties mirror its attributes. The
 * constructor subscribes to five attributes and copies each change into a reactive property,
 * translating some values along the way. Dispose ends those subscriptions first and then disposes
 * every attribute. Descriptors lists the attribute definitions with their defaults and validators.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Avalonia;
using ReactiveUI.SourceGenerators;
using DortaTor.DiagramViewer.Attribute;

#nullable enable

namespace DortaTor.DiagramViewer.Elements;

public partial class SvgViewModel : ReactiveUI.ReactiveObject, IElementViewModel<SvgViewModel>, IDisposable
{
    public static string Category => "Common";
    public static string Name => "Svg";
    public uint Id { get; set; }
    /// <summary>
    /// The constructor indexes this dictionary by the five keys in Descriptors, so each of those
    /// keys must be present for construction to succeed.
    /// </summary>
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; } = IElementViewModel<SvgViewModel>.NewAttributes;
    [Reactive] string backgroundColor = "layout-container";
    [Reactive] string fontColor = "content";
    [Reactive] string foregroundColor = "layout-divider-strong";
    [Reactive(SetModifier = AccessModifier.Private)] Size size = new(96, 64);
    [Reactive] string svgTemplate = "";
    [Reactive] string text = "";

    readonly CompositeDisposable subscriptions;
    public SvgViewModel()
    {
        // Each subscription fires at once with the attribute's current value, so the properties
        // take the attribute defaults immediately. FontColor's default "Theme" falls to the
        // "content" case, and any "currentColor" in the SVG markup becomes a "{foreground}"
        // placeholder.
        subscriptions =
        [
            Attributes["Svg"].WhenValueChanged.Subscribe(v => SvgTemplate = v.Replace("currentColor", "{foreground}")),
            Attributes["BackgroundColor"].WhenValueChanged.Subscribe(v => BackgroundColor = v),
            Attributes["FontColor"].WhenValueChanged.Subscribe(v => FontColor = v switch { "Black" => "black", "White" => "white", _ => "content" }),
            Attributes["ForegroundColor"].WhenValueChanged.Subscribe(v => ForegroundColor = v),
            Attributes["Text"].WhenValueChanged.Subscribe(v => Text = v)
        ];
    }

    public void Dispose()
    {
        subscriptions.Dispose();
        foreach (ElementAttribute e in Attributes.Values)
            e.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Always accepts the requested size; this is the only path to the private Size setter.
    /// </summary>
    public bool TrySetSize(Size newSize)
    {
        Size = newSize;
        return true;
    }

    public static IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } = new Dictionary<string, AttributeDescriptor>
    {
        ["BackgroundColor"] = new("BackgroundColor", "Background Color", typeof(string), "layout-container", Validator: ColorHelper.ValidateFillColor),
        ["FontColor"] = new("FontColor", "Font Color", typeof(string), "Theme", Validator: ColorHelper.ValidateFontColor),
        ["ForegroundColor"] = new("ForegroundColor", "Foreground Color", typeof(string), "layout-divider-strong", Validator: ColorHelper.ValidateBorderColor),
        ["Svg"] = new("Svg", "SVG Content", typeof(string), ""),
        ["Text"] = new("Text", "Text", typeof(string), "")
    };
}
