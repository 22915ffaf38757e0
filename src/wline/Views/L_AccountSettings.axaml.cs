/*
 * Shows a dialog for editing the local list of staff accounts, held in staffList and mirrored
 * one-to-one by the logins in account_list. Selecting a list item copies that account into the
 * editor fields, and the save handler validates those fields, writes them back into the selected
 * entry, sends the whole list to the database and stores it locally. Add, delete, sync and
 * password actions each change staffList and then refresh or extend the list box, so that list
 * index i always names staffList[i].
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Common;
using DB_SQL;
using static wline.Views.K_MessageBox;
using System;
using System.Collections.Generic;
using static Common.Common_Class;
using eltador.Views;

namespace wline.Views;

public partial class L_AccountSettings : Window
{
    private readonly MainWindow mParent;
    private readonly MainParameters mParam;
    /// <summary>
    /// Working copy of the accounts; its order must match account_list items because every handler
    /// indexes one by the other's SelectedIndex.
    /// </summary>
    private List<Staff_Class> staffList;
    private readonly DB_SQL_Class mSql;

    public L_AccountSettings(MainWindow _parent, MainParameters _param, DB_SQL_Class _sql)
    {
        mParent = _parent;
        mParam = _param;
        mSql = _sql;

        InitializeComponent();

        // A null result from Restore becomes an empty list, so later code can use Count without
        // null checks.
        staffList = Staff_Class.Restore(mParam) ?? new List<Staff_Class>();

        // centering
        var screen = this.Screens.Primary;
        if (screen != null)
        {
            var workingArea = screen.Bounds;
            // Example: a 1920x1080 screen gives a width of about 834.8 and a height of 540, and
            // the integer math below places the window at (542, 270).
            double maxWidth = workingArea.Width / 2.3;
            double maxHeight = workingArea.Height / 2;

            this.Width = maxWidth;
            this.Height = maxHeight;
            this.Position = new Avalonia.PixelPoint((int)(workingArea.Width - maxWidth) / 2, (int)(workingArea.Height - maxHeight) / 2);
        }

        // Item order matters: index 0 means a plain user and index 1 means an administrator, which
        // is how permission values are read and written below.
        account_permission.Items.Clear();
        account_permission.Items.Add("Пользователь");
        account_permission.Items.Add("Администратор");

        // The handler is attached before FillAccountList so that its selection of the first
        // account fills the editor fields.
        account_list.SelectionChanged += AccountList_SelectionChanged;

        FillAccountList();
    }

    private void FillAccountList()
    {
        account_list.Items.Clear();
        foreach (Staff_Class staff in staffList)
        {
            account_list.Items.Add(staff.Login);
        }

        // Setting the index raises SelectionChanged, which loads that account into the editor.
        if (staffList.Count > 0)
            account_list.SelectedIndex = 0;
    }

    private void AccountList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing or refilling the list box fires this with index -1, so out-of-range indexes are
        // ignored.
        if (account_list.SelectedIndex < 0 || account_list.SelectedIndex >= staffList.Count)
            return;

        ConsoleOut.WriteLine("Изменен выбранный аккаунт");

        Staff_Class staff = staffList[account_list.SelectedIndex];
        account_login.Text = staff.Login;
        account_name.Text = staff.FullName;
        account_comment.Text = staff.Comment;
        // Any non-zero permission is shown as administrator.
        account_permission.SelectedIndex = staff.Permission != 0 ? 1 : 0;
        account_field.Text = staff.StaffField1;
        account_index.Text = staff.StaffIndex.ToString();
        account_ean13.Text = staff.StaffEAN13;
    }

    private void CloseWindow_Clicked(object sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Закрыть окно");
        Close();
    }

    private void SetUpParam_Clicked(object sender, RoutedEventArgs args)
    {
        string login   = account_login.Text     ?? "";
        string name    = account_name.Text      ?? "";
        string comment = account_comment.Text  ?? "";
        string field   = account_field.Text    ?? "";
        string ean13   = account_ean13.Text    ?? "";
        // For a 13-character code such as 4006381333931, the check digit is dropped to give
        // 400638133393, so codes that differ only in that digit count as duplicates; shorter or
        // longer values are compared whole.
        string sEAN13  = ean13.Trim().Length == 13 ? ean13.Trim().Substring(0, 12) : ean13.Trim();
        // Administrator is saved as 255 and user as 0; text that is not a number saves an index of
        // 0.
        int    perm    = account_permission.SelectedIndex == 1 ? 255 : 0;
        if (!int.TryParse(account_index.Text, out int idx)) idx = 0;

        if (string.IsNullOrWhiteSpace(login))
        {
            MessageBoxShow(this, "Введите логин пользователя");
            return;
        }

        // With no valid selection this picks the first account, or creates a placeholder account
        // if the list is empty.
        int selectedIndex = EnsureSelectedAccount();

        if (string.Equals("Jalvaza", login, StringComparison.OrdinalIgnoreCase))
        {
            MessageBoxShow(this, "Этот логин использовать нельзя.");
            return;
        }

        // The selected account is skipped so that saving it unchanged does not clash with itself.
        for (int i = 0; i < staffList.Count; ++i)
        {
            if (i == selectedIndex) continue;

            if (string.Equals(staffList[i].Login?.Trim(), login, StringComparison.OrdinalIgnoreCase))
            {
                MessageBoxShow(this, "Логин должен быть уникальным");
                return;
            }

            string existingEAN13 = staffList[i].StaffEAN13?.Trim() ?? "";
            // An empty EAN-13 field skips the uniqueness check, so several accounts may have no
            // code.
            if (!string.IsNullOrWhiteSpace(ean13) &&
                string.Equals(existingEAN13.Length == 13 ? existingEAN13.Substring(0, 12) : existingEAN13, sEAN13, StringComparison.Ordinal))
            {
                MessageBoxShow(this, "EAN-13 без контрольной суммы должен быть уникальным");
                return;
            }
        }

        staffList[selectedIndex].Login      = login;
        staffList[selectedIndex].FullName   = name;
        staffList[selectedIndex].Permission = perm;
        staffList[selectedIndex].Comment    = comment;
        staffList[selectedIndex].StaffField1 = field;
        // The full entered code, check digit included, is stored; only the comparison uses the
        // shortened form.
        staffList[selectedIndex].StaffEAN13 = ean13;
        staffList[selectedIndex].StaffIndex = idx;

        if (mSql == null || !mSql.UpdateStaff(ref staffList))
        {
            MessageBoxShow(this, "Ошибка сохранения пользователей в БД.", "Сохранение пользователей", MessageBoxButtons.Ok, MessageBoxType.Error);
            return;
        }

        // Local storage is updated only after the database call reports success.
        Staff_Class.Store(mParam, staffList);
        FillAccountList();
        // FillAccountList resets the selection to the first item, so the edited account is
        // selected again here.
        account_list.SelectedIndex = selectedIndex;
    }

    private void AddAccount_Clicked(object sender, RoutedEventArgs args)
    {
        AddAndSelectAccount();
    }

    private void AccountEditor_GotFocus(object sender, Avalonia.Input.GotFocusEventArgs args)
    {
        // Focusing an editor while there are no accounts creates one first, so that the edit has
        // an entry to save into.
        if (staffList.Count == 0)
        {
            AddAndSelectAccount();

            // Selecting the placeholder login lets typing replace it at once.
            if (sender == account_login)
                account_login.SelectAll();
        }
    }

    private int EnsureSelectedAccount()
    {
        int selectedIndex = account_list.SelectedIndex;
        if (selectedIndex >= 0 && selectedIndex < staffList.Count)
            return selectedIndex;

        if (staffList.Count == 0)
            return AddAndSelectAccount();

        account_list.SelectedIndex = 0;
        return 0;
    }

    private int AddAndSelectAccount()
    {
        // Finds a free placeholder login by case-insensitive, trimmed comparison: with user_name
        // and user_name1 present, one pass may move to user_name1 and then user_name2, and passes
        // repeat until one finds no match.
        string newValue = "user_name";
        bool existance;
        int counter = 1;
        do
        {
            existance = true;
            foreach (Staff_Class staff in staffList)
            {
                if (staff.Login.ToUpper().Trim() == newValue.ToUpper().Trim())
                {
                    newValue = $"user_name{counter++}";
                    existance = false;
                }
            }
        } while (!existance);

        staffList.Add(new Staff_Class() { Login = newValue });
        // The item is added directly instead of refilling the list, keeping staffList and
        // account_list aligned; selecting it loads the new entry into the editor.
        account_list.Items.Add(staffList[staffList.Count - 1].Login);
        account_list.SelectedIndex = account_list.Items.Count - 1;
        return staffList.Count - 1;
    }

    private void DeleteAccount_Clicked(object sender, RoutedEventArgs args)
    {
        int selectedIndex = account_list?.SelectedIndex ?? -1;
        if (selectedIndex < 0 || selectedIndex >= staffList.Count)
        {
            MessageBoxShow(this, "Выберите аккаунт для удаления.");
            return;
        }

        // Only the in-memory list and the list box change here; the list is sent to the database
        // and stored locally only by the save handler.
        staffList.RemoveAt(selectedIndex);
        FillAccountList();

        // With no accounts left nothing can be selected, so the editor fields are cleared by hand.
        if (staffList.Count == 0)
        {
            account_login.Text = "";
            account_name.Text = "";
            account_comment.Text = "";
            account_field.Text = "";
            account_index.Text = "";
            account_ean13.Text = "";
            account_permission.SelectedIndex = -1;
            return;
        }

        // Keeps the same position, or moves to the new last item: deleting index 2 of three
        // accounts selects index 1.
        int nextIndex = Math.Min(selectedIndex, staffList.Count - 1);
        if (account_list != null)
            account_list.SelectedIndex = nextIndex;
    }

    private async void SyncAccounts_Clicked(object sender, RoutedEventArgs args)
    {
        ConsoleOut.WriteLine("Синхронизировать аккаунты");
        if (mSql == null)
        {
            await MessageBoxShowAsync(this, "Ощибка подключения к БД.", "Синхронизация аккаунтов", MessageBoxButtons.Ok, MessageBoxType.Error);
            return;
        }

        // The whole local list is replaced, so the user must confirm first.
        if (await MessageBoxShowAsync(this, "Загрузить пользователей из базы данных? Локальный список будет заменен.", "Синхронизация пользователей", MessageBoxButtons.YesNo, MessageBoxType.Question) != MessageBoxResult.Yes)
            return;

        List<Staff_Class> ?staff = mSql.GetStaffList();
        // A null result means the load failed, and the local list is left as it was.
        if (staff == null)
        {
            await MessageBoxShowAsync(this, "Ошибка синхронизации пользователей с БД.", "Синхронизация пользователей", MessageBoxButtons.Ok, MessageBoxType.Error);
            return;
        }

        staffList = staff;
        Staff_Class.Store(mParam, staffList);
        FillAccountList();
    }

    private async void ChangePWD_Clicked(object sender, RoutedEventArgs args)
    {
        if (account_list.SelectedIndex < 0 || account_list.SelectedIndex >= staffList.Count) return;

        int idx = account_list.SelectedIndex;
        // The login form gets the full list and the selected account; its result is read from
        // newPWD once the modal dialog closes.
        var win = new L_LogInForm(mParent, staffList, false, staffList[idx], null)
                          { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        await mParent.ShowDialogWithOverlayAsync(win, this);

        // When the dialog leaves newPWD null, the account is not changed.
        if (win.newPWD == null) return;

        // Only the in-memory entry is updated here.
        staffList[idx].SetPassword(win.newPWD);
    }
}
