/*
 * Partial DockerUI helpers that turn edges and spans into drawing geometry on a layer through
 * VGCorelHost. DrawFlangeOutline measures an edge with GetDistance, derives an inner strip plus an
 * optional outer extension beside it, and draws one closed outlined polyline. AddEndMarkLines also
 * uses GetDistance to put short red ticks at both ends of a segment. BuildFlangePolygon only
 * computes point lists without drawing. GroupShapesToBack sends a main shape behind the others and
 * groups them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using SheetMetal.Core;

namespace SheetMetal.Addon
{
    public partial class DockerUI : UserControl
    {
        /// <summary>
        /// Returns the drawn polyline and the strip bounds so callers can place further shapes
        /// against it. The second and third shapes in the tuple come back null here. Edges shorter
        /// than 1 unit draw nothing and return all nulls and zeros.
        /// </summary>
        private static (Shape Outline, Shape Poly, Shape OuterPoly, double InnerLeft, double InnerRight, double TopY, double BottomY, double OuterX) DrawFlangeOutline(
        VGCorelHost host,
        string layer,
        ((double X, double Y) A, (double X, double Y) B) edge,
        double V,
        double W,
        double D,
        bool leftward,
        bool Chamfer)
        {
        double size = GetDistance(edge.A, edge.B);
        if (size < 1.0)
        return (null, null, null, 0, 0, 0, 0, 0);
        (double X, double Y) lineStart = edge.A;
        (double X, double Y) lineEnd = edge.B;
        double yPos = (lineStart.Y + lineEnd.Y) / 2.0;
        // The strip is placed on the side chosen by leftward, starting from the edge's outer
        // X.
        double xPos = leftward ? Math.Max(lineStart.X, lineEnd.X) : Math.Min(lineStart.X, lineEnd.X);
        // The inner span is always `size` wide and sits V away from xPos. For example, xPos=100,
        // V=5 and size=40 give 55..95 when leftward and 105..145 otherwise.
        double innerLeft = leftward ? xPos - V - size : xPos + V;
        double innerRight = leftward ? xPos - V : xPos + V + size;
        // W is the full strip height, split equally around the edge's mid Y. For example, yPos=20
        // and W=8 give topY=24 and bottomY=16.
        double topY = yPos + W / 2.0;
        double bottomY = yPos - W / 2.0;
        Shape polyline;
        Shape shape = null;
        // outerX lies D beyond the inner span's far end on the chosen side. Continuing the example
        // above, D=10 gives 45 when leftward and 155 otherwise.
        double outerX = (leftward ? innerLeft - D : innerRight + D);
        List<(double X, double Y)> polylinePoints = new List<(double, double)>();
        
        // The cut is capped at half the height so the top and bottom cuts cannot cross. For
        // example, D=10 and W=8 give 4, and the two cuts then meet at the mid Y.
        double chamferSize = Chamfer ? Math.Min(D, W / 2) : 0.0;
        // When D is zero or less, only the inner rectangle is drawn, but outerX is still returned
        // as D past the inner span's far end.
        if (D > 0.0)
        {
        if (leftward)
        {
            // Eight points run along the top to the outer X, cut both outer corners by chamferSize,
            // and return along the bottom. When chamferSize is 0 the cut points coincide with the
            // corners.
            polylinePoints.AddRange(new (double, double)[] { (innerRight, topY), (innerLeft, topY), (outerX + chamferSize, topY), (outerX, topY - chamferSize), (outerX, bottomY + chamferSize), (outerX + chamferSize, bottomY), (innerLeft, bottomY), (innerRight, bottomY) });
        }
        else
        {
            // This mirrors the leftward list, with the chamfer points stepped back toward the
            // inner span.
            polylinePoints.AddRange(new (double, double)[] { (innerLeft, topY), (innerRight, topY), (outerX - chamferSize, topY), (outerX, topY - chamferSize), (outerX, bottomY + chamferSize), (outerX - chamferSize, bottomY), (innerRight, bottomY), (innerLeft, bottomY) });
        }
        }
        else
        {
        polylinePoints.AddRange(new (double, double)[] { (innerLeft, topY), (innerRight, topY), (innerRight, bottomY), (innerLeft, bottomY) });
        }
        // The polyline is closed. The same localized text is passed to CreatePolyline and
        // SetOutline, and the outline is given width 1.0 and colour (0,0,0).
        polyline = host.CreatePolyline(layer, polylinePoints, true, Localization.StringTable.TextResource145());
        host.SetOutline(polyline, Localization.StringTable.TextResource145(), 1.0, (0, 0, 0));
        return (polyline, shape, null, innerLeft, innerRight, topY, bottomY, outerX);
        }

        /// <summary>
        /// Collects poly and the non-null partials, treating a null list as empty, and sends poly
        /// to the back first. A group is made only when at least two shapes are collected.
        /// Exceptions from ordering or grouping are caught and ignored.
        /// </summary>
        private static void GroupShapesToBack(VGCorelHost host, Shape poly, List<Shape> partials)
        {
        List<Shape> shapesToGroup = new List<Shape>();
        if (poly != null)
        {
        shapesToGroup.Add(poly);
        }
        IEnumerable<Shape> enumerable = partials?.Where(shape => shape != null);
        if (enumerable == null)
        {
            enumerable = Enumerable.Empty<Shape>();
        }
        shapesToGroup.AddRange(enumerable);
        if (shapesToGroup.Count == 0)
        {
        return;
        }
        try
        {
        if (poly != null)
        {
            try
            {
            poly.OrderToBack();
            }
            catch
            {
            }
        }
        if (shapesToGroup.Count > 1)
        {
            host.GroupShapesBySelection(shapesToGroup.ToArray());
        }
        }
        catch
        {
        }
        }

        private static double GetDistance((double X, double Y) a, (double X, double Y) b)
        {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
        }

        private static void AddEndMarkLines(
        VGCorelHost host,
        string layer,
        List<Shape> markerList,
        (double X, double Y) a,
        (double X, double Y) b)
        {
        double distance = GetDistance(a, b);
        if (distance < 1.0)
        {
        return;
        }
        // Each tick is 10 units long, or half the segment when that is shorter, so the two ticks
        // never overlap. For example, distance 12 gives 6-unit ticks that meet at the midpoint.
        // The earlier 1-unit check also keeps the division by distance away from zero.
        double length = Math.Min(10.0, distance / 2.0);
        double dirX = (b.X - a.X) / distance;
        double dirY = (b.Y - a.Y) / distance;
        markerList.Add(host.AddMarkLine(layer, a, (a.X + dirX * length, a.Y + dirY * length), (255, 0, 0), 1.0));
        markerList.Add(host.AddMarkLine(layer, (b.X - dirX * length, b.Y - dirY * length), b, (255, 0, 0), 1.0));
        }

        private static List<(double X, double Y)> BuildFlangePolygon(
        double left,
        double right,
        double centerY,
        double height,
        bool upward,
        double radius)
        {
        // The base sits 0.05 past centerY on the side away from the flange, so the polygon
        // slightly crosses centerY.
        double baseY = (upward ? (centerY - 0.05) : (centerY + 0.05));
        if (radius <= 0.0)
        {
        return !upward ? new List<(double, double)>
        {
            (left, centerY - height),
            (right, centerY - height),
            (right, baseY),
            (left, baseY)
        } : new List<(double, double)>
        {
            (left, baseY),
            (right, baseY),
            (right, centerY + height),
            (left, centerY + height)
        };
        }
        // With a radius, both far corners are cut by straight 45-degree chamfers of that size
        // rather than arcs. For example, left=0, right=20, height=5, radius=2 and upward give far
        // points (20,c+3), (18,c+5), (2,c+5) and (0,c+3).
        return !upward ? new List<(double, double)>
        {
        (left, centerY - height + radius),
        (left + radius, centerY - height),
        (right - radius, centerY - height),
        (right, centerY - height + radius),
        (right, baseY),
        (left, baseY)
        } : new List<(double, double)>
        {
        (left, baseY),
        (right, baseY),
        (right, centerY + height - radius),
        (right - radius, centerY + height),
        (left + radius, centerY + height),
        (left, centerY + height - radius)
        };
        }
    }
}
