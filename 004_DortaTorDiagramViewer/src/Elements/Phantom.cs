/*
 * A placeholder element in category "Other" with no visible content. The control has zero width
 * and height and sets a PhantomViewModel as its DataContext. The view model's size is fixed at 0×0
 * and has no setter.
 */
using System.Collections.Generic;
using DortaTor.DiagramViewer.Attribute;
using Avalonia.Controls;
using ReactiveUI;

namespace DortaTor.DiagramViewer.Elements;

public class PhantomControl : Control, IControlFactory<PhantomControl>
{
    public PhantomControl()
    {
        // A zero width and height keep the control from taking up layout space.
        Width = 0;
        Height = 0;
        DataContext = new PhantomViewModel();
    }
}

public class PhantomViewModel : ReactiveObject, IElementViewModel<PhantomViewModel>
{
    public static string Category => "Other";
    public static string Name => "Phantom";

    public uint Id { get; set; }
    public IReadOnlyDictionary<string, ElementAttribute> Attributes { get; }
        = IElementViewModel<PhantomViewModel>.NewAttributes;
    public Avalonia.Size Size { get; } = new(0, 0);
}
