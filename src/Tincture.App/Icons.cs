using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Tincture.App;

/// <summary>
/// Interface icons on a 24-unit grid with round caps and joins. An icon has up to two
/// layers: a stroked outline and a filled part. Each layer's path data is parsed and
/// frozen once, then cached. Both layers are painted with the same brush.
/// </summary>
public static class Icons
{
    // name → (stroked, filled) path data. A null or empty layer is not drawn.
    private static readonly Dictionary<string, (string? Stroked, string? Filled)> Shapes = new()
    {
        ["look"] = // three overlapping rings
            ("M17.5,8.5 A5.5,5.5 0 1 1 6.5,8.5 A5.5,5.5 0 1 1 17.5,8.5 Z"
           + " M14,14.8 A5.5,5.5 0 1 1 3,14.8 A5.5,5.5 0 1 1 14,14.8 Z" +
               " M21,14.8 A5.5,5.5 0 1 1 10,14.8 A5.5,5.5 0 1 1 21,14.8 Z", null),
        ["match"] = // a ring with its left half filled
            ("M20.5,12 A8.5,8.5 0 1 1 3.5,12 A8.5,8.5 0 1 1 20.5,12 Z",
           "M12,3.5 A8.5,8.5 0 0 0 12,20.5 Z") ,
        ["edit"] = // a rounded frame divided by a vertical rule
            ("M5.5,5 H18.5 A2.5,2.5 0 0 1 21,7.5 V16.5 A2.5,2.5 0 0 1 18.5,19 H5.5 A2.5,2.5 0 0 1 3,16.5 V7.5 A2.5,2.5 0 0 1 5.5,5 Z M12,5 V19", null),
        ["hald"] = // a rounded square divided into a 3 × 3 grid
            ("M6,3.5 H18 A2.5,2.5 0 0 1 20.5,6 V18 A2.5,2.5 0 0 1 18,20.5 H6 A2.5,2.5 0 0 1 3.5,18 V6 A2.5,2.5 0 0 1 6,3.5 Z"
           + " M9.2,3.5 V20.5 M14.8,3.5 V20.5 M3.5,9.2 H20.5 M3.5,14.8 H20.5", null),
        ["photo"] = // a picture: a rounded frame, a mountain ridge, and one filled sun
            ("M5,5 H19 A2,2 0 0 1 21,7 V17 A2,2 0 0 1 19,19 H5 A2,2 0 0 1 3,17 V7 A2,2 0 0 1 5,5 Z"
           + " M3.5,16.5 L9,11 L13,15 L15.5,12.5 L20.5,17.5",
             "M17,9 A1.6,1.6 0 1 1 13.8,9 A1.6,1.6 0 1 1 17,9 Z"),
        ["photoPlus"] = // the import prompt: the picture with a plus in its top corner
            ("M14,5 H5 A2,2 0 0 0 3,7 V17 A2,2 0 0 0 5,19 H19 A2,2 0 0 0 21,17 V12"
           + " M3.5,16.5 L9,11 L13,15 L15.5,12.5 L20.5,17.5"
           + " M19,2.5 V8.5 M16,5.5 H22", null),
        ["eye"] = // preview: an almond eye with a ring pupil
            ("M2.5,12 C5,7.5 8.5,5.5 12,5.5 C15.5,5.5 19,7.5 21.5,12 C19,16.5 15.5,18.5 12,18.5 C8.5,18.5 5,16.5 2.5,12 Z"
           + " M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 Z", null),
        ["palette"] = // style LUT: a painter's palette with four filled dots
            ("M12,3.5 C6.8,3.5 3,7.2 3,12 C3,16.6 6.8,20.5 11.5,20.5 C13,20.5 13.6,19.6 13.2,18.4 C12.7,17 13.4,15.8 15,15.8 H17 C19.2,15.8 21,14.1 21,11.6 C21,7 17,3.5 12,3.5 Z",
             "M8.7,11.5 A1.2,1.2 0 1 1 6.3,11.5 A1.2,1.2 0 1 1 8.7,11.5 Z M10.7,7.5 A1.2,1.2 0 1 1 8.3,7.5 A1.2,1.2 0 1 1 10.7,7.5 Z M15.2,7 A1.2,1.2 0 1 1 12.8,7 A1.2,1.2 0 1 1 15.2,7 Z M18.7,10 A1.2,1.2 0 1 1 16.3,10 A1.2,1.2 0 1 1 18.7,10 Z"),
        ["wand"] = ("M4,20.5 L14.5,10 M13,8.5 L16,11.5 M17.5,2.5 V7 M15.25,4.75 H19.75 M20.5,9.5 V12.5 M19,11 H22 M8.5,3 V6 M7,4.5 H10", null),
        ["export"] = // output: a tray with an arrow going up…
            ("M8.5,9 H6.5 A1.5,1.5 0 0 0 5,10.5 V19 A1.5,1.5 0 0 0 6.5,20.5 H17.5 A1.5,1.5 0 0 0 19,19 V10.5 A1.5,1.5 0 0 0 17.5,9 H15.5"
           + " M12,14.5 V3 M8.5,6.5 L12,3 L15.5,6.5", null),
        ["download"] = // …and download: the same tray, the arrow going in
            ("M8.5,9 H6.5 A1.5,1.5 0 0 0 5,10.5 V19 A1.5,1.5 0 0 0 6.5,20.5 H17.5 A1.5,1.5 0 0 0 19,19 V10.5 A1.5,1.5 0 0 0 17.5,9 H15.5"
           + " M12,3 V14.5 M8.5,11 L12,14.5 L15.5,11", null),
        ["sliders"] = // simple: three slider tracks with their knobs
            ("M3.5,7 H12.5 M17.5,7 H20.5 M3.5,12 H6.5 M11.5,12 H20.5 M3.5,17 H14.5 M19.5,17 H20.5"
           + " M17.5,7 A2.5,2.5 0 1 1 12.5,7 A2.5,2.5 0 1 1 17.5,7 Z"
           + " M11.5,12 A2.5,2.5 0 1 1 6.5,12 A2.5,2.5 0 1 1 11.5,12 Z"
           + " M19.5,17 A2.5,2.5 0 1 1 14.5,17 A2.5,2.5 0 1 1 19.5,17 Z", null),
        ["chart"] = // histogram: an axis and a climbing curve
            ("M4,3.5 V20 H20.5 M7,15.5 L11,10.5 L14,13.5 L19.5,7", null),
        ["sparkles"] = // one large star + one small star
            (null, "M10.5,4 C11.1,9 12.6,10.5 17.5,11 C12.6,11.5 11.1,13 10.5,18 C9.9,13 8.4,11.5 3.5,11 C8.4,10.5 9.9,9 10.5,4 Z"
                 + " M18,2.5 C18.3,4.6 18.9,5.2 21,5.5 C18.9,5.8 18.3,6.4 18,8.5 C17.7,6.4 17.1,5.8 15,5.5 C17.1,5.2 17.7,4.6 18,2.5 Z"),
        ["xmark"] = ("M7,7 L17,17 M17,7 L7,17", null),
        ["chevrons"] = ("M9,7 L4,12 L9,17 M15,7 L20,12 L15,17", null),
        ["split"] = // the before|after card: a frame divided by a rule, its left half filled
            ("M5.5,5 H18.5 A2.5,2.5 0 0 1 21,7.5 V16.5 A2.5,2.5 0 0 1 18.5,19 H5.5 A2.5,2.5 0 0 1 3,16.5 V7.5 A2.5,2.5 0 0 1 5.5,5 Z M12,5 V19",
             "M5.5,5 H12 V19 H5.5 A2.5,2.5 0 0 1 3,16.5 V7.5 A2.5,2.5 0 0 1 5.5,5 Z"),
        ["folder"] = // a folder: a raised tab over the left end, the body behind it
            ("M3.5,7 A1.5,1.5 0 0 1 5,5.5 H9.5 L11.5,7.5 H19 A1.5,1.5 0 0 1 20.5,9 V17.5 A1.5,1.5 0 0 1 19,19 H5 A1.5,1.5 0 0 1 3.5,17.5 Z", null),
        ["check"] = ("M7.5,12.5 L10.5,15.5 L16.5,9", null),
        ["book"] = // an open book: two page halves joined at the spine
        ("M12,6.5 C10,5 7,4.5 3.5,5 V18.5 C7,18 10,18.5 12,20 C14,18.5 17,18 20.5,18.5 V5 C17,4.5 14,5 12,6.5 Z M12,6.5 V20", null),
    };

