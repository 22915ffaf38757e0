/*
 * Headless start-up tests of MainWindow. One loads a line folder's wline.cfg, checks that a loaded
 * value reached the window, and checks that each menu button shows only its own panel. The other
 * lets the licence check refuse the program. It checks that the program writes the key file, still
 * answers a waited-for question, and closes, and that it neither creates the SQLite file nor
 * connects to the controller listener.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class StartTests
    {
        const string Cfg = "ID=1\nSQL_EN=0\nCAMERA_ENABLE=0\nBOX_ENABLE=1\nPALLETTE_ENABLE=1\nPrinter=127.0.0.1:9\nSCANNER=/dev/null-wline\nSCREENMODE=1\nDATE_CHANGE_EN=1\n";

        [AvaloniaFact]
        public void MainWindow_LoadsConfig_AndEachMenuButtonShowsItsPanel()
        {
            using var dir = new LineFolder(Cfg);
            var w = Ui.Started();
            Assert.NotNull(w.GetMainWork());
            Assert.True(w.order_date_button.IsVisible);   // DATE_CHANGE_EN=1 came from wline.cfg
            var panels = new Dictionary<string, Control>
            {
                ["SCALE"] = w.scale_menu, ["DB"] = w.db_menu, ["CAMERA"] = w.camera_menu,
                ["PRINTER"] = w.printer_menu, ["BOX"] = w.box_menu, ["PALLET"] = w.pallet_menu,
                ["SCANER"] = w.scaner_menu, ["SETTINGS"] = w.settings_menu
            };
            var buttons = new Dictionary<string, Button>
            {
                ["SCALE"] = w.scale_button, ["DB"] = w.db_button, ["CAMERA"] = w.camera_button,
                ["PRINTER"] = w.printer_button, ["BOX"] = w.box_button, ["PALLET"] = w.pallet_button,
                ["SCANER"] = w.scaner_button, ["SETTINGS"] = w.settings_button
            };
            // After each click exactly one panel, the one with the same tag, must be visible, and
            // the seven others hidden.
            foreach (var (tag, button) in buttons)
            {
                Ui.Click(button);
                foreach (var (other, panel) in panels)
                    Assert.Equal(other == tag, panel.IsVisible);
            }
            w.CloseAppNoAnswer();
        }

        [AvaloniaFact]
        public void Licence_RefusedByKeyStandIn_WritesKeyFile_AndClosesProgram_BeforeAnyDeviceStarts()
        {
            // A bare listener stands in for the controller. It never accepts, so any connection
            // attempt stays pending.
            var plc = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            plc.Start();
            int port = ((System.Net.IPEndPoint)plc.LocalEndpoint).Port;
            // SQLite with wline.db and the listener's address, so that both a created database
            // file and a connection attempt can be detected.
            using var dir = new LineFolder($"ID=1\nSQL_EN=1\nSQL_TYPE=SQLITE\nSQL_LOCALDB=wline.db\nPLC=127.0.0.1:{port}\nCAMERA_ENABLE=0\nSCREENMODE=1\n");
            var w = new MainWindow();
            bool closed = false;
            w.Closed += (s, e) => closed = true;
            w.Show();
            Assert.True(Ui.Pump(() => Ui.Owned<K_MessageBox>(w) != null));
            // The key file is already in the line folder while the refusal is shown.
            Assert.True(File.Exists(Path.Combine(dir.Dir, "WLine.key")));
            // a question over the shown window, waited for, gives the user's answer
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // This runs 300 ms later on the UI thread while MessageBoxShow below is waiting.
                // It picks the box titled "?" rather than the licence box, sets No and closes it.
                var q = w.OwnedWindows.OfType<K_MessageBox>().Single(m => m.Title == "?");
                q.dataResult = K_MessageBox.MessageBoxResult.No;
                q.Close();
            }, TimeSpan.FromMilliseconds(300));
            // The returned answer must be the dataResult the timer set.
            Assert.Equal(K_MessageBox.MessageBoxResult.No, Common.Common_Class.MessageBoxShow(w, "?", "?", K_MessageBox.MessageBoxButtons.YesNo, K_MessageBox.MessageBoxType.Question, true));
            // After the licence box is closed, the window's Closed event must follow.
            Ui.Owned<K_MessageBox>(w)!.Close();
            Assert.True(Ui.Pump(() => closed, 8000));
            // Refused, the program made no database and opened no link to the controller
            Assert.False(File.Exists(Path.Combine(dir.Dir, "wline.db")));
            // Pending is false when nobody has tried to connect to the listener.
            Assert.False(plc.Pending());
            plc.Stop();
        }
    }
}
