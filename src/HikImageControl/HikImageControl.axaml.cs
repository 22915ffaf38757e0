/*
 * Draws a Hik_Data frame stretched to fill the control, then overlays its point lists as lines
 * scaled from image coordinates to control size, and writes its text in the top-left corner.
 * Callers push a new frame through SetBitmap, which sets the styled property. Because that
 * property is registered with AffectsRender, each change triggers a redraw. Nothing is drawn
 * unless Background is non-null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Common;
using System.Reflection.Metadata;
using System.Xml.Linq;

namespace HikImageControl;

public class HikImageControl : Control
{
    /// <summary>
    /// The default value has a null bitmap, empty text and null points, so Render draws nothing
    /// until real data is set.
    /// </summary>
    public static readonly StyledProperty<Hik_Data> dataProperty = AvaloniaProperty.Register<HikImageControl, Hik_Data>(nameof(mBmp), new Hik_Data(null, "", null), false, Avalonia.Data.BindingMode.OneWay, null, null, false);
    public IBrush Background { get; set; }
    private Hik_Data mBmp { get { return GetValue(dataProperty); } set { SetValue(dataProperty, value); } }
    static HikImageControl()
    {
        AffectsRender<HikImageControl>(dataProperty);
    }
    /// <summary>
    /// Assigning through the styled property invalidates the visual, so the new frame is rendered.
    /// </summary>
    public void SetBitmap(Hik_Data _bm)
    {
        mBmp = _bm;
    }
    public sealed override void Render(DrawingContext context)
    {
        if (Background != null)
        {
            Size size = Bounds.Size;
            if (size.Height == 0.0 || size.Width == 0)
                return;
            if (mBmp != null && mBmp.bmData != null)
            {
                if (mBmp.bmData.Size.Width > 0)
                {
                    if (mBmp.bmData.Size.Height > 0)
                    {
                        context.DrawImage(mBmp.bmData, new Rect(size));
                        // Maps image coordinates to control coordinates; a 1000-wide image in a
                        // 500-wide control gives scaleW 0.5, so X=200 lands at 100.
                        var scaleW = 1.0 * size.Width / mBmp.bmData.Size.Width;
                        var scaleH = 1.0 * size.Height / mBmp.bmData.Size.Height;
                        if(mBmp.points != null )
                        {
                            if (mBmp.points.Count > 0)
                            {
                                // The first list is drawn in light green only when it has more
                                // than two points. Later lists are drawn in red at any length.
                                if(mBmp.points[0].Length>2)
                                {
                                    // Consecutive points are joined into an open polyline: N
                                    // points give N-1 segments, and one point gives none.
                                    for (var i = 0; i < mBmp.points[0].Length - 1; i++)
                                    {
                                        var p1 = new Point(scaleW * mBmp.points[0][i].X, scaleH * mBmp.points[0][i].Y);
                                        var p2 = new Point(scaleW * mBmp.points[0][i + 1].X, scaleH * mBmp.points[0][i + 1].Y);
                                        context.DrawLine(new Pen(Avalonia.Media.Colors.LightGreen.ToUInt32(), 2), p1, p2);
                                    }
                                }
                            }
                            if(mBmp.points.Count > 1)
                            {
                                for(var j=1;j < mBmp.points.Count; j++)
                                {
                                    for (var i = 0; i < mBmp.points[j].Length - 1; i++)
                                    {
                                        var p1 = new Point(scaleW * mBmp.points[j][i].X, scaleH * mBmp.points[j][i].Y);
                                        var p2 = new Point(scaleW * mBmp.points[j][i + 1].X, scaleH * mBmp.points[j][i + 1].Y);
                                        context.DrawLine(new Pen(Avalonia.Media.Colors.Red.ToUInt32(), 2), p1, p2);
                                    }
                                }
                            }
                        }
                        if(mBmp.strData != null && mBmp.strData != "")
                        {
                            var f = new FormattedText(mBmp.strData, System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight, Typeface.Default, 10, new SolidColorBrush(Avalonia.Media.Colors.LightGreen.ToUInt32()));
                            // The text sits at a fixed 5,5 offset and is not scaled with the
                            // image.
                            context.DrawText(f, new Point(5,5));
                        }
                    }
                }
            }
        }
        base.Render(context);
    }
}
