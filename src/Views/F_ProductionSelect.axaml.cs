/*
 * Code-behind for a window that lists production orders for the current line and lets the operator
 * filter them, move through them, set one up for work or close one. FillDatagrid reads
 * product–order pairs from the database, can filter them by the column chosen in search_sample,
 * hands the rows to the view model and selects the first row. SetupProduct_Clicked reloads the
 * selected order by ID and builds a copy of it with its shild records, fonts and work date, then
 * sets the result flags and closes. CloseOrder_Clicked asks for confirmation and updates the order
 * through UpdateOrder. The constructor must set DataContext before FillDatagrid runs, because
 * every method casts it to F_ProductionSelectModel.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using DynamicData;
using wline.ViewModels;
using static wline.ViewModels.F_ProductionSelectModel;
using static wline.Views.K_MessageBox;


namespace Views;

public partial class F_ProductionSelect : Window
{
    /// <summary>
    /// Rows shown in the grid. FillDatagrid rebuilds the list on each call, and ArrowDown_Clicked
    /// takes its upper bound from this list's Count.
    /// </summary>
    private readonly List<OrderData> listDataOrders = new List<OrderData>();
    private wline.Views.MainWindow mParent;
    private Common.MainParameters mParam;
    private DB_SQL.DB_SQL_Class mSql;
    /// <summary>
    /// Holds a copy of the matched record from SetupProduct_Clicked. The owner should read it only
    /// when dialogResult is true.
    /// </summary>
    public Common.ProductionOrderInfo? SelectedProduction;
    private List<ProductionOrderInfo> listProd = new List<ProductionOrderInfo>();
    private List<ShildClass> listShilds;
    /// <summary>
    /// Set true only by a completed setup and false only by CloseWindow_Clicked. CloseOrder_Clicked
    /// closes the window without touching it, so it keeps its default of false.
    /// </summary>
    public bool dialogResult;
    public bool _result = false;

    public F_ProductionSelect(wline.Views.MainWindow _parent, Common.MainParameters _param, DB_SQL.DB_SQL_Class _sql)
    {
        InitializeComponent();
        DataContext = new F_ProductionSelectModel();
        // A null parameters object or a null SQL object is replaced with a new default instance,
        // so later calls never dereference null.
        mParam = _param ?? new();
        mParent = _parent;
        mSql = _sql ?? new DB_SQL.DB_SQL_Class(mParent);

        FillDatagrid();
    }
    
    private void ArrowUp_Clicked(object? sender, RoutedEventArgs args)
    {
        // At index 0, or at -1 when nothing is selected, the selection stays unchanged.
        if (data_grid.SelectedIndex > 0)
        {
            data_grid.SelectedIndex = data_grid.SelectedIndex - 1;
        }
    }
    /// <summary>
    /// The pattern picks the column to match: 0 is product name, 1 is order name, 2 is order number
    /// as text and 3 is customer. Matching is a case-insensitive substring test. A null pattern or
    /// empty text shows every row. A pattern outside 0–3 with non-empty text shows no rows. For
    /// example, pattern 2 with "12" matches order numbers 1234 and 512.
    /// </summary>
    private void FillDatagrid(int? pattern = null, string pattern_text = "")
    {
        if (mSql == null)
        {
            return;
        }
        // Data comes fresh from the database on every call, with 0 as the order argument, unlike
        // the selected order ID that the click handlers pass.
        var prod = mSql.GetProductsWithOrders(mParam.LineID, 0, false);

        // The list is cleared before the null or empty check, so a failed or empty query gives an
        // empty grid instead of stale rows.
        listDataOrders.Clear();
        if (prod != null && prod.Count > 0)
        {
            if(pattern == null || pattern_text == "")
            {
                foreach(ProductionOrderInfo poi in prod)
                {
                    // Every branch skips entries that lack a production or an order.
                    if (poi.production != null && poi.order != null)
                    {
                        OrderData od = new OrderData(poi.order.ID, poi.production.Name, poi.order.OrderName, poi.order.OrderNum.ToString(), poi.order.Customer);
                        listDataOrders.Add(od);
                    }
                }
            }
            else
            {
                if (pattern == 0)
                {
                    foreach (ProductionOrderInfo poi in prod)
                    {
                        if (poi.production != null && poi.order != null && poi.production.Name.IndexOf(pattern_text, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            OrderData od = new OrderData(poi.order.ID, poi.production.Name, poi.order.OrderName, poi.order.OrderNum.ToString(), poi.order.Customer);
                            listDataOrders.Add(od);
                        }
                    }
                }
                if (pattern == 1)
                {
                    foreach (ProductionOrderInfo poi in prod)
                    {
                        if (poi.production != null && poi.order != null && poi.order.OrderName.IndexOf(pattern_text, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            OrderData od = new OrderData(poi.order.ID, poi.production.Name, poi.order.OrderName, poi.order.OrderNum.ToString(), poi.order.Customer);
                            listDataOrders.Add(od);
                        }
                    }
                }
                if (pattern == 2)
                {
                    foreach (ProductionOrderInfo poi in prod)
                    {
                        if (poi.production != null && poi.order != null && poi.order.OrderNum.ToString().IndexOf(pattern_text, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            OrderData od = new OrderData(poi.order.ID, poi.production.Name, poi.order.OrderName, poi.order.OrderNum.ToString(), poi.order.Customer);
                            listDataOrders.Add(od);
                        }
                    }
                }
                if (pattern == 3)
                {
                    foreach (ProductionOrderInfo poi in prod)
                    {
                        if (poi.production != null && poi.order != null && poi.order.Customer.IndexOf(pattern_text, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            OrderData od = new OrderData(poi.order.ID, poi.production.Name, poi.order.OrderName, poi.order.OrderNum.ToString(), poi.order.Customer);
                            listDataOrders.Add(od);
                        }
                    }
                }
            }
        }
        ((F_ProductionSelectModel)DataContext).SetData(listDataOrders);
        // The first row is preselected so the setup and close buttons have a target. With no rows,
        // the selection is left as it was.
        if (listDataOrders.Count > 0)
        {
            data_grid.SelectedIndex = 0;
        }
    }
    private void ArrowDown_Clicked(object? sender, RoutedEventArgs args)
    {
        // This also moves a -1 selection to row 0 when at least one row exists.
        if (data_grid.SelectedIndex < listDataOrders.Count - 1)
        {
            data_grid.SelectedIndex = data_grid.SelectedIndex + 1;
        }
    }
    private void SetupProduct_Clicked(object? sender, RoutedEventArgs args)
    {
        if (DataContext != null)
        {
            var od = ((wline.ViewModels.F_ProductionSelectModel)DataContext).GetSelectedOrder();
            // The record is reread by order ID, so setup works from current database data and not
            // from the grid's display strings.
            listProd = mSql.GetProductsWithOrders(mParam.LineID, od.OrderID, false);
            if (listProd == null || listProd.Count <= 0)
            {
                Common_Class.MessageBoxShow(this, "Ошибка выбора заказа, нет записей.", "Ошибка");
                return;
            }
            foreach (var poi in listProd)
            {
                // Only the first entry whose order ID matches is used. The loop breaks after it
                // even when the inner null check fails, and then the window stays open.
                if (poi.order != null && poi.order.ID == od.OrderID)
                {
                    SelectedProduction = poi.Copy();
                    if (SelectedProduction != null && SelectedProduction.production != null && SelectedProduction.order != null)
                    {
                        //Shild
                        List<ShildClass> shilds = SelectedProduction.production.ShildID > 0 ? mSql.ReadShilds(SelectedProduction.production.ShildID) : new List<ShildClass>();
                        // An ID of 0 or less skips the query. Only the first record returned is
                        // kept, and the field is null when there are none. The same pattern
                        // repeats for the resume and pallet shilds.
                        SelectedProduction.mShild = (shilds != null && shilds.Count > 0) ? shilds[0] : null;
                        //Shild Resume
                        shilds = SelectedProduction.production.ShildResumeID > 0 ? mSql.ReadShilds(SelectedProduction.production.ShildResumeID) : new List<ShildClass>();
                        SelectedProduction.mShildResume = (shilds != null && shilds.Count > 0) ? shilds[0] : null;
                        //Shild Pallett
                        shilds = SelectedProduction.production.ShildPalletID > 0 ? mSql.ReadShilds(SelectedProduction.production.ShildPalletID) : new List<ShildClass>();
                        SelectedProduction.mShildPallett = (shilds != null && shilds.Count > 0) ? shilds[0] : null;
                        // Each shild is converted with its own printer's PPM, and only when that
                        // printer is configured. The conversion is passed by ref so it can replace
                        // the object held in the field.
                        if (SelectedProduction.mShild != null && mParam.mPrinterLocal != null)
                        {
                            ShildConverter.DataConvert.ConvertImageForShild(ref SelectedProduction.mShild, mParam.mPrinterLocal.PPM);
                        }
                        if (SelectedProduction.mShildResume != null && mParam.mPrinterResume != null)
                        {
                            ShildConverter.DataConvert.ConvertImageForShild(ref SelectedProduction.mShildResume, mParam.mPrinterResume.PPM);
                        }
                        if (SelectedProduction.mShildPallett != null && mParam.mPrinterPallett != null)
                        {
                            ShildConverter.DataConvert.ConvertImageForShild(ref SelectedProduction.mShildPallett, mParam.mPrinterPallett.PPM);
                        }
                        SelectedProduction.gfonts = mSql != null ? mSql.ReadGFonts() : null;
                        // A null or empty font list from the database falls back to
                        // GFonts.LoadFonts.
                        if(SelectedProduction.gfonts == null || SelectedProduction.gfonts.Count == 0)
                        {
                            SelectedProduction.gfonts = new List<GFonts>();
                            GFonts.LoadFonts(ref SelectedProduction.gfonts!);
                        }

                        // A positive isUseOrderDate takes the order's own date. Otherwise the work
                        // date is the current time.
                        if (SelectedProduction.order.isUseOrderDate > 0)
                        {
                            SelectedProduction.WorkDate = SelectedProduction.order.OrderDateDT;
                        }
                        else
                        {
                            SelectedProduction.WorkDate = DateTime.Now;
                        }

                        // Both flags are set before Close so the owner can read them once the
                        // window has closed.
                        dialogResult = true;
                        _result = true;
                        Close();
                    }
                    break;
                }
            }
        }
    }
    private void CloseWindow_Clicked(object? sender, RoutedEventArgs args)
    {
        // _result is not reset here, so only dialogResult reports the cancel.
        dialogResult = false;
        Close();
    }
    private async void CloseOrder_Clicked(object? sender, RoutedEventArgs args)
    {
        Console.WriteLine("Close order");
        // Unlike SetupProduct_Clicked, this handler does not check DataContext for null.
        var od = ((wline.ViewModels.F_ProductionSelectModel)DataContext).GetSelectedOrder();
        listProd = mSql.GetProductsWithOrders(mParam.LineID, od.OrderID, false);
        if (listProd == null || listProd.Count <= 0)
        {
            Common_Class.MessageBoxShow(this, "Ошибка выбора заказа.", "Ошибка");
            return;
        }
        // More than one record for the order stops the close. Setup, by contrast, just picks the
        // first matching entry.
        if(listProd.Count > 1)
        {
            Common_Class.MessageBoxShow(this, "Ошибка выбора заказа. Выбрано несколько записей", "Ошибка");
            return;
        }

        var dRes = await Common_Class.MessageBoxShowAsync(this, $"Завершить задание {od.OrderName}?", "Завершение задания", MessageBoxButtons.YesNo, MessageBoxType.Question);
        // Any answer other than Yes leaves the order untouched.
        if(dRes != MessageBoxResult.Yes)
        {
            return;
        }
        
        // After this update the window shows a confirmation and closes.
        mSql.UpdateOrder(od.OrderID, mParam.LineID, false, true);
        await Common_Class.MessageBoxShowAsync(this, "Задание завершено.", "Завершение задания", MessageBoxButtons.Ok, MessageBoxType.Information);
        Close();
    }
    private void SearchOrder_Clicked(object? sender, RoutedEventArgs args)
    {
        // A missing text box or null Text counts as empty, and empty text reloads the full
        // unfiltered list.
        string text = search_text != null ? (search_text.Text ?? "") : "";
        if (text == "")
        {
            FillDatagrid();
            return;
        }
        if(search_sample.SelectedIndex == -1)
        {
            // This message is owned by the parent window, not by this dialog.
            Common_Class.MessageBoxShow(mParent, $"Не вабран шаблон поиска");
            return;
        }
        // The combo box index is passed straight in as the pattern, so its item order must match
        // the 0–3 column mapping in FillDatagrid.
        FillDatagrid(search_sample.SelectedIndex, text);
    }
}
