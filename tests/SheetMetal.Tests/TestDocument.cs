using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SheetMetal.Tests
{
    /// <summary>
    /// A stand-in CorelDRAW document in millimetres, with the shapes a test draws and selects.
    /// </summary>
    internal sealed class TestDocument
    {
        public Application App { get; } = new Application();
        public Layer Layer { get; }
        public VGCorelHost Host { get; }

        public TestDocument()
        {
            Layer = App.CreateDocument().ActivePage.Layers[1];
            Host = new VGCorelHost(App);
        }

        public Shape Rectangle(double left, double bottom, double width, double height, bool select = true)
        {
            var shape = Layer.CreateRectangle2(left + width / 2, bottom + height / 2, width, height, 0, 0, 0, 0);
            if (select) shape.AddToSelection();
            return shape;
        }

        public Shape Polyline(bool closed, bool select, params (double X, double Y)[] points)
        {
            var shape = Host.CreatePolyline(Layer.Name, points, closed);
            if (select) shape.AddToSelection();
            return shape;
        }

        public List<Shape> Selected => App.ActiveSelection.Shapes.ToList();

        /// <summary>Top-level shapes on every layer.</summary>
        public List<Shape> AllShapes => App.ActivePage.Shapes.ToList();

        public List<Shape> ShapesOn(string layerName) => AllShapes.Where(shape => shape.Layer.Name == layerName).ToList();
    }
}