    /// <summary>
    /// Filled lazily with one entry per name, holding both layers even when null. The geometries
    /// are frozen, so one instance is shared by every Path built from it.
    /// </summary>
    private static readonly Dictionary<string, (Geometry? Stroked, Geometry? Filled)> Cache = new();

    /// <summary>
    /// An icon as a <see cref="Viewbox"/> of the given size. Strokes and fills use
    /// <paramref name="brush"/> when one is given. Otherwise they follow the resource
    /// <paramref name="brushKey"/>.
    /// </summary>
    public static FrameworkElement Make(string name, double size, string brushKey = "T.Text",
                                        Brush? brush = null, double thickness = 1.6)
    {
        // A name not in Shapes throws KeyNotFoundException here.
        var (stroked, filled) = Get(name);
        // The canvas matches the 24-unit grid, and the Viewbox scales it to size. At size 12
        // everything, stroke thickness included, is drawn at half scale.
        var art = new Canvas { Width = 24, Height = 24 };
        // The outline is added before the fill, so the filled layer paints over it.
        if (stroked is not null)
        {
            var stroke = new Path { Data = stroked, StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round };
            // An explicit brush is fixed. The resource reference instead follows theme changes to
            // brushKey.
            if (brush is not null) stroke.Stroke = brush; else stroke.SetResourceReference(Shape.StrokeProperty, brushKey);
            art.Children.Add(stroke);
        }
        if (filled is not null)
        {
            var fill = new Path { Data = filled };
            if (brush is not null) fill.Fill = brush; else fill.SetResourceReference(Shape.FillProperty, brushKey);
            art.Children.Add(fill);
        }
        // SnapsToDevicePixels aligns the small scaled edges with device pixels.
        return new Viewbox { Width = size, Height = size, Child = art, SnapsToDevicePixels = true };
    }

    private static (Geometry? Stroked, Geometry? Filled) Get(string name)
    {
        if (Cache.TryGetValue(name, out var hit)) return hit;
        // The cache is keyed by name alone. Brush and size are applied per element in Make, so one
        // cached entry serves every size and colour.
        var (s, f) = Shapes[name];
        // Malformed path data throws from Geometry.Parse on the first use of that name, not at
        // start-up.
        var parsed = (Parse(s), Parse(f));
        Cache[name] = parsed;
        return parsed;
    }

    internal static Geometry? Parse(string? d)
    {
        // Null or empty data means the layer is absent, and Make then skips it.
        if (string.IsNullOrEmpty(d)) return null;
        var g = Geometry.Parse(d);
        // Frozen so the geometry is immutable and can be reused across elements and threads.
        g.Freeze();
        return g;
    }
}
