/*
 * A canvas that shows the bound DiagramViewModel. It rebuilds its children when the data context
 * changes, when it is loaded, and whenever the model raises DiagramLoaded, adding the wires first
 * so elements draw above them.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DortaTor.DiagramViewer.ViewModels;

namespace DortaTor.DiagramViewer.Views;

public class DiagramView : Canvas
{
    DiagramViewModel vm = new();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The handler is removed before the type check. This way the previous model stops driving
        // this view even when the new context is not a diagram model.
        vm.DiagramLoaded -= VmDiagramLoaded;

        if (DataContext is not DiagramViewModel viewModel)
            return;

        this.vm = viewModel;
        vm.DiagramLoaded += VmDiagramLoaded;

        UpdateDiagram();
    }

    void VmDiagramLoaded(object? sender, EventArgs e)
    {
        // Ignores events from a model that is no longer the bound one.
        if (sender is not DiagramViewModel vm || vm != this.vm)
            return;

        UpdateDiagram();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        UpdateDiagram();
    }

    void UpdateDiagram()
    {
        // Does nothing until Load has produced a geometry.
        if (vm.WireGeometry is null)
            return;

        Children.Clear();

        Children.Add(new WiresView(vm.WireGeometry));

        foreach (var element in vm.Elements)
        {
            // A control can have only one parent, so it is detached from any other panel before it
            // is added here.
            if (element.Control.Parent is Panel panel)
                panel.Children.Remove(element.Control);
            Children.Add(element.Control);
            element.Control.SetValue(LeftProperty, element.X);
            element.Control.SetValue(TopProperty, element.Y);
        }
    }
}
