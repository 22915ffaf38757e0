/*
 * Runs the startup license check and keeps the registry of fonts used for labels.
 * DataLocal.TestForLicense validates WLine.lc2 in the init directory through GetLicData. If the
 * file is missing, it writes a WLine.key request file, lets the user pick a .lc2 file, copies it
 * into place and validates the copy. GFonts describes one font by its file name, printer-specific
 * names and raw bytes. CreateFonts builds the built-in list from embedded resources, while
 * LoadFonts and FillTypeFace turn stored bytes into typefaces. Each typeface is registered by
 * family name in the static CustomFontManager and read back from there into skTypeface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using wline.Views;
using SkiaSharp;
using static Common.GFonts;

namespace Common
{
    /// <summary>
    /// Работа с локальным аппаратным модулем защиты.
    /// </summary>
    internal class DataLocal
    {
        /// <summary>
        /// Writes a request file: the product and version text on the first line, then the decimal
        /// value returned by SlLocal.GetCSysInfo with no trailing line break. An existing file is
        /// overwritten. Errors go to a message box and return false.
        /// </summary>
        public static bool CreateKeyFile(MainWindow mParent, string keyFile)
        {
            string id = "";
            try
            {
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (ver == null)
                    ver = new Version(0, 9, 0, 0);
                id = $"WLine-1.{ver.Minor} rev{ver.Revision}_R\r\n";

                ulong key = SlLocal.GetCSysInfo();

                File.WriteAllText(keyFile, id);
                // Appends to the file just written, so the key lands after the CRLF at the end of
                // id, on the second line.
                File.AppendAllText(keyFile, key.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Common_Class.MessageBoxShow(mParent, $"CreateKeyFile: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Проверка на олицензированную ключ в устройстве.
        /// </summary>
        /// <param name="mParent">Родитель, для сообщений.</param>
        /// <param name="licFile">Имя файла, полученного разработчиком.</param>
        /// <returns></returns>
        public static byte GetLicData(MainWindow mParent, string licFile)
        {
            try
            {
                // The license file must have the key on line one and the license value on line
                // two, both as decimal unsigned 64-bit numbers. A shorter file or an unparsable
                // number throws and is handled by the catch below.
                var lics = File.ReadAllLines(licFile);
                ulong s_key = ulong.Parse(lics[0]);
                ulong s_lic = ulong.Parse(lics[1]);

                // The key must first be accepted by SlLocal.GetLockInfo, meaning a result of
                // exactly 1. Otherwise the license value is never checked and 0 is returned.
                if (SlLocal.GetLockInfo(s_key) != 1)
                {
                    return 0;
                }

                // Returns whatever GetLockData gives. TestForLicense treats only 1 as a valid
                // license.
                return SlLocal.GetLockData(s_lic);
            }
            catch (Exception ex)
            {
                Common_Class.MessageBoxShow(mParent, $"GetLicData: {ex.Message}");
                return 0;
            }
        }

        // Метод, загружающий лицензию из файла
        public static Z GetLic(string licFile)
        {
            // Unlike GetLicData, this shows no message. A missing file returns zeros, and if only
            // the first line parses, key is set while lic stays 0.
            Z z = new Z();
            try
            {
                var lics = File.ReadAllLines(licFile);
                z.key = ulong.Parse(lics[0]);
                z.lic = ulong.Parse(lics[1]);
                return z;
            }
            catch { }

            return z;
        }

        /// <summary>
        /// Проверка на лицензинный ключ в устройстве.
        /// </summary>
        /// <param name="mParent">Родитель, для сообщений.</param>
        /// <param name="mParametrs">Параметры программы.</param>
        /// <returns>Если истина, лицензия получена.</returns>
        public static async Task<bool> TestForLicense(MainWindow mParent, MainParameters mParametrs)
        {
            if (File.Exists(Path.Combine(mParametrs.InitDirectory, "WLine.lc2")))
            {
                // An existing file is only validated. If it fails, the user gets an error and no
                // file prompt.
                if (GetLicData(mParent, Path.Combine(mParametrs.InitDirectory, "WLine.lc2")) != 1)
                {
                    await Common_Class.MessageBoxShowAsync(mParent, "Ошибка файла лицензии.\r\n Для получения или восстановления лицензии обратитесь к разработчику ПО.", "Ошибка лицензии");
                    return false;
                }
                return true;
            }
            else
            {

                // The request file is written before the prompt, so the user can send it.
                // CreateKeyFile shows its own message on failure, and the flow continues to the
                // file dialog either way.
                CreateKeyFile(mParent, Path.Combine(mParametrs.InitDirectory, "WLine.key"));
                await Common_Class.MessageBoxShowAsync(mParent, "Файл лицензии не найден. Если у Вас есть файл лицензии, загрузите его. Для получения лицензии отправьте файл \"WLine.key\" разработчику ПО.", "Ошибка лицензии");

                OpenFileDialog o_dlg = new OpenFileDialog()
                {
                    Title = "Выберите файл",
                    AllowMultiple = false,
                    Directory = mParametrs.InitDirectory,
                };
                o_dlg.Filters.Add(new FileDialogFilter() { Name = "License files", Extensions = { "lc2" } });


                // A null or empty result, as when the dialog is closed without a choice, skips the
                // copy and ends with false.
                string[] res = await o_dlg.ShowAsync(mParent);
                if (res != null)
                {
                    if (res.Length > 0)
                    {
                        string licFile = res[0];
                        try
                        {
                            // The chosen file overwrites WLine.lc2 before validation. A rejected
                            // file therefore stays in place, and the next start takes the
                            // existing-file branch above.
                            File.Copy(licFile, Path.Combine(mParametrs.InitDirectory, "WLine.lc2"), true);
                            if (GetLicData(mParent, Path.Combine(mParametrs.InitDirectory, "WLine.lc2")) != 1)
                            {
                                await Common_Class.MessageBoxShowAsync(mParent, "Ошибка файла лицензии.\r\n Для получения или восстановления лицензии обратитесь к разработчику ПО.", "Ошибка лицензии");
                                return false;
                            }
                            // Uses the non-async message call without awaiting it, so true is
                            // returned immediately.
                            Common_Class.MessageBoxShow(mParent, "Файл лицензии успешно загружен.", "Загрузка лицензии", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // The copy or validation error is shown and also logged to
                            // LogCatch.txt, then the method falls through to false.
                            await Common_Class.MessageBoxShowAsync(mParent, "Ошибка установки лицензии.\r\n" + ex.Message, "Ошибка лицензии");
                            Logging.LogCatch(mParametrs, ex, "TestForLicense");
                        }
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the two numbers read by GetLic: key from the license file's first line and lic from
    /// its second.
    /// </summary>
    public class Z
    {
        public ulong key;
        public ulong lic;
    }

    /// <summary>
    /// Шрифты в системе.
    /// </summary>
    public class GFonts : ICloneable
    {
        /// <summary>
        /// Список стандартных имен шрифтов.
        /// </summary>
        private static string[] FontFiles = {
            "avares://wline/Fonts/arial.ttf",
            "avares://wline/Fonts/ariali.ttf",
            "avares://wline/Fonts/arialbd.ttf",
            "avares://wline/Fonts/arialbi.ttf",
            "avares://wline/Fonts/arialn.ttf",
            "avares://wline/Fonts/arialni.ttf",
            "avares://wline/Fonts/arialnb.ttf",
            "avares://wline/Fonts/arialnbi.ttf",
            "avares://wline/Fonts/gost.ttf",
            "avares://wline/Fonts/gostb.ttf",
            "avares://wline/Fonts/arialkz.ttf",
        };

        /// <summary>
        /// Список стандартных имен шрифтов GODEX.
        /// </summary>
        private static string[] FontGodex =
        {
            "A", "B", "C", "D", "E", "F", "G", "H", "I", "K", "L"
        };

        /// <summary>
        /// Файл шрифта.
        /// </summary>
        public string FileName = "";

        /// <summary>
        /// Идентификатор в базе данных.
        /// </summary>
        public int id = 0;

        /// <summary>
        /// Имя, соответствует имени FileName.
        /// </summary>
        public string TscName = "";

        /// <summary>
        /// Имя шрифта в MFC (ARIALRUS-BOLD).
        /// </summary>
        public string FontName = "";

        /// <summary>
        /// Имя в Godex.
        /// </summary>
        public string GodexName = "";

        /// <summary>
        /// Бинарный образ файла шрифта.
        /// </summary>
        public byte[] fontData;

        /// <summary>
        /// Пользовательский ли шрифт.
        /// </summary>
        public int isUser = 0;

        /// <summary>
        /// Произошло ли удаление.
        /// </summary>
        public bool isDeleted = false;

        /// <summary>
        /// Произошло ли обновление.
        /// </summary>
        public bool isUpdate = false;
        /// <summary>
        /// Set by the file-reading constructor, CreateFonts, LoadFonts and FillTypeFace. The
        /// byte-array constructor leaves both null.
        /// </summary>
        public SKTypeface? skTypeface;
        public Avalonia.Media.FontFamily? fontFamily;

        public GFonts() { }
        public GFonts(string fontName)
        {
            // From "C:/fonts/MyFont.ttf", FileName becomes "MYFONT.TTF" and the family name below
            // becomes "MYFONT". FontName and GodexName stay empty here.
            FileName = Path.GetFileName(fontName).ToUpper();
            fontData = File.ReadAllBytes(fontName);
            if (fontData != null)
            {
                if (fontData.Length > 0)
                {
                    // TscName is set only when the file has content, so an empty file leaves it
                    // blank.
                    TscName = FileName;
                }
            }
            // The typeface is registered under the upper-cased file stem and then read back from
            // CustomFontManager. skTypeface is therefore the instance stored under that name.
            using (var ms = new SKMemoryStream(fontData))
            {
                var typeface = SKTypeface.FromStream(ms);
                string familyName = Path.GetFileNameWithoutExtension(FileName).ToUpper();
                fontFamily = CreateFontFamilyFromSKTypeface(typeface, familyName);
                skTypeface = GFonts.CustomFontManager.GetCustomTypeface(familyName);
            }
        }

        /// <summary>
        /// Преобразует SKTypeface в Avalonia FontFamily.
        /// </summary>
        /// <param name="skTypeface">SKTypeface для преобразования</param>
        /// <returns>Avalonia FontFamily</returns>
        public static Avalonia.Media.FontFamily CreateFontFamilyFromSKTypeface(SKTypeface skTypeface, string customFamilyName)
        {
            // Создаем FontFamily на основе заданного имени
            var fontFamily = new Avalonia.Media.FontFamily(customFamilyName);

            // Регистрируем кастомный шрифт в менеджере
            GFonts.CustomFontManager.RegisterCustomFont(customFamilyName, skTypeface);

            // The returned FontFamily holds only the name. Code that needs the SKTypeface must
            // look it up by the same name in CustomFontManager, where a later registration under
            // that name replaces the earlier one.
            return fontFamily;
        }

        /// <summary>
        /// Keeps the bytes without building a typeface. FillTypeFace or LoadFonts does that later
        /// from fontData.
        /// </summary>
        public GFonts(string fontName, byte[] _data)
        {
            FileName = Path.GetFileName(fontName).ToUpper();
            fontData = _data;
            if (fontData != null)
            {
                if (fontData.Length > 0)
                {
                    TscName = FileName;
                }
            }
        }
        /// <summary>
        /// Наполняем системное хранилище.
        /// </summary>
        /// <param name="_fontList">Список шрифтов.</param>
        /// <returns>Число загруженных, -1 - ошибка.</returns>
        public static int CreateFonts(ref List<GFonts?> _fontList)
        {
            // The list is cleared first. When -1 is returned, it holds only the fonts built before
            // the failure.
            _fontList.Clear();
            int count = 0;
            try
            {
                foreach (string font in FontFiles)
                {
                    try
                    {
                        string[] flds = font.Split(new char[] { '/' });
                        // The last path segment is the file name, e.g. "arialbd.ttf". That gives
                        // FileName "arialbd.ttf", FontName "ARIALBD" and TscName "ARIALBD.TTF".
                        string fnt = flds[flds.Length - 1];
                        // count is both the number of fonts added and the index into FontGodex,
                        // pairing the n-th resource with the n-th letter. Both arrays have 11
                        // entries, so a full run returns 11.
                        GFonts gf = new GFonts
                        {
                            FileName = fnt.ToLower(),
                            FontName = Path.GetFileNameWithoutExtension(fnt).ToUpper(),
                            TscName = Path.GetFileName(fnt).ToUpper(),
                            GodexName = FontGodex[count],
                            fontData = Common_Class.GetAvaloniaResourceBytesSync(font)
                        };
                        using (var ms = new SKMemoryStream(gf.fontData))
                        {
                            var typeface = SKTypeface.FromStream(ms);
                            string familyName = Path.GetFileNameWithoutExtension(fnt).ToUpper();
                            gf.fontFamily = CreateFontFamilyFromSKTypeface(typeface, familyName);
                            gf.skTypeface = GFonts.CustomFontManager.GetCustomTypeface(familyName);
                        }
                        _fontList.Add(gf);
                        count++;
                    }
                    catch (Exception)
                    {
                        // One font that fails to load or parse stops the whole run with -1. The
                        // remaining resources are not tried.
                        return -1;
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return count;
        }

        public static int LoadFonts(ref List<GFonts?> _fontList)
        {
            try
            {
                for (int i = 0; i < _fontList.Count; i++)
                {
                    var gf = _fontList[i];
                    try
                    {
                        // Entries with 10 or fewer data bytes are skipped but still included in
                        // the returned Count. A null entry throws and turns the result into -1.
                        if(gf.fontData != null && gf.fontData.Length > 10)
                        {
                            using (var ms = new SKMemoryStream(gf.fontData))
                            {
                                var typeface = SKTypeface.FromStream(ms);
                                // Registers under FontName, while FillTypeFace and the file
                                // constructor use the upper-cased file stem. For the built-in
                                // fonts both give the same key, such as "ARIAL" for "arial.ttf".
                                string familyName = gf.FontName;
                                gf.fontFamily = CreateFontFamilyFromSKTypeface(typeface, familyName);
                                gf.skTypeface = GFonts.CustomFontManager.GetCustomTypeface(familyName);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return _fontList.Count;
        }
        public static SKTypeface? FillTypeFace(GFonts? gf)
        {
            // Returns null without registering anything for a null font, missing bytes, or fewer
            // than 10 bytes.
            if (gf == null || gf.fontData == null || gf.fontData.Length < 10)
            {
                return null;
            }
            using (var ms = new SKMemoryStream(gf.fontData))
            {
                var typeface = SKTypeface.FromStream(ms);
                string familyName = Path.GetFileNameWithoutExtension(gf.FileName).ToUpper();
                gf.fontFamily = CreateFontFamilyFromSKTypeface(typeface, familyName);
                gf.skTypeface = GFonts.CustomFontManager.GetCustomTypeface(familyName);
            }
            return gf.skTypeface;
        }

        /// <summary>
        /// Overwrites GogexFont on every field from the font list. The result is always true, and
        /// the list reference itself is not replaced.
        /// </summary>
        public static bool FillGogexIndex(ref List<FieldClass> fields, List<GFonts?> _list)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                fields[i].GogexFont = GetGodexIndex(_list, fields[i].FontName);
            }

            return true;
        }

        public static char GetGodexIndex(List<GFonts?> _list, string _name)
        {
            // Matching ignores case, and the first match wins. With the list from CreateFonts,
            // "gost" gives 'I', the ninth letter. An unknown name, or a match with an empty
            // GodexName, gives 'A'.
            char ch = 'A';
            for (int i = 0; i < _list.Count; i++)
            {
                var gd = _list[i];
                if (gd.FontName.ToUpper() == _name.ToUpper())
                {
                    if (gd.GodexName.Length > 0)
                        return gd.GodexName[0];
                    return 'A';
                }
            }

            return ch;
        }
        /// <summary>
        /// Клонирует класс.
        /// </summary>
        /// <returns>Полный клон.</returns>
        public object Clone()
        {
            // Memberwise copy: fontData, skTypeface and fontFamily are shared with the source, so
            // changing the byte array through one object affects the other.
            return MemberwiseClone();
        }

        /// <summary>
        /// Клонирует класс.
        /// </summary>
        /// <returns>Полный клон.</returns>
        public GFonts Copy()
        {
            return (GFonts)Clone();
        }
        /// <summary>
        /// A single static dictionary shared by all GFonts instances. Keys use the default
        /// case-sensitive string comparison, and entries are never removed.
        /// </summary>
        public static class CustomFontManager
        {
            private static readonly Dictionary<string, SKTypeface> _customFonts = new Dictionary<string, SKTypeface>();

            public static void RegisterCustomFont(string familyName, SKTypeface typeface)
            {
                // Registering an existing name replaces its typeface. Objects that already read
                // the old one keep that older reference.
                _customFonts[familyName] = typeface;
            }

            public static SKTypeface? GetCustomTypeface(string familyName)
            {
                // Returns null when the name was never registered.
                _customFonts.TryGetValue(familyName, out var typeface);
                return typeface;
            }
        }
    }
}
