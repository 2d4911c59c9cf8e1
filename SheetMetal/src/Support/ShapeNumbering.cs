using System;
using System.Collections.Generic;
using System.Linq;

namespace Support;

/// <summary>
/// Номерные бирки для выделенных «труб». У каждой выделенной фигуры находится
/// наибольший замкнутый контур. К нему приваривается бирка, рядом ставится номер
/// (префикс + порядковый номер), переведённый в кривые. Затем всё снова собирается
/// в группу. Нумерация последовательная: если бирку построить не удалось, фигуру
/// пропускают, а номер не расходуется.
/// </summary>
internal static class ShapeNumbering
{
    /// <summary>
    /// Результат проставления номерных бирок: сколько бирок создано и сколько
    /// фигур пропущено.
    /// </summary>
    internal readonly struct NumberingResult
    {
        public NumberingResult(int numbered, int skipped) { Numbered = numbered; Skipped = skipped; }
        /// <summary>Создано бирок.</summary>
        public int Numbered { get; }
        /// <summary>Фигур, для которых бирка не создана.</summary>
        public int Skipped { get; }
    }

    /// <summary>
    /// Параметры проставления: размер бирки и фиксированный префикс номера.
    /// </summary>
    internal readonly struct NumberingOptions
    {
        public NumberingOptions(double tagSizeMm, string prefix)
        {
            TagSizeMm = tagSizeMm;
            Prefix = prefix ?? string.Empty;
        }
        /// <summary>Размер бирки, мм.</summary>
        public double TagSizeMm { get; }
        /// <summary>Фиксированный префикс номера бирки.</summary>
        public string Prefix { get; }
    }

    /// <summary>
    /// Проставляет бирки для фигур в выделении. Нумерация последовательная: каждая
    /// успешно созданная бирка получает следующий номер. Если бирку построить не
    /// удалось, номер НЕ расходуется (пропуск без пустот). Всё выполняется в одном
    /// шаге отмены.
    /// </summary>
    public static NumberingResult NumberSelectedShapes(
        Corel.Interop.VGCore.Application app,
        NumberingOptions options,
        int start = 1)
    {
        // The selection is copied into a list before any edits, because the ungrouping and curve
        // conversion below replace the active selection.
        var selected = CollectSelectedShapes(app);
        if (selected.Count == 0)
            return new NumberingResult(0, 0);

        var host = new SheetMetal.Addon.VGCorelHost(app);
        int numbered = 0;
        int skipped = 0;
        // A start of zero or below is raised to 1, so start = -3 numbers the tags 1, 2, 3 and so
        // on.
        int number = Math.Max(1, start);

        // A single undo scope covers the whole loop, so one undo removes the tags from every shape
        // at once.
        using (host.BeginUndoScope(Localization.StringTable.TextResource411()))
        {
            foreach (var shape in selected)
            {
                // An exception on one shape counts it as skipped without using up the number, and
                // the remaining shapes are still processed.
                try
                {
                    if (!TagShape(app, host, shape, number, options))
                    {
                        // Бирка не создана — номер остаётся свободным: следующая
                        // созданная бирка получит его.
                        skipped++;
                        continue;
                    }

                    numbered++;
                    // Номер уже присвоен — следующей фигуре нужен следующий номер.
                    number++;
                }
                catch
                {
                    skipped++;
                }
            }

            // The view is refreshed once, after all shapes are done, not once per shape.
            host.Refresh();
            return new NumberingResult(numbered, skipped);
        }
    }

