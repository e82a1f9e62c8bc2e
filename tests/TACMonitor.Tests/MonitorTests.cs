/*
 * Runs TACMonitor's main form through the Monitor helper against the board program over TCP/IP.
 * Private handlers are called by name, and modal dialogs are answered with OnModal callbacks
 * registered before the action that opens them. The tests cover the tab and list layout read from
 * the config, the connection settings and their saving, polling and writing values, discovery,
 * saving values to text and CSV, logging of ticked rows, the upgrade flow with its version checks,
 * and UserListView's value formatting.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace TACMonitor.Tests
{
    /// <summary>
    /// What TACMonitor does, through Form1 as Program builds it, against the board stand-in over
    /// TCP/IP (needs an X display).
    /// </summary>
    public class MonitorTests
    {
        static void Click(Form form, string sButton)
        {
            // Clicks the first button whose text matches exactly, including any & mnemonic.
            form.Controls.OfType<Button>().First(b => b.Text == sButton).PerformClick();
        }

        /// <summary>
        /// Types a file name in Mono's file dialog, picks the filter and accepts.
        /// </summary>
        static void AcceptFileDialog(Form formDialog, string sFile, int nFilterIndex)
        {
            // The filter combo is the one whose first item contains a "(*." pattern. FilterIndex
            // is 1-based, hence the minus one.
            ComboBox comboFilter = formDialog.Controls.OfType<ComboBox>().First(c => c.Items.Count > 0 && c.Items[0].ToString().Contains("(*."));
            comboFilter.SelectedIndex = nFilterIndex - 1;
            // The file name goes into the other plain ComboBox; derived combo types are skipped.
            formDialog.Controls.OfType<ComboBox>().First(c => c != comboFilter && c.GetType() == typeof(ComboBox)).Text = sFile;
            ((Button)formDialog.AcceptButton).PerformClick();
        }

        /// <summary>
        /// Points the config at the board's port and starts polling. It then ticks until the
        /// General list shows the control board ID of 26000.
        /// </summary>
        static Monitor StartPolling(Board board)
        {
            // The lambda edits the Config element of the configuration before the form is built.
            Monitor monitor = new Monitor(c => c.SetAttribute("HostPort", board.Port.ToString()));
            monitor.Call("buttonPolling_Click", null, EventArgs.Empty);
            Assert.True(monitor.Polling);
            Assert.True(Board.Until(() => monitor.Value("General", "40003") == "26000", 20, monitor.Tick));
            return monitor;
        }

        [Fact]
        public void StartShowsTheConfigTabAndOneTabPerEnabledVisuList()
        {
            // A comment in a list; bit labels with a gap and out of order
            using (Monitor monitor = new Monitor(c =>
            {
                // Of the alarm item's bit labels, bit0 is removed and added again, which moves it
                // after the later bit attributes, and bit1 is removed altogether.
                XmlElement itemAlarms = (XmlElement)c.OwnerDocument.SelectSingleNode("//Item[@Num='40300']");
                itemAlarms.RemoveAttribute("bit0");
                itemAlarms.RemoveAttribute("bit1");
                itemAlarms.SetAttribute("bit0", "Pressure alarm");
                itemAlarms.ParentNode.InsertBefore(c.OwnerDocument.CreateComment(" alarms "), itemAlarms);
            }))
            {
                TabControl tabControl = monitor.Get<TabControl>("tabControl");
                Assert.Equal(new[] { "Config", "General", "Temperatures", "Settings", "Inputs" }, tabControl.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(new[] { "Register", "Desc", "Value" }, monitor.List("Settings").Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.Equal(new[] { "40202", "40203", "40425", "40540" }, monitor.List("Settings").Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("127.0.0.1", monitor.Get<TextBox>("textBoxHost").Text);
                // The labels are ordered by bit number despite the attribute order, and the
                // missing bit1 shows as an empty label.
                Assert.Equal(new[] { "Pressure alarm", "", "Temperature alarm" }, ((ArrayList)monitor.List("Temperatures").Items[3].Tag).Cast<string>());
            }
        }

        [Fact]
        public void ConnectionSettingsFollowTheTypeAndAreSavedOnStartAndClose()
        {
            using (Monitor monitor = new Monitor(c => c.SetAttribute("HostPort", "1")))
            {
                ComboBox comboComType = monitor.Get<ComboBox>("comboBox_ComType");
                // Choosing RTU shows the serial port list and hides the host box; TCP/IP does the
                // opposite.
                comboComType.Text = "RTU";
                Assert.True(monitor.Get<ComboBox>("comboBox_Port").Visible);
                Assert.False(monitor.Get<TextBox>("textBoxHost").Visible);
                // The port timer refills the list from the system's serial port names.
                monitor.Call("timerPort_Tick", null, EventArgs.Empty);
                Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), monitor.Get<ComboBox>("comboBox_Port").Items.Cast<string>());
                comboComType.Text = "TCP/IP";
                Assert.False(monitor.Get<ComboBox>("comboBox_Port").Visible);
                Assert.True(monitor.Get<TextBox>("textBoxHost").Visible);

                // Nothing listens on port 2: the form stays stopped, the settings are saved
                monitor.Get<TextBox>("textBoxPort").Text = "2";
                monitor.Call("buttonPolling_Click", null, EventArgs.Empty);
                Assert.False(monitor.Polling);
                // Starting fails because nothing listens on port 2, but the settings were already
                // written to the config file.
                Assert.Contains("HostPort=\"2\"", File.ReadAllText(Monitor.ConfigFile));

                monitor.Get<TextBox>("textBoxPollingTick").Text = "700";
                // Closing the form saves the settings too, including the polling tick.
                monitor.Form.Close();
                Assert.Contains("PollingTick=\"700\"", File.ReadAllText(Monitor.ConfigFile));
            }
        }

        [Fact]
        public void PollingShowsAndRefreshesTheBoardValuesAndStops()
        {
            using (Board board = new Board())
            using (Monitor monitor = StartPolling(board))
            {
                Assert.True(Board.Until(() => monitor.Form.MainMenuStrip.Items["upgradeToolStripMenuItem"].Enabled, 10, monitor.Tick));
                // Tab index 2 is Temperatures. The test selects each tab before waiting for one of
                // its values.
                monitor.Get<TabControl>("tabControl").SelectedIndex = 2;
                // 187 is the raw value of T8, read in DataTAC as 18.7.
                Assert.True(Board.Until(() => monitor.Value("Temperatures", "40162") == "187", 10, monitor.Tick));
                // The bit rows of 40300 = 5
                Assert.Equal(new[] { "1", "0", "1" }, monitor.List("Temperatures").Items.Cast<ListViewItem>().Skip(4).Select(i => i.SubItems[2].Text));

                // The board program changes the register itself; the form has to pick up the new
                // value on a later poll.
                board.Send("set 40155 250");
                Assert.True(Board.Until(() => monitor.Value("Temperatures", "40155") == "250", 10, monitor.Tick));
                // Tab index 4 is Inputs, which lists 40155 as well.
                monitor.Get<TabControl>("tabControl").SelectedIndex = 4;
                Assert.True(Board.Until(() => monitor.Value("Inputs", "40155") == "250", 10, monitor.Tick));
                Assert.Contains("Sent Frames ok", monitor.Get<StatusStrip>("statusStrip").Items[0].Text);
                Assert.True(monitor.Get<int>("m_nQGoodSend") > 0);

                monitor.Call("buttonPolling_Click", null, EventArgs.Empty);
                Assert.False(monitor.Polling);
            }
        }

        [Fact]
        public void RwValuesAreWrittenOnStartAndAfterAnEdit()
        {
            using (Board board = new Board())
            using (Monitor monitor = StartPolling(board))
            {
                // When polling starts, the RW values from the config are written to the board.
                Assert.True(board.WaitFor("write 40202 1"));
                Assert.True(board.WaitFor("write 40425 215"));
                // Type_32 value 100000 = 0x0001:86A0
                Assert.True(board.WaitFor("write 40540 -31072"));
                Assert.True(board.WaitFor("write 40541 1"));

                UserListView list = monitor.List("Settings");
                ListViewItem item = list.Items[1];
                // The handler types 3 into the editor and sends it a Return key through the
                // private key handler, which accepts the edit.
                Monitor.OnModal("FormInPlaceEdit", form =>
                {
                    ((TextBox)form.Controls[0]).Text = "3";
                    typeof(FormInPlaceEdit).GetMethod("textBoxInPlace_KeyUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null, new KeyEventArgs(Keys.Return) });
                });
                list.EditSubItem(item, 2);
                // The row turns blue while its write is pending.
                Assert.Equal(Color.Blue, item.ForeColor);
                Assert.True(board.WaitFor("write 40203 3"));
                monitor.Get<TabControl>("tabControl").SelectedIndex = 3;
                // Tab index 3 is Settings. Once the board's value has been read back, the blue is
                // gone and the row shows 3.
                Assert.True(Board.Until(() => item.ForeColor != Color.Blue && item.SubItems[2].Text == "3", 10, monitor.Tick));

                // Escape changes nothing; an item that is not RW opens no editor
                Monitor.OnModal("FormInPlaceEdit", form => typeof(FormInPlaceEdit).GetMethod("textBoxInPlace_KeyUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { null, new KeyEventArgs(Keys.Escape) }));
                list.EditSubItem(item, 2);
                Assert.Equal("3", item.SubItems[2].Text);
                int nFormsOpen = Application.OpenForms.Count;
                // The first General row is not RW, so the number of open forms must stay the same.
                monitor.List("General").EditSubItem(monitor.List("General").Items[0], 2);
                Assert.Equal(nFormsOpen, Application.OpenForms.Count);
            }
        }

        [Fact]
        public void DiscoverListsTheBoardAndYesPutsItsIpInHostAddress()
        {
            // Discovery is pointed at the loopback address, where the board program answers
            // because of its --discover option.
            Environment.SetEnvironmentVariable("MODBUS_DISCOVER_ADDRESS", "127.0.0.1");
            using (Board board = new Board(string.Format("--tcp {0} --discover", 15000)))
            using (Monitor monitor = new Monitor())
            {
                monitor.Call("buttonDiscover_Click", null, EventArgs.Empty);
                ListView listDiscover = monitor.Get<ListView>("listViewDiscover");
                // The discover timer is ticked by hand until the board's row appears.
                Assert.True(Board.Until(() => listDiscover.Items.Count > 0, 10, () => monitor.Call("timerDiscover_Tick", null, EventArgs.Empty)));
                Assert.Equal(new[] { "CB4 TAC5 DG", "00:50:C2:5A:10:01", "127.0.0.1" }, listDiscover.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                // With the host box emptied, selecting the row asks a question. Yes copies the
                // row's IP into the host box.
                monitor.Get<TextBox>("textBoxHost").Text = "";
                Monitor.OnModal("MessageBoxForm", form => Click(form, "Yes"));
                listDiscover.Items[0].Selected = true;
                Assert.Equal("127.0.0.1", monitor.Get<TextBox>("textBoxHost").Text);
            }
        }

        [Fact]
        public void SaveValuesWritesTextAndCsvWithTheBoardHeader()
        {
            using (Board board = new Board())
            using (Monitor monitor = StartPolling(board))
            {
                ToolStripMenuItem menuSave = monitor.Get<ToolStripMenuItem>("saveAsToolStripMenuItem");
                // The test waits until Save As is enabled and the alarm value has arrived, so the
                // saved files hold every value.
                Assert.True(Board.Until(() => menuSave.Enabled && monitor.Value("Temperatures", "40300") == "5", 40, monitor.Tick));
                string sText = Path.Combine(Board.Dir, "values.txt");
                string sCsv = Path.Combine(Board.Dir, "values.CSV");
                File.Delete(sText);
                File.Delete(sCsv);
                // Filter 1 saves tab-separated text and filter 2 saves a semicolon CSV.
                Monitor.OnModal("DialogForm", form => AcceptFileDialog(form, sText, 1));
                menuSave.PerformClick();
                Monitor.OnModal("DialogForm", form => AcceptFileDialog(form, sCsv, 2));
                menuSave.PerformClick();

                string[] arText = File.ReadAllLines(sText);
                Assert.Equal("SN\t20190001\tVS\t2.9.1.15", arText[0]);
                Assert.Contains("40003\tControl board ID\t26000", arText);
                Assert.Contains("40300\tAlarms\t5", arText);
                // Bit rows are left out of the saved files.
                Assert.DoesNotContain(arText, l => l.StartsWith("bit"));
                string[] arCsv = File.ReadAllLines(sCsv);
                Assert.Equal("SN;20190001;VS;2.9.1.15", arCsv[0]);
                // Both formats hold the same lines, and the 32-bit 40540 is saved as its combined
                // value.
                Assert.Equal(arText.Length, arCsv.Length);
                Assert.Contains("40540;Runtime [s];100000", arCsv);
            }
        }

        [Fact]
        public void TickedRowsAreLoggedWhilePolling()
        {
            using (Board board = new Board())
            using (Monitor monitor = StartPolling(board))
            {
                string sLog = Path.Combine(Board.Dir, "LogModbus.txt");
                File.Delete(sLog);
                Assert.True(monitor.Get<Timer>("timer_log").Enabled);
                monitor.List("General").Items[0].Checked = true;
                monitor.List("General").Items[1].Checked = true;
                // Each log tick writes one line per ticked row, so two ticks with two ticked rows
                // give four lines. The register, description and value come first, followed by
                // more fields.
                monitor.Call("timer_log_Tick", null, EventArgs.Empty);
                monitor.Call("timer_log_Tick", null, EventArgs.Empty);
                string[] arLines = File.ReadAllLines(sLog);
                Assert.Equal(4, arLines.Length);
                Assert.StartsWith("40003\tControl board ID\t26000\t", arLines[0]);
                Assert.StartsWith("40005\tSoftware version major\t2\t", arLines[1]);
            }
        }

        static string MakeZip(string sVersion)
        {
            // ZipFile.Open in Create mode fails when the file already exists, so any earlier zip
            // is deleted first.
            string sZip = Path.Combine(Board.Dir, "upgrade_" + sVersion + ".zip");
            File.Delete(sZip);
            using (ZipArchive zip = ZipFile.Open(sZip, ZipArchiveMode.Create))
            {
                // Each entry holds its own name as text. The application file name carries the
                // version being tested.
                foreach (string sName in new[] { "Modloader.exe", "tac5_app_v" + sVersion + ".mot", "tac5_xeeprom_v1.mot" })
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(sName).Open()))
                        writer.Write(sName);
                }
            }
            return sZip;
        }

        [Fact]
        public void UpgradeShowsTheBoardAndRunsModloaderOnlyForASupportedVersion()
        {
            string sModloaderLog = Monitor.UseModloaderStandIn("modloader.log");
            using (Board board = new Board())
            using (Monitor monitor = StartPolling(board))
            {
                Assert.True(Board.Until(() => monitor.Form.MainMenuStrip.Items["upgradeToolStripMenuItem"].Enabled, 10, monitor.Tick));
                string sMessage = null;
                // The handlers are nested. The first upgrade opens the 3.1 zip, which is refused
                // with a message. The message handler then schedules, through Later, a second
                // click with the 2.10 zip, which runs Modloader and closes the form.
                Monitor.OnModal("FormUpgrade", formUpgrade =>
                {
                    Assert.Equal(new[] { "CB4 TAC5 DG - 26000", "2.9.1.15", "20190001", "1.5", "Attention, the board can be updated to max v2.99.99.9999" },
                        new[] { "textBoxCB", "textBoxOldVS", "textBoxSN", "textBoxVH", "textBoxVSmax" }.Select(s => ((TextBox)formUpgrade.Controls.Find(s, false)[0]).Text));
                    Button buttonUpgrade = formUpgrade.Controls.OfType<Button>().First();
                    // 3.1 needs hardware 2.0: refused; then 2.10 is allowed, Modloader runs and
                    // the form closes
                    Monitor.OnModal("DialogForm", formDialog => AcceptFileDialog(formDialog, MakeZip("3.1.0.0"), 1));
                    Monitor.OnModal("MessageBoxForm", formMessage =>
                    {
                        sMessage = Monitor.MessageText(formMessage);
                        // When the refusal is shown, Modloader must not have been run.
                        Assert.False(File.Exists(sModloaderLog));
                        Click(formMessage, "OK");
                        Monitor.Later(() =>
                        {
                            Monitor.OnModal("DialogForm", formDialog => AcceptFileDialog(formDialog, MakeZip("2.10.0.5"), 1));
                            buttonUpgrade.PerformClick();
                        });
                    });
                    buttonUpgrade.PerformClick();
                });
                monitor.Call("upgradeToolStripMenuItem_Click", null, EventArgs.Empty);
                // Polling has stopped for the upgrade and stays stopped after the form closes.
                Assert.False(monitor.Polling);
                Assert.True(Board.Until(() => File.Exists(sModloaderLog), 10, Application.DoEvents));
                string[] arLog = File.ReadAllLines(sModloaderLog);
                // The port is the one chosen for RTU (none here, over TCP/IP)
                Assert.StartsWith("args serial ", arLog[1]);
                Assert.EndsWith(" 9600 1 -p tac5_app_v2.10.0.5.mot -x tac5_xeeprom_v1.mot", arLog[1]);
                // Modloader's first log line ends with TempTACMonitor, the folder the zip was
                // extracted to.
                Assert.EndsWith("TempTACMonitor", arLog[0]);
                Assert.StartsWith("Operation refused", sMessage);

                // Stopped, Upgrade leaves polling stopped
                Monitor.OnModal("FormUpgrade", formUpgrade => formUpgrade.Close());
                // Upgrade opened while stopped leaves polling stopped.
                monitor.Call("upgradeToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.False(monitor.Polling);
            }
        }

        static string UpgradeText(FormUpgrade formUpgrade, string sTextBox)
        {
            return ((TextBox)formUpgrade.Controls.Find(sTextBox, false)[0]).Text;
        }

        [Fact]
        public void UpgradeTakesTheLimitFromTheFilesThereAndANewerSerialListFromTheZip()
        {
            // No limit file for this board yet
            using (FormUpgrade formUpgrade = new FormUpgrade("", "9600", 1, 26003, 2, 9, 1, 15, 4096, 37122, 0, 0))
                Assert.Equal("", UpgradeText(formUpgrade, "textBoxVSmax"));

            string sList = Path.Combine(Board.Dir, "Shipped_Serial_Numbers.csv");
            string sUnzipped = Path.Combine(Board.Dir, "TempTACMonitor");
            try
            {
                using (FormUpgrade formUpgrade = new FormUpgrade("", "9600", 1, 26000, 2, 9, 1, 15, 4096, 37122, 0, 0))
                {
                    Assert.Equal("Attention, the board can be updated to max v2.99.99.9999", UpgradeText(formUpgrade, "textBoxVSmax"));
                    // The zip brings the serial list alone: the board's hardware is 2.0
                    if (Directory.Exists(sUnzipped))
                        Directory.Delete(sUnzipped, true);
                    Directory.CreateDirectory(sUnzipped);
                    File.WriteAllText(Path.Combine(sUnzipped, "Shipped_Serial_Numbers.csv"), "sn_edna_format\tHW_version\n20190001\t2.0\n");
                    // Calling the private timer handler makes the form read the unzipped files at
                    // once, without waiting for the timer.
                    typeof(FormUpgrade).GetMethod("timerCheckUnzippedFiles_Tick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(formUpgrade, new object[] { null, EventArgs.Empty });
                    Assert.Equal("2.0", UpgradeText(formUpgrade, "textBoxVH"));
                    // With hardware 2.0 taken from the zip's list, the limit is no longer shown.
                    Assert.Equal("", UpgradeText(formUpgrade, "textBoxVSmax"));
                }
            }
            finally
            {
                // The shipped serial list is copied back into Board.Dir with its own write time,
                // so later tests find the same list.
                string sListShipped = Path.Combine(Monitor.RepoDir, "TACMonitor", "Shipped_Serial_Numbers.csv");
                File.Copy(sListShipped, sList, true);
                File.SetLastWriteTime(sList, File.GetLastWriteTime(sListShipped));
            }
        }

        [Fact]
        public void AboutOpensAndCloses()
        {
            using (Monitor monitor = new Monitor())
            {
                string sText = null;
                Monitor.OnModal("AboutBox1", form =>
                {
                    sText = form.Text;
                    Click(form, "&OK");
                });
                // The About box is closed from its handler through its &OK button. The test keeps
                // its title so it can be checked after the box closes.
                monitor.Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Equal("About TAC Monitor", sText);
            }
        }

        [Fact]
        public void SetItemValueWritesSignedValuesAndBitRows()
        {
            UserListView list = new UserListView();
            list.Columns.Add("Register");
            // The Tag decides the type: 0 is INT16, 1 is INT32, and an ArrayList of labels makes a
            // bit item.
            ListViewItem item16 = list.Items.Add(new ListViewItem(new[] { "40001", "", "" }) { Tag = 0 });
            ListViewItem item32 = list.Items.Add(new ListViewItem(new[] { "40002", "", "" }) { Tag = 1 });
            ListViewItem itemBits = list.Items.Add(new ListViewItem(new[] { "40004", "", "" }) { Tag = new ArrayList { "a", "b" } });
            list.Items.Add(new ListViewItem(new[] { "40005", "", "" }) { Tag = 0 });

            // For INT16 only the first word counts: 0xFFFE shows as -2 and 0x1234 is ignored.
            list.SetItemValue(item16, 0xFFFE, 0x1234);
            // For INT32 the second word is the high word, so 0x0001:86A0 shows as 100000, and
            // 0xFFFF:FFFF shows as -1.
            list.SetItemValue(item32, 0x86A0, 0x0001);
            list.SetItemValue(itemBits, 2, 0);
            Assert.Equal("-2", item16.SubItems[2].Text);
            Assert.Equal("100000", item32.SubItems[2].Text);
            list.SetItemValue(item32, 0xFFFF, 0xFFFF);
            Assert.Equal("-1", item32.SubItems[2].Text);

            // Bit rows are added once, below their item, and follow the value
            list.SetItemValue(itemBits, 1, 0);
            Assert.Equal(new[] { "40001", "40002", "40004", "bit0", "bit1", "40005" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal(new[] { "1", "0" }, new[] { list.Items[3].SubItems[2].Text, list.Items[4].SubItems[2].Text });
            Assert.Equal("b", list.Items[4].SubItems[1].Text);

            // Bit rows report type BIT, and the other rows keep the type given by their Tag.
            Assert.Equal(new[] { TYPE_REG.INT16, TYPE_REG.INT32, TYPE_REG.INT16, TYPE_REG.BIT, TYPE_REG.BIT, TYPE_REG.INT16 }, list.Items.Cast<ListViewItem>().Select(UserListView.GetItemType).ToArray());
        }
    }
}
