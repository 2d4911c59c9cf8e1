using System;
using System.Windows;
using SheetMetal.Addon;

namespace DockerHost
{
    /// <summary>
    /// Plays CorelDRAW's part for trying the docker panel: a stand-in application with one
    /// document, two selected shapes, and the panel in a window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var corel = new Corel.Interop.VGCore.Application();
            var layer = corel.CreateDocument().ActivePage.Layers[1];
            layer.CreateRectangle2(100, 100, 200, 120, 0, 0, 0, 0).AddToSelection();
            layer.CreateEllipse2(300, 100, 40, 40, 90, 90, false).AddToSelection();

            var window = new Window { Title = "SheetMetal", Width = 240, Height = 480, Content = new DockerUI(corel) };
            new System.Windows.Application().Run(window);
        }
    }
}