    /// <summary>
    /// Строит бирку для фигуры shape, приваривает её к контуру и добавляет номер.
    /// Всё собирается в одну группу. Возвращает false, если бирку построить не удалось.
    /// </summary>
    private static bool TagShape(
        Corel.Interop.VGCore.Application app,
        SheetMetal.Addon.VGCorelHost host,
        Corel.Interop.VGCore.Shape shape,
        int number,
        NumberingOptions options)
    {
        if (shape is null)
            return false;

        // Whether the shape is a group has to be read before ExpandShape ungroups it, because
        // after that the type no longer says so. RestoreGroup relies on this flag.
        bool grouped = shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape;
        // Shapes are converted to curves before the contour search, so the polyline and subpath
        // checks see curve geometry.
        var sourceShapes = ConvertToCurves(app, ExpandShape(shape, grouped));
        var contour = FindContour(host, sourceShapes);
        if (contour is null)
        {
            // Замкнутый контур не найден — собираем фигуры обратно в группу.
            RestoreGroup(host, grouped, sourceShapes);
            return false;
        }

        // The tag and the number go on the contour's own layer. A separate layer is used only when
        // the contour's layer has no usable name.
        string layerName = contour.Layer?.Name;
        if (string.IsNullOrWhiteSpace(layerName))
            layerName = host.EnsureLayer(Localization.StringTable.TextResource412());

        // Положение бирки рассчитывается по найденному контуру.
        var tagGeometry = ComputeTagGeometry(host, contour, options.TagSizeMm);
        if (tagGeometry is null)
        {
            RestoreGroup(host, grouped, sourceShapes);
            return false;
        }

        var tagRing = BuildTagRing(host, layerName, tagGeometry);
        if (tagRing is null)
        {
            RestoreGroup(host, grouped, sourceShapes);
            return false;
        }

        // The label text is the prefix followed by the number; for example, prefix "T-" and number
        // 7 give "T-7". It is made before the weld, so a failed label leaves the contour untagged.
        var label = BuildNumberLabel(app, host, layerName, options.Prefix + number.ToString(), tagGeometry);
        if (label is null)
        {
            tagRing.Delete();
            RestoreGroup(host, grouped, sourceShapes);
            return false;
        }

        // Бирка — часть трубы: объединяем её с контуром в одну форму. Если
        // объединение не удалось, бирка считается не созданной.
        var joinedContour = host.WeldShapes(new[] { contour, tagRing });
        if (joinedContour is null)
        {
            tagRing.Delete();
            label.Delete();
            RestoreGroup(host, grouped, sourceShapes);
            return false;
        }

        // Контур с биркой уходит на задний план и собирается в группу с номером
        // и остальными фигурами исходного объекта.
        var groupedShapes = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>
        {
            joinedContour,
            label
        };
        // This comparison leaves out the original contour, because the welded shape stands in for
        // it in the group.
        foreach (var item in sourceShapes)
            if (item != contour)
                groupedShapes.Add(item);

        // If moving the welded contour to the back fails, the failure is ignored and grouping
        // still goes ahead.
        try
        {
            joinedContour.OrderToBack();
        }
        catch
        {
        }

        // A null result from grouping counts as failure, so the number is not used.
        if (groupedShapes.Count > 1 && host.GroupShapesBySelection(groupedShapes.ToArray()) is null)
            return false;

        return true;
    }

    /// <summary>
    /// Фигуры текущего выделения, кроме направляющих.
    /// </summary>
    private static System.Collections.Generic.List<Corel.Interop.VGCore.Shape> CollectSelectedShapes(Corel.Interop.VGCore.Application app)
    {
        var result = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>();
        var selection = app.ActiveSelection;
        if (selection?.Shapes is null)
            return result;

        // Shape collections in the editor are indexed from 1 up to Count.
        for (int index = 1; index <= selection.Shapes.Count; index++)
        {
            var shape = selection.Shapes[index];
            // Guidelines are not parts and never get a tag.
            if (shape is null || shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGuidelineShape)
                continue;

            result.Add(shape);
        }

        return result;
    }

    /// <summary>
    /// Группа раскладывается на отдельные фигуры и разгруппировывается; одиночная
    /// фигура возвращается как есть.
    /// </summary>
    private static System.Collections.Generic.List<Corel.Interop.VGCore.Shape> ExpandShape(
        Corel.Interop.VGCore.Shape shape,
        bool grouped)
    {
        if (!grouped)
            return new System.Collections.Generic.List<Corel.Interop.VGCore.Shape> { shape };

        var result = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>();
        // Nested leaf shapes are collected before UngroupAll, so the list holds the shapes that
        // are left once the group objects are gone.
        FlattenInto(shape, result);
        shape.UngroupAll();
        return result;
    }

    /// <summary>
    /// Фигуры, которые ещё не являются кривыми, переводятся в кривые. Если перевод
    /// не удался, остаётся исходная фигура.
    /// </summary>
    private static System.Collections.Generic.List<Corel.Interop.VGCore.Shape> ConvertToCurves(
        Corel.Interop.VGCore.Application app,
        System.Collections.Generic.IEnumerable<Corel.Interop.VGCore.Shape> source)
    {
        var result = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>();
        foreach (var shape in source)
        {
            try
            {
                if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                {
                    result.Add(shape);
                    continue;
                }

                // The converted shape is read back from the active selection, so the selection
                // must first hold only this shape. A conversion that yields several shapes keeps
                // all of them.
                app.ActiveDocument.ClearSelection();
                shape.AddToSelection();
                shape.ConvertToCurves();
                var selection = app.ActiveSelection;
                if (selection?.Shapes is null || selection.Shapes.Count < 1)
                {
                    result.Add(shape);
                    continue;
                }

                for (int index = 1; index <= selection.Shapes.Count; index++)
                    result.Add(selection.Shapes[index]);
            }
            catch
            {
                // When conversion fails, the original shape is kept, so it still counts as a
                // contour candidate and is regrouped later.
                result.Add(shape);
            }
        }

        return result;
    }

