namespace DortaTor.EvalStudioDiagramViewer.Elements
{
    /// <summary>
    /// A toggleable checkbox element; its IsChecked attribute is bound two-way to an EvalStudio
    /// parameter by ParameterAttributeBinder when the config marks it Bound.
    /// </summary>
    public partial class CheckBoxViewModel
    {
        // Default diagram footprint is 35 by 21. The view's Viewbox (Controls/CheckboxView) scales
        // the checkbox to these bindings.
        public double Width { get; set; } = 35;
        public double Height { get; set; } = 21;
    }
}
