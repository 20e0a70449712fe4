/*
 * Holds the state of a label element: its text, font colour and a size. The constructor subscribes
 * to the Text and FontColor entries in Attributes and copies each new value into the matching
 * reactive property. Descriptors gives the label, type, default and validator for those two names.
 * Dispose stops the subscriptions and then disposes every attribute.
 */
using System;
using System.Collections.Generic;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using DortaTor.DiagramViewer.Attribute;

namespace DortaTor.DiagramViewer.Elements;

public partial class LabelViewModel : ReactiveObject, IElementViewModel<LabelViewModel>, IDisposable
{
    public static string Category => "Common";
    public static string Name => "Label";

    public uint Id { get; set; }
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; } =
        IElementViewModel<LabelViewModel>.NewAttributes;

    [Reactive]
    private string text = "Label";

    [Reactive]
    private string fontColor = "content";

    /// <summary>
    /// The setter is private, so the size changes only through TrySetSize.
    /// </summary>
    [Reactive(SetModifier = AccessModifier.Private)]
    private Avalonia.Size size = new(96, 64);

    private readonly System.Reactive.Disposables.CompositeDisposable subscriptions;

    public LabelViewModel()
    {
        // Both keys must exist in Attributes. For FontColor, "White" becomes "white" and "Black"
        // becomes "black". Any other value, such as "Theme", becomes "content".
        subscriptions = new System.Reactive.Disposables.CompositeDisposable([
            Attributes[nameof(Text)].WhenValueChanged.Subscribe(v => Text = v),
            Attributes[nameof(FontColor)].WhenValueChanged.Subscribe(v => FontColor = v switch
                {
                    "Black" => "black",
                    "White" => "white",
                    _ => "content",
                }
            )
        ]);
    }

    public void Dispose()
    {
        subscriptions.Dispose();
        foreach (ElementAttribute e in Attributes.Values)
            e.Dispose();
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Accepts any size and always returns true.
    /// </summary>
    public bool TrySetSize(Avalonia.Size newSize)
    {
        Size = newSize;
        return true;
    }

    /// <summary>
    /// The Text default "Label" matches the field's initial value. The FontColor default "Theme"
    /// resolves to "content" through the constructor's mapping.
    /// </summary>
    public static IReadOnlyDictionary<string, AttributeDescriptor> Descriptors { get; } = new Dictionary<string, AttributeDescriptor>
    {
        [nameof(Text)] = new(nameof(Text), "Text", typeof(string), "Label"),
        [nameof(FontColor)] = new(nameof(FontColor), "Font Color", typeof(string), "Theme", Validator: ColorHelper.ValidateFontColor),
    };
}