    private static void FlattenInto(
        Corel.Interop.VGCore.Shape shape,
        System.Collections.Generic.ICollection<Corel.Interop.VGCore.Shape> target)
    {
        // Recursion goes into nested groups and adds only non-group shapes, in collection order.
        if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
        {
            target.Add(shape);
            return;
        }

        var children = shape.Shapes;
        for (int index = 1; index <= children.Count; index++)
            FlattenInto(children[index], target);
    }

    /// <summary>
    /// Из набора фигур выбирается замкнутая с наибольшей площадью.
    /// </summary>
    private static Corel.Interop.VGCore.Shape FindContour(
        SheetMetal.Addon.VGCorelHost host,
        System.Collections.Generic.IEnumerable<Corel.Interop.VGCore.Shape> candidates)
    {
        Corel.Interop.VGCore.Shape best = null;
        // bestArea starts at 0, so a zero-area closed shape is never picked. With equal areas, the
        // first shape found wins.
        double bestArea = 0.0;
        foreach (var shape in candidates)
        {
            try
            {
                var points = host.GetShapePolylineMm(shape).ToList();
                // Open paths never count as contours, however large they are.
                if (!IsClosed(shape, points))
                    continue;

                double area = Math.Abs(SignedArea(points));
                if (area <= bestArea)
                    continue;

                bestArea = area;
                best = shape;
            }
            catch
            {
            }
        }

        return best;
    }

    /// <summary>
    /// Контур считается замкнутым, если у полигона ≥3 точки и первый подпуть кривой
    /// замкнут; если подпути недоступны — если последняя точка совпадает с первой.
    /// </summary>
    private static bool IsClosed(
        Corel.Interop.VGCore.Shape shape,
        System.Collections.Generic.IReadOnlyList<(double X, double Y)> points)
    {
        if (points is null || points.Count < 3)
            return false;

        try
        {
            // Only the first subpath decides whether the shape is closed; other subpaths are not
            // looked at.
            if (shape?.Curve?.SubPaths is not null && shape.Curve.SubPaths.Count >= 1)
                return shape.Curve.SubPaths[1].Closed;
        }
        catch
        {
        }

        var first = points[0];
        var last = points[points.Count - 1];
        double dx = first.X - last.X;
        double dy = first.Y - last.Y;
        // The squared distance is compared with 1e-4, so the end points must lie within 0.01 mm of
        // each other, since the polyline is in millimetres.
        return dx * dx + dy * dy <= 1e-4;
    }

    internal static double SignedArea(System.Collections.Generic.IReadOnlyList<(double X, double Y)> points)
    {
        int count = points.Count;
        if (count < 3)
            return 0.0;

        var first = points[0];
        var last = points[points.Count - 1];
        // A repeated closing point is dropped so it does not count as a vertex. For example, a
        // square given as 5 points with the last equal to the first becomes 4 vertices.
        if (Math.Abs(first.X - last.X) <= 1e-6 && Math.Abs(first.Y - last.Y) <= 1e-6)
            count--;

        if (count < 3)
            return 0.0;

        double area = 0.0;
        for (int index = 0; index < count; index++)
        {
            // The modulo wraps the last vertex back to the first, which closes the polygon.
            int next = (index + 1) % count;
            area += points[index].X * points[next].Y - points[next].X * points[index].Y;
        }

        // This is the shoelace formula. For the unit square (0,0),(1,0),(1,1),(0,1) the sum is 2,
        // giving an area of 1. The result is positive when the points run counterclockwise.
        return area * 0.5;
    }

    /// <summary>
    /// Положение бирки рассчитывается по контуру фигуры.
    /// </summary>
    private static TagLayout.TagAttachment? ComputeTagGeometry(
        SheetMetal.Addon.VGCorelHost host,
        Corel.Interop.VGCore.Shape contourShape,
        double tagSizeMm)
    {
        return TagPlacementService.ComputeTagPlacement(host, contourShape, tagSizeMm);
    }

