/*
 * Load turns serialized diagram data, plus controls created elsewhere, into positioned element
 * view models and one geometry holding every wire. It then raises DiagramLoaded so a bound view
 * can rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DortaTor.DiagramSerializeable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DortaTor.DiagramViewer.ViewModels;

public class DiagramViewModel : ViewModelBase
{
    internal event EventHandler? DiagramLoaded;

    internal StreamGeometry? WireGeometry { get; private set; }
    internal IEnumerable<ElementViewModel> Elements { get; private set; } = [];
    Dictionary<uint, Control> controls = [];

    public void Load(DiagramData diagram, IEnumerable<(uint id, Control control)> controls)
    {
        // If two controls share an id, ToDictionary throws.
        this.controls = controls.ToDictionary(c => c.id, c => c.control);
        // This is a lazy query. Each enumeration creates new ElementViewModels and looks up the
        // control field as it is at that moment, and an element id with no control throws
        // KeyNotFoundException.
        Elements = diagram.Elements.Select(e 
            => new ElementViewModel(this.controls[e.ID], new Point(e.X, e.Y)));

        var connectors = diagram.Connectors
            .ToDictionary(c => c.Key, c => new Point(c.Value.X, c.Value.Y));

        // Each wire becomes an open, unfilled polyline. It starts at the first segment's Start
        // connector and runs through every segment's End, so segments A→B and B→C draw the path A,
        // B, C. A wire with no segments throws at index 0.
        WireGeometry = new StreamGeometry();
        using (var context = WireGeometry.Open())
        {
            foreach (var wire in diagram.Wires)
            {
                var wireSegments = wire.Segments;
                var wireStart = connectors[wireSegments[0].Start];
                var wirePoints = wireSegments.Select(s => connectors[s.End]);

                context.BeginFigure(wireStart, false);
                foreach (var wirePoint in wirePoints)
                    context.LineTo(wirePoint);
                context.EndFigure(false);
            }
        }
        // The event is raised last, so handlers see both Elements and WireGeometry already set.
        DiagramLoaded?.Invoke(this, EventArgs.Empty);
    }

}
