/*
 * Collects a bug report from the user and packs it into a zip archive. The user types a
 * description and a contact email and can pick extra files, which are kept in mSelectedFiles until
 * Send is pressed. Send writes info.txt into the Log folder under InitDirectory with a timestamp,
 * a version string, controller and scale data from the main window's handler, the email and the
 * description. It then asks for a zip path, zips the whole Log folder and adds the picked files to
 * the archive.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using Common;

namespace wline.Views;

public partial class K_ReportBug : Window
{
    private MainWindow mParent;
    private MainParameters mParam;
    /// <summary>
    /// Holds the picker's URI paths, which are still percent-escaped; SendReportClicked unescapes
    /// them before reading.
    /// </summary>
    private List<string> mSelectedFiles = new List<string>();
    public K_ReportBug(MainWindow _parent, MainParameters _param)
    {
        mParent = _parent;
        mParam = _param;
        InitializeComponent();

        // The window gets a third of the screen width and half its height, so 1920x1080 gives
        // 640x540 at position (640, 270).
        var screen = Screens.Primary;
        if (screen != null)
        {
            var bounds = screen.Bounds;

            // Задать размер в % от экрана
            double width = bounds.Width / 3;
            double height = bounds.Height / 2;

            // Задать размер
            Width = width;
            Height = height;

            // Установить позицию в центр экрана (если нужно)
            Position = new Avalonia.PixelPoint(
                (int)(bounds.Width - width) / 2,
                (int)(bounds.Height - height) / 2
            );
        }
    }

    async void SelectFiles_Clicked(object sender, RoutedEventArgs args)
    {
        var filest = await SelectMultipleFilesAsync(this);
        // Cancelling the picker returns an empty list, so the previous selection and its count
        // label are kept.
        if (filest.Count > 0)
        {
            mSelectedFiles = filest;
            files_count.Text = "выбрано: " + filest.Count;
        }
    }

    public async Task<List<string>> SelectMultipleFilesAsync(Window parentWindow)
    {
        var topLevel = parentWindow;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Выберите файлы",
            AllowMultiple = true,
            FileTypeFilter = new[]
             {
                new FilePickerFileType("Все файлы") { Patterns = new[] { "*" } },
                new FilePickerFileType("Текстовые файлы") { Patterns = new[] { "*.txt" } }
            }
        });

        // AbsolutePath keeps escapes such as %20 for spaces, which is why the send step calls
        // Uri.UnescapeDataString.
        return files.Select(file => file.Path.AbsolutePath).ToList();
    }

    async void SendReportClicked(object sender, RoutedEventArgs args)
    {
        // Both fields are required, and these checks run before anything is written to disk.
        if (error_description.Text == null || error_description.Text == "")
        {
            Common.Common_Class.MessageBoxShow(mParent, "Введите описание ошибки!");
            return;
        }
        if (error_email.Text == null || error_email.Text == "")
        {
            Common.Common_Class.MessageBoxShow(mParent, "Введите почту для обратной связи!");
            return;
        }

        var fileList = new List<string>
        {
            string.Format("Дата формирования: {0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString())
        };
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        if (v == null)
        {
            v = new Version(0, 9, 0, 0);
        }
        fileList.Add(string.Format("WL1.{0}.{1}.SW", v.Minor, v.Revision));
        // Each null-conditional chain falls back to "Нет" when there is no handler or no last info
        // yet.
        fileList.Add(string.Format("ПЛК ПО: {0}", mParent.GetPlkHandler()?.GetLastInfo()?.Plk_PO ?? "Нет"));
        fileList.Add(string.Format("Scale SN: {0}", mParent.GetPlkHandler()?.GetLastInfo()?.Dlc_SN ?? "Нет"));
        fileList.Add(string.Format("Scale ПО: {0}", mParent.GetPlkHandler()?.GetLastInfo()?.Dlc_PO ?? "Нет"));
        fileList.Add(string.Format("Пробег : {0} км", mParent.GetPlkHandler()?.GetLastInfo()?.Mileage.ToString() ?? "Нет"));

        fileList.Add("Email: " + error_email.Text);
        fileList.Add("Описание");
        fileList.Add(error_description.Text);

        // info.txt is written into Log before zipping, so it lands in the archive, and it replaces
        // any earlier info.txt.
        File.WriteAllLines(Path.Combine(mParam.InitDirectory, "Log", "info.txt"), fileList);

        var dialog = new SaveFileDialog();
        dialog.Title = "Сохранить копию базы данных";
        dialog.DefaultExtension = "db";
        // Uses the current directory when InitDirectory is empty or does not exist.
        dialog.Directory = mParam != null && mParam.InitDirectory != "" && Directory.Exists(mParam.InitDirectory) ? mParam.InitDirectory : Directory.GetCurrentDirectory();
        dialog.Filters.Add(new FileDialogFilter { Name = "Файл архива", Extensions = { "zip" } });
        var selectedPath = await dialog.ShowAsync(this);

        if (selectedPath != null && selectedPath.Length > 0 && mParam != null)
        {
            string filePath = selectedPath;
            try
            {
                // CreateFromDirectory throws if the target file already exists; the catch below
                // shows that message.
                ZipFile.CreateFromDirectory(Path.Combine(mParam.InitDirectory, "Log"), filePath);
                using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Update))
                {
                    foreach (var f in mSelectedFiles)
                    {
                        var localPath = Uri.UnescapeDataString(f);
                        // Each entry is named by the file name alone, so the folder structure of
                        // the picked files is not kept.
                        archive.CreateEntryFromFile(localPath, Path.GetFileName(localPath));
                    }
                }
                Common.Common_Class.MessageBoxShow(mParent, string.Format("Файл {0} сохранен", filePath), "Сообщение об ошибке", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);

            }
            catch (Exception ex)
            {
                Common.Common_Class.MessageBoxShow(mParent, ex.Message, "Ошибка сохранения файла");
            }
            // Closes after both success and a caught error.
            this.Close();
        }
        else
        {
            // Reached when the save dialog is cancelled; the window stays open so the user can
            // retry.
            Common.Common_Class.MessageBoxShow(mParent, "Ошибка сохранения");
            return;
        }
    }

    void CancelClicked(object sender, RoutedEventArgs args)
    {
        this.Close();
    }

}
