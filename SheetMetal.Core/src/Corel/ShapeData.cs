using System.Collections.Generic;
using System.Linq;

namespace SheetMetal.Core.Corel;

/// <summary>
/// 从 CorelDRAW 取到线条/轮廓之后，我们自己留存的数据副本。
///
/// 跟 <c>ShapeRange</c> 不一样：那个是 COM 对象，受主线程影响、跨进程还要重新取。这里只是
/// 纯数据——后面生成展开图、移位排版都不需要再回头找 CorelDRAW。
/// </summary>
public class ShapeData
{
    /// <summary>形状编号。</summary>
    public int Id { get; set; }

    /// <summary>点坐标 (X,Y)，单位是毫米。</summary>
    public List<(double X, double Y)> PointsMm { get; set; } = new();

    /// <summary>外接矩形宽度（毫米）。</summary>
    public double BoundingWidthMm =>
        PointsMm.Count == 0
            ? 0 
            : PointsMm.Max(p => p.X) - PointsMm.Min(p => p.X);

    /// <summary>外接矩形高度（毫米）。</summary>
    public double BoundingHeightMm =>
        PointsMm.Count == 0
            ? 0
            : PointsMm.Max(p => p.Y) - PointsMm.Min(p => p.Y);
}
