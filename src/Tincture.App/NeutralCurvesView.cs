/*
 * Draws a sampled tone curve as three coloured polylines, one for each of the X, Y and Z
 * components of each sample. The curves sit over a dark rounded panel with quarter grid lines and
 * a dashed diagonal. Samples are spread evenly across the width, with 0 at the bottom and 1 at the
 * top.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Media;

namespace Tincture.App;

/// <summary>The grey axis's three curves, anchored shadows-left to highlights-right,
/// over a quarter grid and a dashed identity diagonal.</summary>
public sealed class NeutralCurvesView : FrameworkElement
{
    private Vector3[] _curve;
    /// <summary>
    /// Assigning a new array repaints the view; changing the current array in place does not.
    /// </summary>
    public Vector3[] Curve { get => _curve; set { _curve = value; InvalidateVisual(); } }

    public NeutralCurvesView()
    {
        _curve = [];
        Theme.Changed += InvalidateVisual;
        System.Windows.Automation.AutomationProperties.SetName(this, "Grey axis curves");
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A 1-pixel inset; Math.Max keeps the size non-negative when the element is tiny.
        var r = new Rect(1, 1, Math.Max(ActualWidth - 2, 0), Math.Max(ActualHeight - 2, 0));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), null, r, 8, 8);
        var grid = new Pen(Theme.Brush("T.Grid"), .5);
        for (int i = 1; i < 4; i++)
        {
            var t = i / 4.0;
            dc.DrawLine(grid, new Point(r.Left + r.Width * t, r.Top), new Point(r.Left + r.Width * t, r.Bottom));
            dc.DrawLine(grid, new Point(r.Left, r.Top + r.Height * t), new Point(r.Right, r.Top + r.Height * t));
        }
        dc.DrawLine(new Pen(Theme.Brush("T.Tertiary"), .75) { DashStyle = new DashStyle([3, 3], 0) }, r.BottomLeft, r.TopRight);
        // With fewer than two samples only the background is drawn; this also avoids dividing by
        // zero below.
        if (_curve.Length < 2) return;
        (Func<Vector3, float> pick, Color colour)[] channels =
        [
            (v => v.X, Color.FromRgb(0xff, 0x52, 0x4d)),
            (v => v.Y, Color.FromRgb(0x4d, 0xd9, 0x66)),
            (v => v.Z, Color.FromRgb(0x59, 0x8c, 0xff))
        ];
        foreach (var (pick, colour) in channels)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
                for (int i = 0; i < _curve.Length; i++)
                {
                    // With 5 samples and width 200, sample 2 is at Left+100; a value of 0.75 lands
                    // three quarters of the way up.
                    var p = new Point(r.Left + r.Width * i / (_curve.Length - 1), r.Bottom - r.Height * pick(_curve[i]));
                    if (i == 0) c.BeginFigure(p, false, false); else c.LineTo(p, true, true);
                }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(0xF2, colour.R, colour.G, colour.B)), 1.6)
                { LineJoin = PenLineJoin.Round }, g);
        }
    }
}