    /// <summary>
    /// Кольцо бирки.
    /// </summary>
    private static Corel.Interop.VGCore.Shape BuildTagRing(
        SheetMetal.Addon.VGCorelHost host,
        string layerName,
        TagLayout.TagAttachment? tagGeometry)
    {
        if (!tagGeometry.HasValue)
            return null;

        return SymbolBuilder.BuildSymbol(host, layerName, tagGeometry, 3.0);
    }

    private static Corel.Interop.VGCore.Shape BuildNumberLabel(
        Corel.Interop.VGCore.Application app,
        SheetMetal.Addon.VGCorelHost host,
        string layerName,
        string tagNumber,
        TagLayout.TagAttachment? tagGeometry)
    {
        if (!tagGeometry.HasValue)
            return null;

        var geometry = tagGeometry.Value;
        var layer = host.LayerByName(layerName);
        (double X, double Y) center = geometry.ToWorld(-11, 0);
        string fontName = Localization.StringTable.TextResource413();
        // Font size grows with the tag scale; for example, a scale of 0.5 gives 14 pt.
        float fontSize = (float)(28.0 * geometry.Scale);

        var text = layer.CreateArtisticText(
            host.MmToDocUnit(center.X),
            host.MmToDocUnit(center.Y),
            tagNumber,
            Corel.Interop.VGCore.cdrTextLanguage.cdrLanguageNone,
            Corel.Interop.VGCore.cdrTextCharSet.cdrCharSetDefault,
            fontName,
            fontSize,
            Corel.Interop.VGCore.cdrTriState.cdrTrue,
            Corel.Interop.VGCore.cdrTriState.cdrFalse,
            Corel.Interop.VGCore.cdrFontLine.cdrNoFontLine,
            Corel.Interop.VGCore.cdrAlignment.cdrLeftAlignment);
        // The text is re-centred because the creation point is an anchor, not the centre.
        text.CenterX = host.MmToDocUnit(center.X);
        text.CenterY = host.MmToDocUnit(center.Y);

        // The same selection readback as in ConvertToCurves gets the curve made from the text.
        app.ActiveDocument.ClearSelection();
        text.AddToSelection();
        text.ConvertToCurves();
        var selection = app.ActiveSelection;
        var result = selection?.Shapes is not null && selection.Shapes.Count >= 1
            ? selection.Shapes[1]
            : null;
        if (result is null)
            return null;

        // The glyphs are combined into one curve, so the width limit and the grouping treat the
        // number as a single shape, and the counters of digits such as 0, 6, 8 and 9 stay open.
        result = MergeGlyphs(host, result);
        if (result is null)
            return null;

        // Номер не шире 14 мм (с учётом масштаба бирки): более широкий сжимается.
        double maxWidthMm = 14.0 * geometry.Scale;
        // Only the width is set and the height stays the same, so the number is squeezed sideways.
        // At scale 1, a 20 mm wide number becomes 14 mm.
        if (host.DocUnitToMm(result.SizeWidth) > maxWidthMm)
            result.SizeWidth = host.MmToDocUnit(maxWidthMm);

        // The label is re-centred after resizing, because changing the width moves its centre.
        result.CenterX = host.MmToDocUnit(center.X);
        result.CenterY = host.MmToDocUnit(center.Y);
        return result;
    }

    private static Corel.Interop.VGCore.Shape MergeGlyphs(
        SheetMetal.Addon.VGCorelHost host,
        Corel.Interop.VGCore.Shape textShape)
    {
        try
        {
            var range = textShape.BreakApartEx();
            if (range is null || range.Count < 1)
                return textShape;

            var shapes = new System.Collections.Generic.List<Corel.Interop.VGCore.Shape>();
            for (int index = 1; index <= range.Count; index++)
                shapes.Add(range[index]);

            // A single piece is returned as it is, since there is nothing to combine it with.
            return shapes.Count == 1 ? shapes[0] : host.CombineShapes(shapes.ToArray());
        }
        catch
        {
            return textShape;
        }
    }

    private static void RestoreGroup(
        SheetMetal.Addon.VGCorelHost host,
        bool grouped,
        System.Collections.Generic.IReadOnlyList<Corel.Interop.VGCore.Shape> allShapes)
    {
        // There is nothing to regroup when the source was not a group or has only one shape.
        if (!grouped || allShapes.Count < 2)
            return;

        try
        {
            host.GroupShapesBySelection(allShapes.ToArray());
        }
        catch
        {
        }
    }
}
