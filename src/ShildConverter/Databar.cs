/*
 * Renders a DataBar Expanded Stacked symbol from a text string into a SkiaSharp bitmap, with an
 * optional caption. GetDatabar rewrites parentheses as brackets, encodes the data, draws each
 * encoded row as vertical lines scaled by mult, then copies the bars onto a second bitmap with
 * room for the caption. Any exception yields false and an empty bitmap.
 */
using System;
using System.Collections.ObjectModel;
using SkiaSharp;

namespace ShildConverter
{
    internal class Databar
    {
        public static bool GetDatabar(string sData, int mult, int _segments, SKPaint text1, out SKBitmap bResult)
        {
            try
            {
                // For example, "(01)123" becomes "[01]123", the form handed to the encoder.
                string _data = sData.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                DatabarEncoder _databar = new DatabarEncoder(
                    Symbology.DatabarExpandedStacked, _data, "", CompositeMode.CCA, _segments * 2);
                Collection<SymbolData> _symbolData = _databar.EncodeData();
                float height = 0;
                int iheight = 0;
                int width = 0;
                // Height sums every row's height, and width takes the largest RowCount, so the
                // bitmap fits the widest row.
                foreach (SymbolData d in _symbolData)
                {
                    height += d.RowHeight;
                    if (d.RowCount > width) width = d.RowCount;
                }

                SKPaint paint = new SKPaint
                {
                    TextSize = 64f,
                    IsAntialias = true,
                    Color = SKColors.Black,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1
                };

                iheight = (int)height;
                SKBitmap result = new SKBitmap(width * mult, iheight * mult);
                SKCanvas canvas = new SKCanvas(result);
                canvas.Clear(SKColors.Transparent);
                int x = 0;
                int y = 0;
                foreach (SymbolData d in _symbolData)
                {
                    x = 0;
                    byte[] data = d.GetRowData();
                    // Each module becomes mult one-pixel columns, so with mult 2 module 3 covers
                    // x=6 and 7. Only modules above zero get a line through the scaled row height.
                    for (int i = 0; i < d.RowCount; i++)
                    {
                        for (int j = 0; j < mult; j++)
                        {
                            SKPoint p1 = new SKPoint(x, y);
                            SKPoint p2 = new SKPoint(x, y + (int)d.RowHeight * mult);
                            if (data[i] > 0)
                            {
                                canvas.DrawLine(p1, p2, paint);
                            }
                            x++;
                        }
                    }

                    y += (int)d.RowHeight * mult;
                }

                // The caption keeps its parentheses and only collapses ";(" to "(".
                string str = sData.Replace(";(", "(");
                float w = (text1 is not null ? text1.MeasureText(str) : 0);
                SKFontMetrics fm = text1 is not null ? text1.FontMetrics : new SKFontMetrics();
                // Without a caption paint, width and height are zero and the output holds just the
                // bars.
                int font_height = (text1 is not null ? (int)(fm.Bottom - fm.Top) : 0);

                // The width takes the larger of bars and text so the caption is not clipped.
                SKBitmap s = new SKBitmap((int)Math.Max(result.Width, w), result.Height + font_height,
                    SKColorType.Bgra8888, SKAlphaType.Premul);
                canvas = new SKCanvas(s);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(result, 0, 0);
                if (text1 != null)
                {
                    // Top is negative, so a baseline at Height minus Top puts the text's top at
                    // the bars' lower edge.
                    canvas.DrawText(str, new SKPoint(0, result.Height - fm.Top), text1);
                }

                bResult = s;

                return true;
            }
            catch (Exception)
            {
                // The out parameter is still assigned, as a 0x0 bitmap.
                bResult = new SKBitmap(0, 0);
                return false;
            }
        }
    }
}
