using System.Text;
using Avalonia.Headless.XUnit;
using Common;
using Devices;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class PrintTests
    {
        static readonly string Code = "0104600000000017215ABCDE\u001D93abcd";

        static ShildClass Template()
        {
            // A 16x8 image: the first column black
            using var bmp = new SkiaSharp.SKBitmap(16, 8);
            bmp.Erase(SkiaSharp.SKColors.White);
            for (int y = 0; y < 8; y++) bmp.SetPixel(0, y, SkiaSharp.SKColors.Black);
            byte[] png = SkiaSharp.SKImage.FromBitmap(bmp).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
            var shild = new ShildClass
            {
                shildWidth = 58, shildHeight = 40, shildGap = 2,
                Fields = new List<FieldClass>
                {
                    new FieldClass { fType = FieldTypes.Text, isUse = 1, Xmm = 2, Ymm = 2, FontSize = 10, FontName = "ARIAL", Content = "{PRODUCT} {WEIGHT} кг" },
                    new FieldClass { fType = FieldTypes.Data, isUse = 1, Xmm = 2, Ymm = 8, FontSize = 8, FontName = "ARIAL", Content = "" },
                    new FieldClass { fType = FieldTypes.BarCode, isUse = 1, Xmm = 2, Ymm = 12, Hmm = 10, FontSize = 2, sFormat = "EAN13", Content = "" },
                    new FieldClass { fType = FieldTypes.BarCode, isUse = 1, Xmm = 30, Ymm = 12, Wmm = 12, Hmm = 12, FontSize = 3, sFormat = "GS1 DATAMATRIX", Content = "{CODE}" },
                    new FieldClass { fType = FieldTypes.Image, isUse = 1, Xmm = 40, Ymm = 2, Wmm = 2, Hmm = 1, image = png },
                }
            };
            ShildConverter.DataConvert.ConvertImageForShild(ref shild, 8);
            return shild;
        }

        static string Job(string model)
        {
            var prod = new ProductionOrderInfo { production = new ProductionClass(1) { Name = "Сыр", GTIN = "04600000000017" }, order = new OrderClass(1) { OrderNum = 7 } };
            // A fixed date makes the printed date checkable.
            var date = new DateTime(2026, 12, 13, 10, 30, 0);
            // The weight is 512 g, which the label prints as 0.512 кг.
            var values = MainWork_Class.LabelValues(prod, date, 512, 1, 1, 1, Code);
            var filled = MainWork_Class.FillShild(Template(), values, date);
            byte[]? job = MainWork_Class.CreateJob(new MainParameters(Path.GetTempPath()), filled, new PrinterInfo_Class { Model = model, PPM = 8 });
            Assert.NotNull(job);
            // Latin1 keeps the raw bitmap bytes matchable, and UTF-8 the Cyrillic text, so both
            // decodings go into one string.
            return Encoding.Latin1.GetString(job!) + "\n" + Encoding.UTF8.GetString(job!);
        }

        [Fact]
        public void ItemLabel_ConvertedForTsc_CarriesTheItemValues()
        {
            string job = Job("TSC");
            Assert.Contains("SIZE 58 mm, 40 mm", job);
            // At 8 dots per mm, Xmm = 2 and Ymm = 2 become 16,16.
            Assert.Contains("TEXT 16,16, \"ARIAL.TTF\",0,10,10,0, \"Сыр 0.512 кг\"", job);
            Assert.Contains("\"13.12.2026\"", job);
            // Ymm = 12 × 8 gives 96.
            Assert.Contains("BARCODE 16,96,\"EAN13\"", job);
            Assert.Contains("\"460000000001\"", job);
            // For TSC the separator is written as ~] and the code gets a leading ~1.
            Assert.Contains("\"~10104600000000017215ABCDE~]93abcd\"", job);
            // 16x8 image: 2 bytes a row, the black first column is a 0 bit
            Assert.Contains("BITMAP 320,16,2,8,0,\u007F\u00FF\u007F\u00FF", job);
            Assert.Contains("PRINT 1", job);
        }

        [Fact]
        public void ItemLabel_ConvertedForGodex_CarriesTheItemValues()
        {
            string job = Job("GODEX");
            Assert.Contains("^W58", job);
            Assert.Contains(",Сыр 0.512 кг", job);
            Assert.Contains(",13.12.2026", job);
            Assert.Contains("BE,16,96,", job);
            Assert.Contains(",460000000001", job);
            Assert.Contains("0104600000000017215ABCDE\u001D93abcd", job);
            // The image at Xmm = 40, Ymm = 2 becomes 320,16 at 8 dots per mm, with 2 bytes a row
            // for 8 rows.
            Assert.Contains("Q320,16,2,8", job);
            Assert.Contains("E\r\n", job);
        }

        [AvaloniaFact]
        public void PrinterNotListening_IsReported_NotHungOn()
        {
            // No scale either: its loop would write the same log from its own thread
            using var dir = new LineFolder("ID=1\nSQL_EN=0\nCAMERA_ENABLE=0\nSCREENMODE=1\nSCALE=\n");
            var w = Ui.Started();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Nothing listens on 127.0.0.9.
            Assert.False(w.GetMainWork().SendToPrinter("127.0.0.9", new byte[] { 1, 2, 3 }));
            // The refusal must come back quickly rather than after a long connect wait.
            Assert.True(sw.ElapsedMilliseconds < 3000);
            Assert.Contains("Принтер 127.0.0.9", File.ReadAllText(Path.Combine(dir.Dir, "Log", "LogCatch.txt")));
            w.CloseAppNoAnswer();
        }
    }
}
