using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using SheetMetal.Addon;

namespace Support
{
    /// <summary>
    /// Draws the tag that hangs off a part: a TagWidthMm x TagHeightMm plate joined to the
    /// contour by a short neck, with a round hole near its outer edge. Tag-local X runs along the
    /// attachment direction, so the tag lies at negative X, outside the part.
    /// </summary>
    internal static class SymbolBuilder
    {
        public static Shape BuildSymbol(VGCorelHost host, string layer, TagLayout.TagAttachment? layout, double holeDiameterMm)
        {
            if (!layout.HasValue)
                return null;
            var tag = layout.Value;
            double neck = TagLayout.NeckLengthMm;
            double neckHalfWidth = TagLayout.NeckWidthMm / 2.0;
            double far = -(neck + TagLayout.TagWidthMm);
            double halfHeight = TagLayout.TagHeightMm / 2.0;
            var local = new List<(double X, double Y)>
            {
                (0, -neckHalfWidth), (0, neckHalfWidth), (-neck, neckHalfWidth), (-neck, halfHeight),
                (far, halfHeight), (far, -halfHeight), (-neck, -halfHeight), (-neck, -neckHalfWidth),
            };
            var plate = host.CreatePolyline(layer, local.Select(p => tag.ToWorld(p.X, p.Y)).ToList(), true, Localization.StringTable.TextResource145());
            if (plate == null || holeDiameterMm <= 0)
                return plate;

            // The hole sits in the plate's far corner, three quarters of its diameter in from the
            // far and side edges. There it is clear of the thumbnail or number in the middle: a
            // number is centred at -11 and up to 14 wide, so on the centre line it comes within
            // 3 of the far edge. Like CutCornerHoles, the cutter is not kept.
            var holeCenter = tag.ToWorld(far + holeDiameterMm * 0.75, halfHeight - holeDiameterMm * 0.75);
            var hole = host.CreateEllipse(layer, holeCenter.X, holeCenter.Y, holeDiameterMm * tag.Scale, Localization.StringTable.TextResource145());
            var result = host.SubtractShapes(plate, new[] { hole });
            try { hole.Delete(); } catch { }
            return result;
        }
    }
}
