using System.Collections.Generic;

namespace SheetMetal.Core.Models;

/// <summary>
/// 内置的材料库，先放几个常用值占位。
/// </summary>
public static class MaterialLibrary
{
    /// <summary>
    /// <para>占位用的材料列表。</para>
    /// <para>注意：这里的数值只是占位，不能用于实际生产。</para>
    /// </summary>
    public static IReadOnlyList<Material> Defaults { get; } = new List<Material>
    {
        new("冷轧钢板 SPCC", 1.0, 1.0, 0.35),
        new("冷轧钢板 SPCC", 2.0, 2.0, 0.38),
        new("不锈钢 SUS304", 1.0, 1.0, 0.40),
        new("不锈钢 SUS304", 2.0, 2.0, 0.42),
        new("铝板 5052",     1.5, 1.5, 0.45),
        new("铝板 5052",     3.0, 3.0, 0.48),
    };
}
