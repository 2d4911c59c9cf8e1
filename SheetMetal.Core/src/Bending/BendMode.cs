namespace SheetMetal.Core.Bending;

/// <summary>
/// 折边方式：哪几条边向外折出法兰。
/// </summary>
public enum BendMode
{
    /// <summary>左折。</summary>
    Left,
    /// <summary>右折。</summary>
    Right,
    /// <summary>上折。</summary>
    Top,
    /// <summary>下折。</summary>
    Bottom,
    /// <summary>左右折。</summary>
    LeftRight,
    /// <summary>上下折。</summary>
    TopBottom,
    /// <summary>三面折：左、右、上，底边不折。</summary>
    ThreeSides,
    /// <summary>四面折。</summary>
    FourSides,
    /// <summary>促销条：四面折，左右两边不画二次折边。</summary>
    PromoFourSides,
    /// <summary>立柱：只折右边。</summary>
    Pillar,
}
