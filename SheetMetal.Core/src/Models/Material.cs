namespace SheetMetal.Core.Models;

/// <summary>
/// 一种金属板材料的描述。
///
/// 现实世界里的"金属板"卡片在哪些维度可能不同？主要就几个：材质种类、厚度、折弯内径 R
/// 和 K 因子（K = 中性层偏移系数，通常 0.3~0.5，跟材料和厚度都有关系）。我们把这几个量
/// 打包成一个值对象，UI 上叫"材料"，给实现成什么形态（DB 行、CorelDRAW 文档里的自定义
/// 数据字段等等）都不重要——只要把这些量喂给算法就行。
/// </summary>
/// <param name="Name"><para>材料名称。</para></param>
/// <param name="ThicknessMm"><para>材料厚度（毫米）。</para></param>
/// <param name="BendRadiusMm"><para>折弯内半径（毫米）。</para></param>
/// <param name="KFactor"><para>K 因子，典型值 0.3~0.5。</para></param>
public record Material(
    string Name,
    double ThicknessMm,
    double BendRadiusMm,
    double KFactor);
