using DortaTor.DiagramViewer.Adapter;
using DortaTor.DiagramViewer.Attribute;
using DortaTor.DiagramViewer.Attribute.ContentType;
using DortaTor.DiagramViewer.Attribute.Enum;
using DortaTor.DiagramViewer.Core;
using DortaTor.DiagramViewer.Enum;
using DortaTor.DiagramViewer.Interface;
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Runtime.CompilerServices;

namespace DortaTor.EvalStudioDiagramViewer.Elements
{
    /// <summary>
    /// A toggleable checkbox element that binds its <see cref="IsChecked"/> property
    /// to an EvalStudio parameter via an <see cref="AttributeBinder"/>.
    /// </summary>
    public class CheckBoxViewModel : ElementViewModel
    {
        /// <summary>
        /// Gets or sets a value indicating whether the checkbox is currently checked.
        /// Two-way bound to the underlying parameter's software value.
        /// </summary>
        [Reactive]
        public bool IsChecked { get; set; } = false;

        public Avalonia.Size Size => new(Width, Height);

         /// <summary>
        /// Initializes a new instance of <see cref="CheckBoxViewModel"/> and configures
        /// the two-way parameter binding, custom size, and content element.
        /// </summary>
        public CheckBoxViewModel()
        {
            // Default diagram footprint is 35 by 21. The view's Viewbox scales the checkbox to
            // these bindings.
            Width = 35;
            Height = 21;

            // Two-way binding between this.IsChecked and the parameter's software value
            AttributeBinder = new AttributeBinder([
                // Diagram (this) => Parameter
                new ElementAttributeModel(this, x => x.IsChecked, new ParameterBindingAttribute(), EventType.Execute),
                
                // Parameter => Diagram (this)
                new ElementAttributeModel(this, x => x.IsChecked, new ParameterBindingAttribute(), EventType.Read),
            ]);

            // Content configuration
            ContentTemplate = ElementContentKeys.DesktopCheckBoxContent;
            // Sizes the content from the root panel rather than from the element's own content.
            UsesRootPanelContentSize = true;
        }
    }
}
