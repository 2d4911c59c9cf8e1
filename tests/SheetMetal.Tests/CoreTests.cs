using System.Linq;
using SheetMetal.Core.Bending;
using SheetMetal.Core.Models;
using Xunit;

namespace SheetMetal.Tests
{
    public class CoreTests
    {
        [Fact]
        public void BendFormulasFollowTheNeutralAxis()
        {
            // r=1, k=0.5, t=2 at 90°: allowance π/2 × 2, deduction 2×3×tan45° − allowance.
            double allowance = BendCalculator.BendAllowance(1, 0.5, 2, 90);
            Assert.Equal(System.Math.PI, allowance, 6);
            Assert.Equal(6 - System.Math.PI, BendCalculator.BendDeduction(1, 0.5, 2, 90), 6);
            Assert.Equal((6 - System.Math.PI) / 2, BendCalculator.HalfCompensation(1, 0.5, 2, 90), 6);
            Assert.Equal(80 - (6 - System.Math.PI), BendCalculator.FlatLength(50, 30, 6 - System.Math.PI), 6);
        }

        [Fact]
        public void ComputeUnfoldPlacesBendLinesInTheMiddleOfEachAllowance()
        {
            var legs = BendCalculator.LegLengths(new[] { (0.0, 0.0), (50.0, 0.0), (50.0, 30.0) });
            Assert.Equal(new[] { 50.0, 30.0 }, legs);

            var unfold = BendCalculator.ComputeUnfold(legs, 3);
            Assert.Equal(1, unfold.BendCount);
            Assert.Equal(new[] { 51.5 }, unfold.BendLineLocalX);
            Assert.Equal(83, unfold.TotalFlatLength, 6);
        }

        [Fact]
        public void RectangleCrossUnfoldAddsAFlangeOnEverySide()
        {
            var rect = new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 50.0), (0.0, 50.0), (0.0, 0.0) };
            var result = BendCalculator.FlangeUnfold(rect, 20);
            Assert.True(result.HasSingleOutline);
            Assert.Equal(140, result.FlatWidthMm, 6);
            Assert.Equal(90, result.FlatHeightMm, 6);

            // A turned rectangle is no cross: each edge gets its own flange around the whole part.
            var diamond = BendCalculator.FlangeUnfold(new[] { (0.0, 10.0), (10.0, 0.0), (20.0, 10.0), (10.0, 20.0) }, 5, 0, 0, BendMode.FourSides, false);
            Assert.True(diamond.Outline.Min(p => p.X) < 0 && diamond.Outline.Max(p => p.X) > 20);
        }

        [Fact]
        public void IrregularShapeGetsOneFlangePerEdge()
        {
            var triangle = new[] { (0.0, 0.0), (100.0, 0.0), (50.0, 80.0) };
            var result = BendCalculator.FlangeUnfold(triangle, 10);
            Assert.False(result.HasSingleOutline);
            Assert.Equal(3, result.Flanges.Count);
        }

        [Fact]
        public void ModeNameHasNoOwnNameForThePromoBar()
        {
            Assert.Equal("四面折", BendCalculator.ModeName(BendMode.FourSides));
            Assert.Equal("柱子", BendCalculator.ModeName(BendMode.Pillar));
            Assert.Equal("未知", BendCalculator.ModeName(BendMode.PromoFourSides));
        }

        [Fact]
        public void MaterialLibraryListsEachMaterialByThickness()
        {
            var steel = MaterialLibrary.Defaults.Single(m => m.Name == "不锈钢 SUS304" && m.ThicknessMm == 2.0);
            Assert.Equal((2.0, 0.42), (steel.BendRadiusMm, steel.KFactor));
            Assert.DoesNotContain(MaterialLibrary.Defaults, m => m.Name == "不锈钢 SUS304" && m.ThicknessMm == 1.5);
        }
    }
}
