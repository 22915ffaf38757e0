/*
 * A dialog owned by the main window that shows the selected production order, where it will be
 * exported (database or file folder) and per-category counts from GetUnloadInfo. On the Unload
 * button it sends the export to UnloadDataToFile or UnloadDataToDB according to UnloadType, then
 * closes. The four fields are set once in the constructor and read by both the display code and
 * the button handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using SkiaSharp;
using System;
using DB_SQL;
using Npgsql;
using Common;
using System.Security.AccessControl;



namespace wline.Views;

/// <summary>
/// Класс отвечающий за окно выгрузки задания
/// </summary>
public partial class K_UnloadTaskWindow : Window
{
    /// <summary>
    /// Set once by the constructor; FillUnloadData and UnloadClicked both depend on them.
    /// </summary>
    private MainWindow mParent;
    private MainParameters mParam;
    private DB_SQL_Class mSql;
    private ProductionOrderInfo mTask;

    /// <summary>
    /// Конструктор окна выгрузки задания
    /// </summary>
    /// <param name="_parent">главное окно</param>
    /// <param name="_task">выбранное задание</param>
    public K_UnloadTaskWindow(MainWindow _parent, MainParameters _param, DB_SQL_Class _sql, ProductionOrderInfo _task)
    {
        mParent = _parent;
        mParam = _param;
        mSql = _sql;
        mTask = _task;

        //окно
        InitializeComponent();
        this.Owner = mParent;
        var screen = this.Screens.Primary;
        if (screen != null)
        {
            var rect = screen.Bounds;
            // Sizes from the primary screen: 1920x1080 gives 768x600, and the parent's position
            // and bounds centre it, e.g. parent at X=0, width 1920, gives X=(1920-768)/2=576.
            double size_width = rect.Width / 2.5;
            double size_height = rect.Height / 1.8;
            this.Width = size_width;
            this.Height = size_height;
            this.Position = new PixelPoint(
                (int)(mParent.Position.X + (mParent.Bounds.Width - size_width) / 2),
                (int)(mParent.Position.Y + (mParent.Bounds.Height - size_height) / 2)
            );
        }
        // Must run after InitializeComponent, because it writes into the named text controls.
        FillUnloadData();
    }
    
    private void FillUnloadData()
    {
        // With no order the window still opens, but after the message every field stays empty.
        if (mTask == null || mTask.order == null)
        {
            Common_Class.MessageBoxShow(mParent, "Не выбрано задание!", "Ошибка выгрузки");
            return;
        }
        unload_task.Text = mTask.order.OrderName;

        // UnloadType is matched case-sensitively against "DB" and "FILE"; any other value shows a
        // message and skips the counts.
        switch (mParam.mUnloadParam.UnloadType)
        {
            case ("DB"):
                unload_type.Text = $"Выгрузка в базу данных";
                unload_adress.Text = $"{mParam.mUnloadParam.DBType}, {mParam.mUnloadParam.DBServer}, {mParam.mUnloadParam.DBName}";
                break;
            case ("FILE"):
                unload_type.Text = $"Выгрузка в файл .{mParam.mUnloadParam.fileType.ToLower()}";
                unload_adress.Text = $"{mParam.mUnloadParam.DirPath}";
                break;
            default:
                Common_Class.MessageBoxShow(mParent, "Не выбран тип выгрузки");
                return;
        }
        // A null mSql is treated like missing unload info: the counts are only logged as missing
        // and left blank.
        Unload_Params unload_table = (mSql != null) ? mSql.GetUnloadInfo(mTask.order.ID) : null;
        if (unload_table == null)
        {
            Common.ConsoleOut.WriteLine("значение таблиц не того, аыаыа");
            return;
        }
        unload_dmatrix_data.Text = (unload_table.dMatrix).ToString();
        unload_sreject_data.Text = (unload_table.sReject).ToString();
        unload_sboxcodes_data.Text = (unload_table.sBoxCodes).ToString();
        unload_sboxes_data.Text = (unload_table.sBoxes).ToString();
        unload_spallett_data.Text = (unload_table.sPallett).ToString();
        // The total is the sum of the five shown counts, e.g. 10+2+3+1+0 gives 16.
        unload_sum.Text = (unload_table.dMatrix + unload_table.sReject + unload_table.sBoxCodes + unload_table.sBoxes + unload_table.sPallett).ToString();
        return;
    }
    private void UnloadClicked(object sender, RoutedEventArgs args)
    {
        // Stays false for an unrecognised UnloadType, so no success message appears, yet the
        // window still closes.
        bool res = false;
        Common.ConsoleOut.WriteLine("Жми на рычаг кронк!");
        if (mTask == null || mTask.order == null || mSql == null)
        {
            Common_Class.MessageBoxShow(mParent, "Ошибка выгрузки задания.");
            return;
        }
        switch (mParam.mUnloadParam.UnloadType)
        {
            case ("FILE"):
                res = mSql.UnloadDataToFile(mTask.order.ID, mTask.order.OrderName, mParam.mUnloadParam);
                break;
            case ("DB"):
                res = mSql.UnloadDataToDB(mTask.order.ID, mParam.mUnloadParam);
                break;
        }
        if (res)
        {
            Common_Class.MessageBoxShow(mParent, "Выгрузка произведена.", "Выгрузка задания", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
        }
        // Closes whether or not the export succeeded.
        this.Close();
        return;
    }
    /// <summary>
    /// Closes without exporting anything.
    /// </summary>
    private void CancelClicked(object sender, RoutedEventArgs args)
    {
        this.Close();
        return;
    }
    
}
