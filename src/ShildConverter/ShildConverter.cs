using Common;
using SkiaSharp;

namespace ShildConverter
{
    /// <summary>
    /// Растр изображения для принтера: 1 бит на точку, строки по WidthBytes байт, 0 - чёрная точка.
    /// </summary>
    public class ShildBmpInfo
    {
        public byte[] data = null;
        public int WidthBytes = 0;
        public int HeigthPixels = 0;
    }

    public static class BarCodes
    {
        // Квадратные символы DataMatrix ECC200: сторона и число кодовых слов данных
        private static readonly int[,] DMatrixSizes =
        {
            {10,3},{12,5},{14,8},{16,12},{18,18},{20,22},{22,30},{24,36},{26,44},{32,62},{36,86},{40,114},
            {44,144},{48,174},{52,204},{64,280},{72,368},{80,456},{88,576},{96,696},{104,816},{120,1050},{132,1304},{144,1558}
        };

        /// <summary>
        /// Наименьший квадратный DataMatrix, вмещающий содержимое (ASCII-кодирование, FNC1 в начале).
        /// </summary>
        public static int getSizeDMatrix(string content)
        {
            string data = ReplaceSkb(content ?? "");
            int words = 1;
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                if (char.IsDigit(c) && i + 1 < data.Length && char.IsDigit(data[i + 1])) { words++; i++; }
                else words += c > 127 ? 2 : 1;
            }
            for (int n = 0; n < DMatrixSizes.GetLength(0); n++)
                if (DMatrixSizes[n, 1] >= words) return DMatrixSizes[n, 0];
            return 144;
        }

        /// <summary>
        /// Скобки идентификаторов применения убираются, ";(" (конец поля переменной длины) становится GS.
        /// </summary>
        public static string ReplaceSkb(string content)
        {
            if (content == null) return "";
            return content.Replace(";(", "\u001D").Replace("(", "").Replace(")", "");
        }

        /// <summary>
        /// Отсканированный код без префикса символики (]d2, ]C1, ]Q3) и без пробелов по краям.
        /// </summary>
        public static string NormalizeGs1(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string s = code.Trim().TrimEnd('\0');
            if (s.Length >= 3 && s[0] == ']') s = s.Substring(3);
            return s.TrimStart('\u001D').Trim();
        }
    }

    public static class DataConvert
    {
        /// <summary>
        /// Изображения полей шилдика переводятся в 1-битный растр размером Wmm x Hmm при PPM точек на мм.
        /// </summary>
        public static void ConvertImageForShild(ref ShildClass shild, int PPM)
        {
            if (shild == null) return;
            foreach (FieldClass fld in shild.Fields)
            {
                if (fld.fType != FieldTypes.Image || fld.image == null || fld.image.Length == 0) continue;
                fld.ImageInfo = ConvertImage(fld.image, fld.Wmm * PPM, fld.Hmm * PPM);
            }
        }

        public static ShildBmpInfo ConvertImage(byte[] image, int width, int height)
        {
            using SKBitmap src = SKBitmap.Decode(image);
            if (src == null) return null;
            if (width <= 0) width = src.Width;
            if (height <= 0) height = src.Height;
            using SKBitmap bmp = src.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium) ?? src.Copy();
            ShildBmpInfo info = new ShildBmpInfo { WidthBytes = (width + 7) / 8, HeigthPixels = height };
            info.data = new byte[info.WidthBytes * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    SKColor c = bmp.GetPixel(x, y);
                    double lum = (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue) * c.Alpha / 255.0 + 255 - c.Alpha;
                    if (lum >= 128) info.data[y * info.WidthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            for (int y = 0; y < height; y++)
                for (int x = width; x < info.WidthBytes * 8; x++)
                    info.data[y * info.WidthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            return info;
        }
    }
}
