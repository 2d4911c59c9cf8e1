using System;
using System.Collections.Generic;

namespace SheetMetal.Core.Corel;

/// <summary>
/// 宿主（CorelDRAW）对核心库暴露的操作，坐标一律是毫米。
/// </summary>
public interface ICorelHost
{
    IReadOnlyList<ShapeData> GetSelectedShapes();
    IReadOnlyList<(double X, double Y)> GetFirstPolylineMm();
    string EnsureLayer(string name);
    void AddPolyline(string layer, IReadOnlyList<(double X, double Y)> pointsMm, bool closed, string lineStyle = "Solid");
    void AddLine(string layer, (double X, double Y) a, (double X, double Y) b, string lineStyle = "Solid");
    void AddRectangle(string layer, double xMm, double yMm, double wMm, double hMm, string lineStyle = "Solid");
    void AddText(string layer, double xMm, double yMm, string text);
    double DocUnitToMm(double value);
    double MmToDocUnit(double mm);
    IDisposable BeginUndoScope(string label);
    void Refresh();
}
