/*
 * Runs a Windows Forms monitor that reads and writes board registers over Modbus, by serial RTU or
 * TCP/IP, through one DataTAC object. LoadDoc turns Config.xml into the connection fields on the
 * Config tab and into one register list tab per enabled Visu element, and SaveDoc writes those
 * fields back into the same document. Polling starts or stops the link. While it runs, handlers on
 * the comm thread only queue read and write results and update the static frame counters, and
 * timer_Polling_Tick drains those queues into DataTAC on the UI thread, requests new reads and
 * writes, and refreshes the lists. Tab i shows m_arListReg[i - 1], so tabs and lists are rebuilt
 * together. Side timers scan serial ports, run LAN discovery and append checked values to a log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using ModbusLib;
using DataTACLib;
using IxteTix;

namespace TACMonitor
{
    public class Form1 : Form
    {
        /// <summary>
        /// The single link object for the form: every read, write, timeout check, discovery request
        /// and upgrade parameter goes through it, and the constructor also hands it to dataFunction
        /// so the Write Values popup uses the same connection.
        /// </summary>
        private DataTAC m_dataTAC = new DataTAC();

        /// <summary>
        /// These are static, so they are shared by every Form1 and reset only when polling starts.
        /// </summary>
        public static string m_sMsgInfo = "";
        /// <summary>
        /// Good and bad frame counts, raised by modbus_ComExceptionEvent on the comm thread and
        /// printed in the status strip on each polling tick. The good count also gates the Save
        /// Values menu.
        /// </summary>
        static private int m_nQGoodSend = 0;
        static private int m_nQBadSend = 0;

        /// <summary>
        /// True while polling runs. Polling flips it after using its old value, the polling and log
        /// timers follow it, and the comm-thread handler counts frames only while it is set.
        /// </summary>
        static bool m_bContinue = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer_Polling;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Timer timerDiscover;
        /// <summary>
        /// Write-done results queued by the comm thread. Both sides lock on the list object itself,
        /// and Polling replaces the list with a new one on each start, so results left from an
        /// earlier session are dropped.
        /// </summary>
        private List<ComWriteDoneEventArgs> m_arEventWriteDone = new List<ComWriteDoneEventArgs>();
        /// <summary>
        /// Received register maps queued by modbus_ComDataRxEvent and handed unchanged, one per
        /// received frame, to DataTAC.ReadDoneEvent on the next polling tick.
        /// </summary>
        private List<Dictionary<int, int>> m_arEventReadDone = new List<Dictionary<int, int>>();
        private ToolStripMenuItem upgradeToolStripMenuItem;
        private ToolStripMenuItem writeValuesToCBToolStripMenuItem;
        private ToolStripProgressBar toolStripProgressBar1;
        private Timer timerWriteCB;

        /// <summary>
        /// Folder of the running assembly, taken from CodeBase. The constructor strips the URI
        /// prefix, and Config.xml, LogModbus.txt and SnapLogModbus.txt are all joined to it with a
        /// backslash.
        /// </summary>
        protected string m_sDirApp = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
        protected short m_nSign = 1;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private Timer timerPort;
        /// <summary>
        /// Set every 42nd polling tick from the DataTAC timeout checks and cleared again by any
        /// frame with a positive error code.
        /// </summary>
        private bool m_bTimeoutRead;
        private bool m_bTimeoutWrite;
        /// <summary>
        /// Polling ticks since the last good frame or timeout check; reset to 0 by both.
        /// </summary>
        private short m_nCheckTimeout;
        protected short m_nIndexRead;
        protected short m_nQThick;
        protected bool m_bList;
        protected bool m_bReadReg;
        protected bool m_bWriteReg;
        /// <summary>
        /// Which list UpdateRegValue refreshes in full this tick, advanced modulo the list count in
        /// UpdateReg and reset to 0 when polling starts.
        /// </summary>
        protected int m_nIndexList;
        /// <summary>
        /// UserListView objects for the register tabs, in the same order as the tabs after the
        /// Config page. LoadDoc clears and refills it together with the tabs.
        /// </summary>
        protected ArrayList m_arListReg = new ArrayList();
        private Timer timerWaitMaster;
        private Timer timer_log;
        /// <summary>
        /// Parsed Config.xml. It is kept so SaveDoc can change the Config attributes in place and
        /// save the whole document, including the Visu elements. While it is null, SaveDoc and the
        /// export do nothing.
        /// </summary>
        protected XmlDocument m_docConfig;
        /// <summary>
        /// Whether the RW values of the current load have been sent. LoadDoc clears it, and the
        /// first start of polling after a load sets it.
        /// </summary>
        protected bool m_bWriteAfterLoad = false;
        /// <summary>
        /// Discovery countdown: -1 when idle, otherwise the number of timerDiscover ticks since
        /// Discover was pressed.
        /// </summary>
        private short m_nDiscoverRequest = -1;

        private TabPage tabPageConfig;
        private Label label1;
        private TextBox textBoxPollingTick;
        private CheckBox checkBoxMaster;
        private ComboBox comboBox_ComType;
        private Label label_ComType;
        private ListView listViewDiscover;
        private TextBox textBoxPort;
        private TextBox textBoxHost;
        private TextBox textBox_Address;
        private Button buttonDiscover;
        private Label labelHost;
        private Label label9;
        private ComboBox comboBox_Parity;
        private Label labelParity;
        private Button buttonPolling;
        private ComboBox comboBox_Port;
        private Label labelPort;
        private ComboBox comboBox_Speed;
        private Label labelBaudrate;
        private TabControl tabControl;
        /// <summary>
        /// Tab index of the first register list; LoadDoc sets it to 1 because the Config page stays
        /// at index 0.
        /// </summary>
        private short m_nIndexStartDyn = 0;
        protected short m_nIndexLastSpeed = -1;
        private DateTime m_lastTimeSpeed = DateTime.Now - TimeSpan.FromDays(365.25);

        /// <summary>
        /// Port names from the last scan in timerPort_Tick, or null before the first scan. Compared
        /// with each new scan to decide whether the combo is rebuilt.
        /// </summary>
        protected string[] m_ports = null;

        /// <summary>
        /// The four discovery lists are parallel: one index is one board. modbus_DiscoveredEvent
        /// appends to them and timerDiscover_Tick reads them to rebuild the list view.
        /// </summary>
        private ArrayList m_arControlBoard = null; // Control board type
        private ArrayList m_arType = null; // Port type
        private ArrayList m_arMacAddress = null; // MAC address(es)
        private ArrayList m_arIPAdddress = null; // IP address(es)
        /// <summary>
        /// Set by modbus_DiscoveredEvent after it appends, and cleared by timerDiscover_Tick when
        /// it redraws the list view.
        /// </summary>
        private bool m_bDiscoverUpdate = false;

        /// <summary>
        /// Builds the designer controls, sets up the discovery columns and the defaults, then loads
        /// Config.xml from the program folder. If the file is missing, LoadDoc returns false and
        /// only the Config tab is shown, with the designer and constructor defaults.
        /// </summary>
        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
            // The discover list has four columns; the last has an empty header.
            this.listViewDiscover.Columns.Add("Control board");
            this.listViewDiscover.Columns.Add("Mac Address");
            this.listViewDiscover.Columns.Add("IP Address");
            this.listViewDiscover.Columns.Add("");
            this.listViewDiscover.Columns[0].Width = 300;
            this.listViewDiscover.Columns[1].Width = 320;
            this.listViewDiscover.Columns[2].Width = 320;
            this.listViewDiscover.Columns[3].Width = 280;

            // These defaults are set before LoadDoc, so a Config element overrides them.
            this.comboBox_Parity.Text = "None";
            this.textBox_Address.Text = "1";

            // CodeBase is a file URI, so the directory string starts with "file:\" (under Mono
            // "file:/"). The prefix is removed to get a plain path.
            if (m_sDirApp.IndexOf("file:\\") == 0)
            {
                // "file:\" is six characters, so "file:\C:\Tools" becomes "C:\Tools".
                m_sDirApp = m_sDirApp.Remove(0, 6);
            }
            else if (m_sDirApp.IndexOf("file:/") == 0)
            {
                // Only the five characters "file:" are removed, so the leading slash stays:
                // "file:/opt/tac" becomes "/opt/tac".
                m_sDirApp = m_sDirApp.Remove(0, 5);
            }
            // The path uses a backslash separator, so the same string is built in Polling,
            // Form1_FormClosing and here.
            this.LoadDoc(m_sDirApp + "\\Config.xml");
            m_dataTAC.m_modbus.SetOffsetAddress(40001);
            // The Write Values popup reaches the board through dataFunction.
            dataFunction.DATA_TAC = m_dataTAC;
        }

        private void comboBox_Speed_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Save current values
        /// </summary>
        /// <param name="bSnapShot">Always save snapshot</param>
        private void SaveLog(Boolean bSnapShot = false)
        {
            // A log is written only when a snapshot is forced or at least one register item is
            // checked. The loops stop at the first checked item.
            Boolean bLog = bSnapShot;
            /// Check if checkbox active
            foreach (UserListView listView in m_arListReg)
            {
                // The null test and the bLog test are both in the loop condition, so a null entry
                // is passed over and the scan ends as soon as one checked item is found.
                for (short nIndexClass = 0; listView != null && bLog == false && nIndexClass < listView.Items.Count; nIndexClass++)
                {
                    if (listView.Items[nIndexClass].Checked)
                    {
                        bLog = true;
                    }
                }
                if (bLog)
                {
                    break;
                }
            }

            // With no checked item and no forced snapshot, no file is opened at all.
            if (bLog == false)
            {
                return;
            }

            // Periodic logs and snapshots go to different files in the program folder, so a
            // snapshot never mixes with the running log.
            String sPath = this.m_sDirApp + "\\LogModbus.txt";

            if (bSnapShot)
            {
                sPath = this.m_sDirApp + "\\SnapLogModbus.txt";
            }


            System.IO.StreamWriter sw = null;
            try
            {
                // An existing file is opened for appending, so the log grows across polling
                // sessions and program runs.
                if (System.IO.File.Exists(sPath))
                {
                    sw = new System.IO.StreamWriter(sPath, true);
                }
                else
                {
                    // Creating an existing directory does nothing, so this is harmless when the
                    // folder is there.
                    System.IO.Directory.CreateDirectory(this.m_sDirApp);
                    // CreateText creates the file; it is reached only when the file did not exist.
                    sw = System.IO.File.CreateText(sPath);
                }

                foreach (UserListView listView in m_arListReg)
                {
                    foreach (ListViewItem item in listView.Items)
                    {
                        // Bit items are never logged or exported.
                        if (UserListView.GetItemType(item) != TYPE_REG.BIT && (item.Checked || bSnapShot))
                        {
                            // Each logged item is refreshed from DataTAC first, so the value
                            // written is the newest one held for that register, not what the tab
                            // rotation last showed.
                            this.UpdateRegValue(listView, item);
                            // One line per logged register: register, description, value and a
                            // day-first timestamp with no zero padding, all fields read from one
                            // instant.
                            System.DateTime dateNow = System.DateTime.Now;
                            sw.WriteLine("{0}\t{1}\t{2}\t{3}/{4}/{5} {6}:{7}:{8}", item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text, dateNow.Day, dateNow.Month, dateNow.Year, dateNow.Hour, dateNow.Minute, dateNow.Second);
                        }
                    }
                }
                sw.Close();
            }
            catch (Exception e)
            {
                // A write error is reported only on the console; the next log tick, one second
                // later, tries again.
                Console.WriteLine("The file could not be written:");
                Console.WriteLine(e.Message);
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        private void buttonPolling_Click(object sender, EventArgs e)
        {
            Polling();
        }

        /// <summary>
        /// Toggles polling. Start saves and reloads the configuration, rebinds the modbus handlers
        /// around StartComCB, resets counters, queues and flags, and clears stale values. Stop ends
        /// communication. Both paths then set the control states from the old m_bContinue, flip it,
        /// and switch the polling and log timers.
        /// </summary>
        private void Polling()
        {
            if (!m_bContinue)
            {
                // Saving and then reloading makes the tabs match the on-disk configuration.
                // LoadDoc also resets m_bWriteAfterLoad, so the configured RW values are sent
                // again on every start.
                this.SaveDoc(this.m_sDirApp + "\\Config.xml");
                // LoadDoc rebuilds every register tab and list, so any reference to an earlier
                // list object is no longer shown after this call.
                this.LoadDoc(this.m_sDirApp + "\\Config.xml");
                if (m_dataTAC.m_modbus != null)
                {
                    // Detach before StartComCB and attach after, so repeated start/stop cycles
                    // never attach a handler twice. Removing a handler that is not attached does
                    // nothing.
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComExceptionEvent -= modbus_ComExceptionEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComLogEvent -= modbus_ComLogEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent -= modbus_ComWriteDoneEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComDataRxEvent -= modbus_ComDataRxEvent;
                }

                // The master flag comes from IsMaster, which is true for TCP/IP whatever the
                // checkbox shows.
                if (m_dataTAC.StartComCB(IsMaster()) == false)
                {
                    // Returning here skips the toggle below, so a failed connection leaves the
                    // form in the stopped state.
                    return;
                }

                if (m_dataTAC.m_modbus != null)
                {
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComExceptionEvent += modbus_ComExceptionEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComLogEvent += modbus_ComLogEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += modbus_ComWriteDoneEvent;
                    m_dataTAC.m_modbus.m_modbusEventHandler.RaiseComDataRxEvent += modbus_ComDataRxEvent;
                }

                this.buttonPolling.Text = "Stop Polling";
                // The counters are static, so this reset also clears them for any other Form1.
                m_nQGoodSend = 0;
                m_nQBadSend = 0;
                // New lists are assigned rather than cleared; the comm-thread handlers lock and
                // add to whatever list the field holds when they run.
                this.m_arEventWriteDone = new List<ComWriteDoneEventArgs>();
                this.m_arEventReadDone = new List<Dictionary<int, int>>();
                this.m_bTimeoutRead = false;
                this.m_bTimeoutWrite = false;
                this.m_bList = false;
                this.m_bReadReg = false;
                this.m_bWriteReg = false;
                this.m_nIndexList = 0;
                foreach (UserListView listView in m_arListReg)
                {
                    // The Value column is cleared except on RW items that hold a configured value.
                    // Those keep it so WriteValues can send it once polling starts.
                    for (short nIndexClass = 0; listView != null && nIndexClass < listView.Items.Count; nIndexClass++)
                    {
                        // Only an RW item with non-empty text keeps its value. An RW item showing
                        // "5" keeps 5, and a read-only item showing "12" is blanked.
                        if (listView.Items[nIndexClass].Name != "RW" || listView.Items[nIndexClass].SubItems[2].Text == "")
                        {
                            listView.Items[nIndexClass].SubItems[2].Text = "";
                        }
                    }
                }
            }
            else
            {
                this.buttonPolling.Text = "Start Polling";
                // The modbus handlers stay attached after EndCom; the next start detaches them
                // before connecting again.
                m_dataTAC.EndCom();
            }

            comboBox_ComType.Enabled = m_bContinue;
            comboBox_Port.Enabled = m_bContinue;
            comboBox_Speed.Enabled = m_bContinue;
            comboBox_Parity.Enabled = m_bContinue;
            buttonDiscover.Enabled = m_bContinue;
            checkBoxMaster.Enabled = m_bContinue;
            writeValuesToCBToolStripMenuItem.Enabled = !m_bContinue;
            // The enable lines above use the old value of m_bContinue. On start (false) the
            // connection controls are disabled and the write menu enabled; on stop the reverse.
            // Flipping before them would invert every control.
            m_bContinue = (m_bContinue == false);
            // The polling tick (default 500 ms or PollingTick) and the log tick (1000 ms) both run
            // only while polling is on.
            this.timer_Polling.Enabled = m_bContinue;
            this.timer_log.Enabled = m_bContinue;

            if (m_bContinue)
            {
                // Because Polling reloaded the configuration just above, this branch is taken on
                // each successful start, sending the RW values kept in the Value column.
                if (!m_bWriteAfterLoad)
                {
                    this.WriteValues();
                    m_bWriteAfterLoad = true;
                }
            }
            else
            {
                // Save Values is disabled again when polling stops.
                this.saveAsToolStripMenuItem.Enabled = false;
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Communication is ended before the configuration is saved on close.
            m_dataTAC.EndCom();
            // SaveDoc returns without writing when no configuration was loaded, so closing without
            // a Config.xml creates no file.
            this.SaveDoc(this.m_sDirApp + "\\Config.xml");
        }

        /// <summary>
        /// One polling cycle on the UI thread: apply queued reads, then queued writes, request new
        /// reads and writes, run the periodic timeout check, update the status strip and menus, and
        /// refresh the register lists.
        /// </summary>
        private void timer_Polling_Tick(object sender, EventArgs e)
        {
            // The timer stays off while the tick runs and is re-enabled on every exit path.
            // Setting Enabled back to true restarts the interval, so the next tick is counted from
            // the end of this one.
            this.timer_Polling.Enabled = false;
            try
            {
                // The comm thread adds to this list, so it is copied and cleared under its lock
                // before processing. Events added during ReadDoneEvent wait for the next tick.
                List<Dictionary<int, int>> arEventReadDone;
                lock (this.m_arEventReadDone)
                {
                    // Copying under the lock keeps the comm thread blocked only for the copy, not
                    // for ReadDoneEvent.
                    arEventReadDone = new List<Dictionary<int, int>>(this.m_arEventReadDone);
                    this.m_arEventReadDone.Clear();
                }
                foreach (Dictionary<int, int> mapRegVal in arEventReadDone)
                {
                    m_dataTAC.ReadDoneEvent(mapRegVal);
                }
            }
            catch (System.ArgumentException)
            {
                // The copied read events were already cleared from the queue, so those not
                // processed before the exception are not retried. The write queue and the rest of
                // this tick wait for the next tick.
                this.timer_Polling.Enabled = true;
                return;
            }

            try
            {
                List<ComWriteDoneEventArgs> arEventWriteDone;
                lock (this.m_arEventWriteDone)
                {
                    // Same copy-and-clear pattern as the read queue, with its own lock, so reads
                    // and writes never wait on each other.
                    arEventWriteDone = new List<ComWriteDoneEventArgs>(this.m_arEventWriteDone);
                    this.m_arEventWriteDone.Clear();
                }
                // The foreach would do nothing on an empty list anyway; the test only skips
                // entering it.
                if (arEventWriteDone.Count > 0)
                {
                    foreach (ComWriteDoneEventArgs e2 in arEventWriteDone)
                    {
                        m_dataTAC.WriteDoneEvent(e2);
                    }
                }
            }
            catch (System.ArgumentException)
            {
                this.timer_Polling.Enabled = true;
                return;
            }

            // New reads are only requested while no register write is pending. Writes are pushed
            // on every tick.
            if (!m_dataTAC.WritingRegister())
            {
                // Read regiters
                m_dataTAC.ReadRegistersAsynchronous();
            }
            // This runs whether or not a write was pending when the read decision was made.
            m_dataTAC.WriteRegistersAsynchronous();

            // Post-increment: the test sees 0..41, so the timeout check runs on every 42nd tick,
            // about 21 s at the default 500 ms. A good frame resets the counter in
            // modbus_ComExceptionEvent, so the check only fires after that long with no successful
            // frame.
            if (this.m_nCheckTimeout++ > 40)
            {
                this.m_nCheckTimeout = 0;
                // Both flags are replaced together every 42 ticks, and only a good frame clears
                // them in between.
                this.m_bTimeoutRead = this.CheckReadModbusTimeout();
                this.m_bTimeoutWrite = this.CheckWriteModbusTimeout();
                // FactoryResetDone is set to DONE here and again below when valid general data is
                // present.
                m_dataTAC.FactoryResetDone = DataTAC.FACTORY_RESET.DONE;
            }
            // With m_sMsgInfo "OK", 10 good and 2 bad frames the status reads "OK Sent Frames ok:
            // 10/Sent Frames error: 2". Item 0 of the strip is toolStripStatusLabel1.
            statusStrip.Items[0].Text = string.Format("{0} Sent Frames ok: {1}/Sent Frames error: {2}", m_sMsgInfo, m_nQGoodSend, m_nQBadSend);
            // Save Values becomes available only after more than 100 good frames in this session.
            saveAsToolStripMenuItem.Enabled = m_nQGoodSend > 100;
            // The lists are refreshed after reads and writes were applied, so they show values
            // from this tick's events.
            this.UpdateReg();
            // Once this is true the Upgrade menu stays enabled; nothing in this form disables it
            // again.
            if (m_dataTAC.HasValidGeneralDataFromBoardAsynchronous())
            {
                // Upgrade is enabled once the board's general data has been read during polling.
                menuStrip1.Items["upgradeToolStripMenuItem"].Enabled = true;
                m_dataTAC.FactoryResetDone = DataTAC.FACTORY_RESET.DONE;
            }
            this.timer_Polling.Enabled = true;
        }

        /// <summary>
        /// Returns DataTAC's global read-timeout flag. DataTAC fills the queue passed by reference
        /// with the registers it reports; the text built from them is local to this method.
        /// </summary>
        public bool CheckReadModbusTimeout()
        {
            Queue<ushort> qRegister = new Queue<ushort>();
            // A fresh empty queue is passed on each call, so registers from an earlier check are
            // not carried over.
            bool bGlobalTimeout = m_dataTAC.CheckReadModbusTimeout(ref qRegister);
            if (qRegister.Count > 0)
            {
                string sMsg = "";
                foreach (ushort register in qRegister)
                {
                    sMsg += string.Format(" {0}", register);
                }
            }
            return bGlobalTimeout;
        }

        /// <summary>
        /// Same as CheckReadModbusTimeout but for write timeouts, with its own fresh queue on each
        /// call.
        /// </summary>
        public bool CheckWriteModbusTimeout()
        {
            Queue<ushort> qRegister = new Queue<ushort>();
            bool bGlobalTimeout = m_dataTAC.CheckWriteModbusTimeout(ref qRegister);
            if (qRegister.Count > 0)
            {
                string sMsg = "";
                foreach (ushort register in qRegister)
                {
                    sMsg += string.Format(" {0}", register);
                }
            }
            return bGlobalTimeout;
        }

        /// <summary>
        /// Refreshes the visible register tab in full, tells the modbus layer which register leads
        /// that tab, and refreshes one further list per call in rotation.
        /// </summary>
        private void UpdateReg()
        {
            bool bFirst = false;
            // Tab 0 is the Config page, so register lists start at tab index m_nIndexStartDyn (1).
            // Tab i shows m_arListReg[i - 1].
            if (this.tabControl.SelectedIndex >= this.m_nIndexStartDyn)
            {
                // Selecting tab 2 reads m_arListReg[1]. The Config tab (index 0) fails the test
                // above and skips this block.
                UserListView list = (UserListView)this.m_arListReg[this.tabControl.SelectedIndex - this.m_nIndexStartDyn];
                foreach (ListViewItem item in list.Items)
                {
                    if (!bFirst)
                    {
                        // The first register of the visible tab is handed to the modbus layer as
                        // REGISTER_PRIOR.
                        m_dataTAC.m_modbus.REGISTER_PRIOR = Convert.ToInt32(item.SubItems[0].Text);
                        bFirst = true;
                    }
                    this.UpdateRegValue(list, item);
                }
            }
            // Each tick refreshes one list in rotation plus the visible one. With 3 lists,
            // m_nIndexList cycles 0, 1, 2, 0.
            int nIndexList = 0;
            foreach (UserListView list in this.m_arListReg)
            {
                if (this.m_nIndexList == nIndexList)
                {
                    foreach (ListViewItem item in list.Items)
                    {
                        this.UpdateRegValue(list, item);
                    }
                }
                else if ((this.tabControl.SelectedIndex >= this.m_nIndexStartDyn) && (nIndexList == (this.tabControl.SelectedIndex - this.m_nIndexStartDyn)))
                {
                    // The else means a list that is both the rotation target and the visible tab
                    // is handled once in this loop.
                    foreach (ListViewItem item in list.Items)
                    {
                        this.UpdateRegValue(list, item);
                    }
                }
                nIndexList++;
            }
            // The modulo is guarded because it would divide by zero when no Visu list is loaded.
            if (this.m_arListReg.Count > 0)
            {
                this.m_nIndexList = (this.m_nIndexList + 1) % this.m_arListReg.Count;
            }
        }

        /// <summary>
        /// Copies DataTAC's held value for one register into its list item. Bit items and null
        /// inputs return at once, and when GetRegisterValue fails the item keeps its old value and
        /// colour.
        /// </summary>
        private void UpdateRegValue(UserListView userListView, ListViewItem item)
        {
            int nValRead = 0;
            if (userListView == null || item == null || UserListView.GetItemType(item) == TYPE_REG.BIT)
            {
                return;
            }
            // The Register column must be numeric here too; LoadDoc fills it from the Num
            // attribute.
            int nRegister = Convert.ToInt32(item.SubItems[0].Text);
            // The list Tag holds the Visu ModbusType (default 3) and is passed as the register
            // class. The INT32 flag selects a two-register read.
            if (m_dataTAC.GetRegisterValue(ref nValRead, (ushort)nRegister, UserListView.GetItemType(item) == TYPE_REG.INT32, Convert.ToInt16(userListView.Tag.ToString())))
            {
                // Blue marks a value written from the list but not yet read back. The first
                // successful read restores the normal colour.
                if (item.ForeColor == Color.Blue)
                {
                    item.ForeColor = DefaultForeColor;
                }
                // The 32-bit read is split into low and high words. 0x00012345 gives low 0x2345
                // and high 0x0001.
                userListView.SetItemValue(item, (ushort)(nValRead & 0xffff), (ushort)((nValRead >> 16) & 0xffff));
            }
        }

        /// <summary>
        /// Fires every 1000 ms while polling is on. SaveLog writes only when at least one item is
        /// checked.
        /// </summary>
        private void timer_log_Tick(object sender, EventArgs e)
        {
            this.SaveLog();
        }

        /// <summary>
        /// Handles an edit of a writable cell. The new text is parsed and sent through
        /// WriteRegister, and the item turns blue until UpdateRegValue next reads that register.
        /// </summary>
        private void list_ListItemWrittenEvent(object sender, ListItemWrittenEventArgs e)
        {
            UserListView userListView = (UserListView)sender;
            if (userListView == null)
            {
                return;
            }
            // IndexWritten indexes the list's own Items, and SubIndexWritten picks the edited
            // cell; LoadDoc makes only sub-item 2 writable.
            ListViewItem listItemWritten = userListView.Items[e.IndexWritten];
            if (listItemWritten == null)
            {
                return;
            }
            // COMM open
            if (m_dataTAC == null)
            {
                return;
            }

            try
            {
                // Non-numeric or out-of-range text throws here, before anything is sent, and the
                // catches below leave the item unchanged.
                int nValWritten = Convert.ToInt32(listItemWritten.SubItems[e.SubIndexWritten].Text);
                ushort address = (ushort)Convert.ToInt32(textBox_Address.Text);
                ushort nRegister = (ushort)Convert.ToInt32(listItemWritten.SubItems[0].Text);
                // The type from the item decides whether a 32-bit write is requested.
                WriteRegister(nValWritten, nRegister, address, UserListView.GetItemType(listItemWritten));
                // Blue is set only after WriteRegister returned without an exception.
                listItemWritten.ForeColor = Color.Blue;
            }
            catch (OverflowException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Sends every RW item that has a value to the board. Items that fail to parse are skipped.
        /// </summary>
        private bool WriteValues()
        {
            // Each list is walked in tab order and each item in list order, so writes are
            // requested in the same order as they appear in the tabs.
            foreach (UserListView list in this.m_arListReg)
            {
                for (short index = 0; list != null && index < list.Items.Count; index++)
                {
                    int nValToWrite = 0;
                    // Same RW rule as in Polling: only RW items with text are sent.
                    if (list.Items[index].Name == "RW" && list.Items[index].SubItems[2].Text != "")
                    {
                        try
                        {
                            // Text outside the Int32 range or not a number is skipped by the
                            // catches.
                            nValToWrite = Convert.ToInt32(list.Items[index].SubItems[2].Text);
                            // The slave address is parsed anew for each item; a non-numeric
                            // address throws FormatException, which the catch turns into a skip
                            // for that item.
                            this.WriteRegister(nValToWrite, (ushort)Convert.ToInt32(list.Items[index].SubItems[0].Text), (ushort)Convert.ToInt32(this.textBox_Address.Text), UserListView.GetItemType(list.Items[index]));
                        }
                        catch (OverflowException)
                        {
                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
            }
            // The result is true whether or not any item was sent.
            return true;
        }

        /// <summary>
        /// Exports every non-bit register with its current value to a text or CSV file chosen by
        /// the user. The menu item is enabled only during polling after more than 100 good frames.
        /// </summary>
        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Without a loaded configuration there are no lists to export.
            if (m_docConfig == null)
            {
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = this.m_sDirApp;
            saveFileDialog.Filter = "text files (*.txt)|*.txt|CSV files (*.CSV)|*.CSV";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            // RestoreDirectory puts the working directory back after the dialog, so relative paths
            // elsewhere are not affected by the user's choice of folder.
            saveFileDialog.CheckPathExists = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                if (saveFileDialog.FileName != "")
                {
                    System.IO.StreamWriter sw = null;
                    try
                    {
                        // CreateText overwrites a file that already exists at the chosen path.
                        sw = System.IO.File.CreateText(saveFileDialog.FileName);
                        string sVersion = string.Format("{0}.{1}.{2}.{3}", m_dataTAC.GetVerMaj(), m_dataTAC.GetVerMin(), m_dataTAC.GetVerRev(), m_dataTAC.GetVerBuild());
                        // Version and serial number come from values DataTAC read from the board
                        // during polling.
                        string sSerialNumber = FormUpgrade.GetSerialNumberFromRegisters((ushort)m_dataTAC.GetSN1(), (ushort)m_dataTAC.GetSN2(), (ushort)m_dataTAC.GetSN3(), (ushort)m_dataTAC.GetSN4());
                        // FilterIndex 1 writes tab-separated text; 2 writes semicolon-separated
                        // CSV.
                        if (saveFileDialog.FilterIndex == 1)
                        {
                            // The header line holds the board serial number and version read
                            // during polling.
                            sw.WriteLine("SN\t{0}\tVS\t{1}", sSerialNumber, sVersion);
                        }
                        else
                        {
                            sw.WriteLine("SN;{0};VS;{1}", sSerialNumber, sVersion);
                        }
                        foreach (UserListView list in this.m_arListReg)
                        {
                            foreach (ListViewItem item in list.Items)
                            {
                                if (UserListView.GetItemType(item) != TYPE_REG.BIT)
                                {
                                    // Each exported value is refreshed from DataTAC just before it
                                    // is written, as in SaveLog.
                                    this.UpdateRegValue(list, item);
                                    if (saveFileDialog.FilterIndex == 1)
                                    {
                                        sw.WriteLine("{0}\t{1}\t{2}", item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text);
                                    }
                                    else
                                    {
                                        // Semicolons in the description are replaced so the CSV
                                        // columns do not shift.
                                        string sDesc = item.SubItems[1].Text.Replace(';', ',');
                                        sw.WriteLine("{0};{1};{2}", item.SubItems[0].Text, sDesc, item.SubItems[2].Text);
                                    }
                                }
                            }
                        }
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("The file could not be written:");
                        Console.WriteLine(ex.Message);
                        if (sw != null)
                        {
                            sw.Close();
                        }
                        // Unlike SaveLog, the export also shows the error to the user, since it
                        // was started by hand.
                        MessageBox.Show(ex.Message, "The file could not be written");
                    }
                }
            }
        }

        private void writeValuesToCBToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The popup gets the log definitions loaded by LoadDoc and reaches the board through
            // dataFunction.DATA_TAC, set in the constructor.
            QuameVio.PopupWriteToCB popup = new QuameVio.PopupWriteToCB(null, "", QuameVio.DataLog.ListDataLog);
            popup.ShowDialog();
        }

        /// <summary>
        /// Returns false when the file is missing, leaving the current tabs in place.
        /// </summary>
        private bool LoadDoc(string sFile)
        {
            // The file check comes before anything is cleared, so a missing file leaves the tabs,
            // lists and document unchanged.
            if (!System.IO.File.Exists(sFile))
            {
                return false;
            }
            // Every tab except the Config page is removed. Tabs and m_arListReg are rebuilt
            // together so their indexes stay aligned.
            while (this.tabControl.TabPages.Count > 1)
            {
                // The page is released with its list
                TabPage tabPage = this.tabControl.TabPages[this.tabControl.TabPages.Count - 1];
                this.tabControl.TabPages.RemoveAt(this.tabControl.TabPages.Count - 1);
                // Disposing the removed page also disposes the UserListView it contains.
                tabPage.Dispose();
            }
            this.m_arListReg.Clear();
            // Clearing the flag here makes the next start of polling send the RW values of this
            // load.
            this.m_bWriteAfterLoad = false;

            ModbusLib.Modbus.ModbusType modbusType = Modbus.ModbusType.NONE;
            this.m_docConfig = new XmlDocument();
            // A malformed file throws XmlException out of LoadDoc; at that point the register tabs
            // and lists have already been removed.
            this.m_docConfig.Load(sFile);
            // DataTAC parses the same document before the form reads its Config and Visu elements.
            m_dataTAC.ParseConfig(this.m_docConfig);

            // Read configuration
            XmlNodeList nodeLstConfig = this.m_docConfig.GetElementsByTagName("Config");
            XmlNode nodeConfig = null;
            // Settings are read only when exactly one Config element exists. Otherwise the UI
            // keeps its current values.
            if (nodeLstConfig.Count == 1)
            {
                // The loop reads each attribute once, in document order; unknown attribute names
                // are ignored.
                nodeConfig = nodeLstConfig.Item(0);
                for (short nIndex = 0; nodeConfig != null && nIndex < nodeConfig.Attributes.Count; nIndex++)
                {
                    // Any ComType value other than "TCP/IP" means serial. ComType is assigned
                    // unconditionally, so it wins over HostAddress/HostPort whatever the attribute
                    // order.
                    if (nodeConfig.Attributes[nIndex].Name == "ComType")
                    {
                        if (nodeConfig.Attributes[nIndex].Value == "TCP/IP")
                        {
                            modbusType = ModbusLib.Modbus.ModbusType.TCP_IP;
                        }
                        else
                        {
                            modbusType = ModbusLib.Modbus.ModbusType.SERIAL;
                        }
                    }
                    if (nodeConfig.Attributes[nIndex].Name == "Port")
                    {
                        // Port is applied even when the link is TCP/IP, so switching back to RTU
                        // keeps the configured port.
                        this.comboBox_Port.Text = nodeConfig.Attributes[nIndex].Value;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Baudrate")
                    {
                        this.comboBox_Speed.Text = nodeConfig.Attributes[nIndex].Value;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Parity")
                    {
                        this.comboBox_Parity.Text = nodeConfig.Attributes[nIndex].Value;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "HostAddress")
                    {
                        this.textBoxHost.Text = nodeConfig.Attributes[nIndex].Value;
                        if (modbusType == ModbusLib.Modbus.ModbusType.NONE)
                        {
                            modbusType = ModbusLib.Modbus.ModbusType.TCP_IP;
                        }
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "HostPort")
                    {
                        this.textBoxPort.Text = nodeConfig.Attributes[nIndex].Value;
                        if (modbusType == ModbusLib.Modbus.ModbusType.NONE)
                        {
                            modbusType = ModbusLib.Modbus.ModbusType.TCP_IP;
                        }
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Address")
                    {
                        this.textBox_Address.Text = nodeConfig.Attributes[nIndex].Value;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "PollingTick")
                    {
                        // PollingTick must be a positive integer. Non-numeric text or a value of
                        // zero or less throws out of LoadDoc.
                        this.timer_Polling.Interval = Convert.ToInt32(nodeConfig.Attributes[nIndex].Value);
                        this.textBoxPollingTick.Text = nodeConfig.Attributes[nIndex].Value;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "MasterMode")
                    {
                        // Any value other than "0" selects master mode.
                        this.checkBoxMaster.Checked = (nodeConfig.Attributes[nIndex].Value != "0");
                    }
                }
            }
            // With no ComType, HostAddress or HostPort attribute, the link defaults to serial.
            if (modbusType == ModbusLib.Modbus.ModbusType.NONE)
            {
                modbusType = ModbusLib.Modbus.ModbusType.SERIAL;
            }
            if (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP)
            {
                this.comboBox_ComType.Text = "TCP/IP";
            }
            else
            {
                this.comboBox_ComType.Text = "RTU";
            }
            // SetupComCtrl only fills fields that are still empty, so values read above are kept.
            this.SetupComCtrl(modbusType);

            // Only sub-item 2 (Value) can be edited in the register lists.
            int[] arSubIndexWritable = { 2 };
            this.m_nIndexStartDyn = 1;

            // Read Visu
            XmlNodeList nodeLstVisu = this.m_docConfig.GetElementsByTagName("Visu");
            // Visu elements are read in document order, and that order sets the order of tabs and
            // lists.
            for (short index = 0; index < nodeLstVisu.Count; index++)
            {
                UserListView list = null;
                ListViewItem item = null;
                nodeConfig = nodeLstVisu.Item(index);
                /// Check enabled
                if (nodeConfig != null)
                {
                    for (short nIndex = 0; nIndex < nodeConfig.Attributes.Count; nIndex++)
                    {
                        // A Visu element whose Enable is not "1" gets no tab, and since list stays
                        // null its children are skipped below.
                        if (nodeConfig.Attributes[nIndex].Name == "Enable" && nodeConfig.Attributes[nIndex].Value == "1")
                        {
                            // ModbusType defaults to 3 when the Visu element does not set it.
                            int nModbusType = 3;
                            for (short nIndexList = 0; nIndexList < nodeConfig.Attributes.Count; nIndexList++)
                            {
                                if (nodeConfig.Attributes[nIndexList].Name == "Type")
                                {
                                    // The tab title is the Type value. For Enable="1"
                                    // Type="Status" ModbusType="4" the tab is "Status" and its
                                    // list Tag is 4.
                                    this.tabControl.TabPages.Add(nodeConfig.Attributes[nIndexList].Value);

                                    this.tabControl.TabPages[this.tabControl.TabPages.Count-1].Location = new System.Drawing.Point(4, 22);
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].Size = new System.Drawing.Size(526, 363);
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].TabIndex = 2 + nIndexList;
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].UseVisualStyleBackColor = true;
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].Padding = new System.Windows.Forms.Padding(3);
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].Dock = System.Windows.Forms.DockStyle.Fill;

                                    list = new UserListView();
                                    list.Location = new System.Drawing.Point(5, 13);
                                    list.Size = new System.Drawing.Size(504, 352);
                                    list.TabIndex = 17;
                                    list.UseCompatibleStateImageBehavior = false;
                                    list.View = View.Details;
                                    list.GridLines = true;
                                    list.Dock = System.Windows.Forms.DockStyle.Fill;
                                    list.SetSubIndexWritable(arSubIndexWritable);
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count-1].Controls.Add(list);
                                    list.RaiseListItemWrittenEvent += new System.EventHandler<ListItemWrittenEventArgs>(this.list_ListItemWrittenEvent);

                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].ResumeLayout(false);
                                    this.tabControl.TabPages[this.tabControl.TabPages.Count - 1].PerformLayout();
                                    // The list is added right after its tab, keeping m_arListReg
                                    // aligned with the tab order.
                                    this.m_arListReg.Add(list);
                                }
                                else if (nodeConfig.Attributes[nIndexList].Name == "ModbusType")
                                {
                                    // ModbusType may come before or after Type, since the Tag is
                                    // assigned after the loop. Non-numeric text throws out of
                                    // LoadDoc.
                                    nModbusType = Convert.ToInt32(nodeConfig.Attributes[nIndexList].Value);
                                }
                            }
                            if (list != null)
                            {
                                // The Tag holds a boxed int; UpdateRegValue reads it back through
                                // ToString and Convert.ToInt16.
                                list.Tag = nModbusType;
                                list.Columns.Add("Register");
                                list.Columns.Add("Desc");
                                list.Columns.Add("Value");
                                list.SizeColumns();
                            }
                        }
                    }

                    // Read element
                    for (short nIndex = 0; list != null && nIndex < nodeConfig.ChildNodes.Count; nIndex++)
                    {
                        // Each child element becomes one list item.
                        XmlNode nodeItem = nodeConfig.ChildNodes.Item(nIndex);
                        // Comments have no attributes at all
                        if (nodeItem == null || nodeItem.Attributes == null || nodeItem.Attributes.Count == 0)
                        {
                            continue;
                        }

                        // Initialize default values
                        ArrayList arDefValue = new ArrayList();
                        // Slots 0-2 are Num, Desc and Value. Num becomes the item text (column
                        // Register), and Desc and Value become sub-items 1 and 2.
                        for (short nIndexDesc = 0; nIndexDesc < 3; nIndexDesc++)
                        {
                            arDefValue.Add("");
                        }
                        // Item Name is "RW" for writable registers and "0" otherwise. Polling and
                        // WriteValues test for "RW".
                        string sItemName = "0";

                        // Image index -1 means no image; Type_bits="1" sets image 0.
                        int nImageIndex = -1;
                        // Tag ends as 0 (plain 16-bit), 1 (Type_32="1") or the bit-label list, and
                        // attribute order decides. Type_32 after bit0 replaces the list with 1,
                        // and later bitN attributes still fill the list but no longer reach the
                        // tag.
                        object tag = 0;
                        ArrayList arKeyValueBits = null;
                        for (short nIndexAttribute = 0; nodeItem != null && nIndexAttribute < nodeItem.Attributes.Count; nIndexAttribute++)
                        {
                            // Name
                            if (nodeItem.Attributes[nIndexAttribute].Name == "Num")
                            {
                                arDefValue[0] = nodeItem.Attributes[nIndexAttribute].Value;
                            }
                            // Desc
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "Desc")
                            {
                                arDefValue[1] = nodeItem.Attributes[nIndexAttribute].Value;
                            }
                            // Value
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "Value")
                            {
                                arDefValue[2] = nodeItem.Attributes[nIndexAttribute].Value;
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "RW" && nodeItem.Attributes[nIndexAttribute].Value == "1")
                            {
                                sItemName = "RW";
                            }
                            // Type 32-bits
                            else if ((nodeItem.Attributes[nIndexAttribute].Name == "Type_32") && (nodeItem.Attributes[nIndexAttribute].Value == "1"))
                            {
                                tag = 1;
                            }
                            // Type 16/32-bits
                            else if ((nodeItem.Attributes[nIndexAttribute].Name == "Type_bits") && (nodeItem.Attributes[nIndexAttribute].Value == "1"))
                            {
                                nImageIndex = 0;
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit0")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                // Label n goes to index n whatever the order; bits without a
                                // label get an empty one.
                                SetBitLabel(arKeyValueBits, 0, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit1")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 1, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit2")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 2, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit3")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 3, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit4")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 4, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit5")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 5, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit6")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 6, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit7")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 7, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit8")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 8, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit9")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 9, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit10")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 10, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit11")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 11, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit12")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 12, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit13")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 13, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit14")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 14, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                            else if (nodeItem.Attributes[nIndexAttribute].Name == "bit15")
                            {
                                if (arKeyValueBits == null)
                                {
                                    arKeyValueBits = new ArrayList();
                                    tag = arKeyValueBits;
                                }
                                SetBitLabel(arKeyValueBits, 15, nodeItem.Attributes[nIndexAttribute].Value);
                            }
                        }
                        // Create item
                        item = new ListViewItem((string)arDefValue[0], nImageIndex);
                        // After Num is removed, Desc and Value remain in that order. Num="40"
                        // Desc="Temp" Value="21" gives text "40" and sub-items "Temp" and "21".
                        arDefValue.RemoveAt(0);
                        item.Tag = tag;
                        list.Items.Add(item);
                        foreach (string value in arDefValue)
                        {
                            item.SubItems.Add(value);
                        }
                        // The name is set last; Polling and WriteValues read it to decide whether
                        // the Value text is kept and sent.
                        item.Name = sItemName;
                    }
                }
            }

            // Log definitions are loaded from the same document after the register tabs.
            QuameVio.DataLog.LoadDataLogFromDoc(m_docConfig);

            // Reaching this point means the document was loaded; the result does not depend on how
            // many tabs were built.
            return (true);
        }

        /// <summary>
        /// Puts the label of bit nBit at index nBit of the list, filling the bits before it with
        /// empty labels.
        /// </summary>
        private static void SetBitLabel(ArrayList arKeyValueBits, int nBit, string sLabel)
        {
            // Labelling bit 3 of an empty list gives ["", "", "", label]; a later bit1 just
            // replaces index 1.
            while (arKeyValueBits.Count <= nBit)
            {
                arKeyValueBits.Add("");
            }
            arKeyValueBits[nBit] = sLabel;
        }

        /// <summary>
        /// Writes the Config fields back into the loaded document and saves it to sFile. Returns
        /// false only when no document was loaded.
        /// </summary>
        private bool SaveDoc(string sFile)
        {
            if (m_docConfig == null)
            {
                return false;
            }
            XmlNodeList nodeLstConfig = m_docConfig.GetElementsByTagName("Config");
            XmlNode nodeConfig = null;
            // Only attributes already present are updated, except Address, PollingTick and
            // MasterMode, which are appended when missing. The file is saved even without a Config
            // element.
            if (nodeLstConfig.Count == 1)
            {
                nodeConfig = nodeLstConfig.Item(0);
                bool bFoundAddress = false;
                bool bFoundPollingTick = false;
                bool bFoundMasterMode = false;
                for (short nIndex = 0; nodeConfig != null && nIndex < nodeConfig.Attributes.Count; nIndex++)
                {
                    if (nodeConfig.Attributes[nIndex].Name == "Port")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.comboBox_Port.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Baudrate")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.comboBox_Speed.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Parity")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.comboBox_Parity.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "PollingTick")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.textBoxPollingTick.Text;
                        bFoundPollingTick = true;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "ComType")
                    {
                        // ComType is stored as "RTU" or "TCP/IP"; LoadDoc reads anything other
                        // than "TCP/IP" as serial, so either value loads back as it was saved.
                        nodeConfig.Attributes[nIndex].Value = this.comboBox_ComType.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "HostAddress")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.textBoxHost.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "HostPort")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.textBoxPort.Text;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "Address")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.textBox_Address.Text;
                        bFoundAddress = true;
                    }
                    else if (nodeConfig.Attributes[nIndex].Name == "MasterMode")
                    {
                        nodeConfig.Attributes[nIndex].Value = this.checkBoxMaster.Checked ? "1" : "0";
                        bFoundMasterMode = true;
                    }
                }
                if (bFoundAddress == false)
                {
                    XmlAttribute XAddress = this.m_docConfig.CreateAttribute("Address");
                    XAddress.Value = this.textBox_Address.Text;
                    // Appended attributes go after the existing ones; LoadDoc reads attributes by
                    // name, so their position does not matter.
                    nodeConfig.Attributes.Append(XAddress);
                }
                if (bFoundPollingTick == false)
                {
                    XmlAttribute polling = this.m_docConfig.CreateAttribute("PollingTick");
                    polling.Value = this.textBoxPollingTick.Text;
                    nodeConfig.Attributes.Append(polling);
                }
                if (bFoundMasterMode == false)
                {
                    XmlAttribute masterMode = this.m_docConfig.CreateAttribute("MasterMode");
                    // The appended MasterMode uses IsMaster(), so a TCP/IP setup stores "1" even
                    // with the checkbox cleared.
                    masterMode.Value = this.IsMaster() ? "1" : "0";
                    nodeConfig.Attributes.Append(masterMode);
                }
            }
            // Save replaces the whole file, including Visu elements and comments as they were
            // loaded.
            this.m_docConfig.Save(sFile);
            return (true);
        }

        private void comboBox_Port_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Thread
        /// </summary>
        private void modbus_ComExceptionEvent(object sender, ComExceptionEventArgs e)
        {
            // This runs on the comm thread. The UI thread reads m_sMsgInfo and the counters in
            // timer_Polling_Tick.
            m_sMsgInfo = e.Message;
            // Frames that arrive after polling was stopped update the message only, not the
            // counters.
            if (m_bContinue)
            {
                // A positive error code counts as a good frame and restarts the timeout countdown.
                // Codes from -9 to -1 count as bad, and 0 or -10 and below count as neither.
                if (e.ErrorCode > 0)
                {
                    // With the counter at 0, the next timeout check is about 42 ticks away again.
                    this.m_nCheckTimeout = 0;
                    this.m_bTimeoutRead = false;
                    this.m_bTimeoutWrite = false;
                }
                if (e.ErrorCode > 0)
                {
                    m_nQGoodSend++;
                }
                else if ((e.ErrorCode > -10) && (e.ErrorCode < 0))
                {
                    m_nQBadSend++;
                }
            }
        }

        /// <summary>
        /// Thread
        /// </summary>
        private void modbus_ComLogEvent(object sender, ComLogEventArgs e)
        {

        }

        /// <summary>
        /// Thread
        /// </summary>
        private void modbus_ComWriteDoneEvent(object sender, ComWriteDoneEventArgs e)
        {
            // This runs on the comm thread. The queued event is handled in timer_Polling_Tick.
            lock (this.m_arEventWriteDone)
            {
                this.m_arEventWriteDone.Add(e);
            }
        }

        /// <summary>
        /// Thread
        /// </summary>
        private void modbus_ComDataRxEvent(object sender, ComDataRxEventArgs e)
        {
            // Runs on the comm thread. The received map is queued as is and handled on the next
            // polling tick.
            lock (this.m_arEventReadDone)
            {
                this.m_arEventReadDone.Add(e.mapRegValRec);
            }
        }

        /// <summary>
        /// Starts a timed LAN discovery. The result lists are emptied, the timer is started and
        /// DataTAC is asked to discover; timerDiscover_Tick shows the results and ends discovery
        /// after 20 ticks.
        /// </summary>
        private void buttonDiscover_Click(object sender, EventArgs e)
        {
            // Removing before adding keeps repeated Discover clicks from stacking the handler.
            m_dataTAC.m_modbus.m_modbusEventHandler.RaiseDiscoveredEvent -= modbus_DiscoveredEvent;
            m_dataTAC.m_modbus.m_modbusEventHandler.RaiseDiscoveredEvent += modbus_DiscoveredEvent;

            // Shown here because SetupComCtrl hides it each time the link type is applied.
            listViewDiscover.Visible = true;
            if (listViewDiscover.Items.Count > 0)
            {
                listViewDiscover.Items.Clear();
            }
            if (m_arType == null)
            {
                m_arType = new ArrayList();
            }
            if (m_arMacAddress == null)
            {
                m_arMacAddress = new ArrayList();
            }
            if (m_arIPAdddress == null)
            {
                m_arIPAdddress = new ArrayList();
            }
            if (m_arControlBoard == null)
            {
                m_arControlBoard = new ArrayList();
            }
            // Clearing makes each run list only the boards that answer this time.
            m_arType.Clear();
            m_arMacAddress.Clear();
            m_arIPAdddress.Clear();
            m_arControlBoard.Clear();
            timerDiscover.Enabled = true;
            // 0 starts the discovery countdown in timerDiscover_Tick.
            m_nDiscoverRequest = 0;
            // m_modbus is used directly, so a discovery needs DataTAC's modbus object to exist.
            m_dataTAC.m_modbus.Discover(true);
        }

        private void listViewDiscover_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only one selection
            if (listViewDiscover.SelectedIndices.Count > 0)
            {
                ListViewItem item = listViewDiscover.Items[listViewDiscover.SelectedIndices[0]];
                // MultiSelect is off, so at most one item is selected.
                if (MessageBox.Show("Connect to this SAT?", "SAT LAN discovered", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                    // Sub-item 2 is the IP Address column.
                    textBoxHost.Text = item.SubItems[2].Text;
                }
            }
        }

        /// Thread
        private void modbus_DiscoveredEvent(object sender, DiscoveredEventArgs e)
        {
            if (e.Type == null || e.MacAddress == null || e.IPAdddress == null)
            {
                return;
            }
            // Boards are deduplicated by MAC. The four lists grow together so one index describes
            // one board, which assumes every event list is at least as long as MacAddress.
            for (short nIndexMac = 0; nIndexMac < e.MacAddress.Count; nIndexMac++)
            {
                string sMacAddress = (string)e.MacAddress[nIndexMac];
                bool bFoundMac = false;
                foreach (string mac in this.m_arMacAddress)
                {
                    if (mac == sMacAddress)
                    {
                        bFoundMac = true;
                        break;
                    }
                }
                if (bFoundMac == false)
                {
                    // Index nIndexMac is read from Type, IPAdddress and ControlBoard alike. With
                    // MACs A and B in the event and A already known, only B's row is appended.
                    m_arType.Add(e.Type[nIndexMac]);
                    m_arMacAddress.Add(sMacAddress);
                    m_arIPAdddress.Add(e.IPAdddress[nIndexMac]);
                    m_arControlBoard.Add(e.ControlBoard[nIndexMac]);
                }
            }
            // This runs on the comm thread, so the list view is left to timerDiscover_Tick, which
            // rebuilds it when this flag is set.
            m_bDiscoverUpdate = true;
        }

        /// <summary>
        /// Redraws the discovery list on the UI thread when new boards were found, and counts down
        /// the discovery time.
        /// </summary>
        private void timerDiscover_Tick(object sender, EventArgs e)
        {
            // The flag is cleared before the redraw, so boards added meanwhile set it again and
            // are shown on the next tick.
            if (m_bDiscoverUpdate)
            {
                m_bDiscoverUpdate = false;
                if (listViewDiscover.Items.Count > 0)
                {
                    listViewDiscover.Items.Clear();
                }
                // The bound is the shortest of the four lists, so a partly added entry is never
                // shown.
                for (short nIndex = 0; nIndex < m_arType.Count && nIndex < m_arMacAddress.Count && nIndex < m_arIPAdddress.Count && nIndex < m_arControlBoard.Count; nIndex++)
                {
                    // The Control board text is the item text, and MAC and IP become sub-items 1
                    // and 2, matching the column order set in the constructor.
                    ListViewItem item = new ListViewItem(m_arControlBoard[nIndex].ToString(), 0);
                    listViewDiscover.Items.Add(item);
                    item.SubItems.Add(m_arMacAddress[nIndex].ToString());
                    item.SubItems.Add(m_arIPAdddress[nIndex].ToString());
                }
            }
            // m_nDiscoverRequest is -1 when idle. Discovery stops after 20 ticks, about 2 s at the
            // timer's default 100 ms interval.
            if (m_nDiscoverRequest >= 0)
            {
                m_nDiscoverRequest++;
                if (m_nDiscoverRequest >= 20)
                {
                    m_dataTAC.m_modbus.Discover(false);
                    timerDiscover.Enabled = false;
                    m_nDiscoverRequest = -1;
                }
            }
        }

        /// <summary>
        /// Any text other than "TCP/IP" is treated as serial, matching LoadDoc.
        /// </summary>
        private void comboBox_ComType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ModbusLib.Modbus.ModbusType modbusType = ModbusLib.Modbus.ModbusType.SERIAL;
            if (comboBox_ComType.Text == "TCP/IP")
            {
                modbusType = ModbusLib.Modbus.ModbusType.TCP_IP;
            }
            this.SetupComCtrl(modbusType);
        }

        /// <summary>
        /// Shows the controls for the chosen link type and fills empty fields with defaults.
        /// </summary>
        private void SetupComCtrl(ModbusLib.Modbus.ModbusType modbusType)
        {
            if (modbusType == ModbusLib.Modbus.ModbusType.SERIAL)
            {
                // Defaults are filled only when the field is empty, so values from Config.xml are
                // kept.
                if (this.comboBox_Port.Text == "")
                {
                    this.comboBox_Port.Text = "COM1";
                }
                if (this.comboBox_Speed.Text == "")
                {
                    this.comboBox_Speed.Text = "9600";
                }
            }
            else if (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP)
            {
                if (this.textBoxHost.Text == "")
                {
                    this.textBoxHost.Text = "192.168.1.1";
                }
                if (this.textBoxPort.Text == "")
                {
                    this.textBoxPort.Text = "502";
                }
            }
            // The serial and TCP/IP controls are driven by the same test, so exactly one group is
            // visible after this call.
            comboBox_Port.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            this.labelBaudrate.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            comboBox_Speed.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            this.labelParity.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            this.comboBox_Parity.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            // The Master checkbox is shown only for serial, because TCP/IP is always master.
            this.checkBoxMaster.Visible = (modbusType == ModbusLib.Modbus.ModbusType.SERIAL);
            this.labelHost.Visible = (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP);
            textBoxHost.Visible = (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP);
            textBoxPort.Visible = (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP);
            buttonDiscover.Visible = (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP);
            listViewDiscover.Visible = (modbusType == ModbusLib.Modbus.ModbusType.TCP_IP);
            // The Discover list starts hidden in both modes; buttonDiscover_Click shows it.
            listViewDiscover.Visible = false;
        }

        /// <summary>
        /// Stops polling if it runs and opens the upgrade dialog with the port, speed, address and
        /// board data read so far.
        /// </summary>
        private void upgradeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The dialog is built before polling stops, so it gets the version, serial number and
            // CID read during polling. A non-numeric address throws here, before anything is
            // stopped.
            FormUpgrade popup = new FormUpgrade(comboBox_Port.Text, comboBox_Speed.Text, Convert.ToInt16(this.textBox_Address.Text), m_dataTAC.GetControlBoardCID(), m_dataTAC.GetVerMaj(), m_dataTAC.GetVerMin(), m_dataTAC.GetVerRev(), m_dataTAC.GetVerBuild(), (ushort)m_dataTAC.GetSN1(), (ushort)m_dataTAC.GetSN2(), (ushort)m_dataTAC.GetSN3(), (ushort)m_dataTAC.GetSN4());
            // Polling() toggles the state, so it is called only while polling runs: EndCom then
            // comes before the dialog opens.
            if (m_bContinue)
            {
                Polling();
            }
            // Polling is not restarted after the dialog closes.
            popup.ShowDialog();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox1 popup = new AboutBox1();
            popup.ShowDialog();
        }

        /// <summary>
        /// Keeps the Start button's enabled state current and rescans serial ports, rebuilding the
        /// combo only when the set of port names changed.
        /// </summary>
        private void timerPort_Tick(object sender, EventArgs e)
        {
            // Start is allowed for serial only with a port chosen, and always for TCP/IP.
            this.buttonPolling.Enabled = ((m_dataTAC.m_modbus != null) && ((m_dataTAC.m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.SERIAL && comboBox_Port.Text != "") || (m_dataTAC.m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.TCP_IP)));
            // The port list is not rescanned while polling, in TCP/IP mode, or while the user is
            // using the port combo.
            if (m_bContinue || comboBox_ComType.Text != "RTU" || comboBox_Port.Focused || comboBox_Port.DroppedDown)
            {
                return;
            }
            // The first tick comes after the designer default interval; later scans run every 5 s.
            this.timerPort.Interval = 5000;
            // Each scan replaces m_ports, so the next comparison is against this scan.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            bool bChange = true;
            foreach (string sPortNew in ports)
            {
                // With no earlier scan the port list is treated as changed. An empty new list also
                // leaves bChange true.
                if (this.m_ports == null)
                {
                    break;
                }
                // A new port counts as a change only when no old port has its name
                foreach (string sPortOld in this.m_ports)
                {
                    // Old [COM1, COM3] and new [COM3]: COM3 matches COM3, so bChange stays false
                    // here, and the length test below marks the change.
                    bChange = (sPortOld != sPortNew);
                    if (!bChange)
                    {
                        break;
                    }
                }
                if (bChange)
                {
                    break;
                }
            }
            // A port that went away is a change too
            bChange |= this.m_ports != null && ports.Length != this.m_ports.Length;
            this.m_ports = ports;
            if (bChange == false)
            {
                return;
            }
            // The previous selection is kept if still in range and otherwise clamped. With
            // selection 3 and 2 ports left, index becomes 1; with no ports it is -1, which clears
            // the selection.
            int index = Math.Min(comboBox_Port.SelectedIndex, ports.Length - 1);
            // The combo is refilled in the order returned by GetPortNames.
            comboBox_Port.Items.Clear();
            foreach (string port in ports)
            {
                comboBox_Port.Items.Add(port);
            }
            // With a single port, or several ports and nothing selected, the first port is
            // selected.
            comboBox_Port.SelectedIndex = (comboBox_Port.Items.Count == 1 || (comboBox_Port.Items.Count > 1 && index < 0)) ? 0 : index;
            this.buttonPolling.Enabled = ((m_dataTAC.m_modbus != null) && ((m_dataTAC.m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.SERIAL && comboBox_Port.Text != "") || (m_dataTAC.m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.TCP_IP)));
        }

        /// <summary>
        /// Decides the master flag passed to StartComCB and the MasterMode value SaveDoc appends.
        /// </summary>
        private bool IsMaster()
        {
            // TCP/IP always counts as master; the checkbox only matters for serial.
            return checkBoxMaster.Checked == true || (m_dataTAC.m_modbus != null && m_dataTAC.m_modbus.m_modbusType == Modbus.ModbusType.TCP_IP);
        }

        private void WriteRegister(int nValWritten, ushort nRegister, ushort nAddress, TYPE_REG typeRegister)
        {
            // Only the value, the register and whether the item is INT32 reach DataTAC.
            m_dataTAC.WriteValueToCB(nValWritten, nRegister, typeRegister == TYPE_REG.INT32);
        }

        /// <summary>
        /// Reapplies the link controls for the current ComType text, the same way as
        /// comboBox_ComType_SelectedIndexChanged.
        /// </summary>
        private void checkBoxMaster_CheckedChanged(object sender, EventArgs e)
        {
            ModbusLib.Modbus.ModbusType modbusType = ModbusLib.Modbus.ModbusType.SERIAL;
            if (comboBox_ComType.Text == "TCP/IP")
            {
                modbusType = ModbusLib.Modbus.ModbusType.TCP_IP;
            }
            this.SetupComCtrl(modbusType);
        }

        private void tabPageConfig_Click(object sender, EventArgs e)
        {

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The designer size is replaced by the maximized window as soon as the form loads.
            this.WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// The timers were created with this.components, so disposing it here also stops and
        /// releases them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. It sets the default 500 ms polling and 1000 ms log intervals, starts
        /// timerPort, and leaves Save Values, Write Values and Upgrade disabled until polling
        /// enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.timer_Polling = new Timer(this.components);
            this.menuStrip1 = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new ToolStripMenuItem();
            this.writeValuesToCBToolStripMenuItem = new ToolStripMenuItem();
            this.upgradeToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem = new ToolStripMenuItem();
            this.statusStrip = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.toolStripProgressBar1 = new ToolStripProgressBar();
            this.timerDiscover = new Timer(this.components);
            this.timerWriteCB = new Timer(this.components);
            this.timerPort = new Timer(this.components);
            this.timerWaitMaster = new Timer(this.components);
            this.timer_log = new Timer(this.components);
            this.tabPageConfig = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxPollingTick = new System.Windows.Forms.TextBox();
            this.checkBoxMaster = new System.Windows.Forms.CheckBox();
            this.comboBox_ComType = new System.Windows.Forms.ComboBox();
            this.label_ComType = new System.Windows.Forms.Label();
            this.listViewDiscover = new System.Windows.Forms.ListView();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.textBoxHost = new System.Windows.Forms.TextBox();
            this.textBox_Address = new System.Windows.Forms.TextBox();
            this.buttonDiscover = new System.Windows.Forms.Button();
            this.labelHost = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.comboBox_Parity = new System.Windows.Forms.ComboBox();
            this.labelParity = new System.Windows.Forms.Label();
            this.buttonPolling = new System.Windows.Forms.Button();
            this.comboBox_Port = new System.Windows.Forms.ComboBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.comboBox_Speed = new System.Windows.Forms.ComboBox();
            this.labelBaudrate = new System.Windows.Forms.Label();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.menuStrip1.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.tabPageConfig.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer_Polling
            // 
            this.timer_Polling.Interval = 500;
            this.timer_Polling.Tick += new EventHandler(this.timer_Polling_Tick);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.upgradeToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(16, 10, 0, 10);
            this.menuStrip1.Size = new System.Drawing.Size(2708, 69);
            this.menuStrip1.TabIndex = 4;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.saveAsToolStripMenuItem,
            this.writeValuesToCBToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(81, 49);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Enabled = false;
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(408, 50);
            this.saveAsToolStripMenuItem.Text = "&Save Values...";
            this.saveAsToolStripMenuItem.Click += new EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // writeValuesToCBToolStripMenuItem
            // 
            this.writeValuesToCBToolStripMenuItem.Enabled = false;
            this.writeValuesToCBToolStripMenuItem.Name = "writeValuesToCBToolStripMenuItem";
            this.writeValuesToCBToolStripMenuItem.Size = new System.Drawing.Size(408, 50);
            this.writeValuesToCBToolStripMenuItem.Text = "Write Values to CB...";
            this.writeValuesToCBToolStripMenuItem.ToolTipText = resources.GetString("writeValuesToCBToolStripMenuItem.ToolTipText");
            this.writeValuesToCBToolStripMenuItem.Click += new EventHandler(this.writeValuesToCBToolStripMenuItem_Click);
            // 
            // upgradeToolStripMenuItem
            // 
            this.upgradeToolStripMenuItem.Enabled = false;
            this.upgradeToolStripMenuItem.Name = "upgradeToolStripMenuItem";
            this.upgradeToolStripMenuItem.Size = new System.Drawing.Size(176, 49);
            this.upgradeToolStripMenuItem.Text = "Upgrade...";
            this.upgradeToolStripMenuItem.Click += new EventHandler(this.upgradeToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(141, 49);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.statusStrip.Items.AddRange(new ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar1});
            this.statusStrip.Location = new System.Drawing.Point(0, 1797);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Padding = new System.Windows.Forms.Padding(6, 0, 56, 0);
            this.statusStrip.Size = new System.Drawing.Size(2708, 22);
            this.statusStrip.TabIndex = 15;
            this.statusStrip.Text = "statusStrip";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.AutoSize = false;
            this.toolStripProgressBar1.Margin = new System.Windows.Forms.Padding(1);
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(428, 36);
            this.toolStripProgressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.toolStripProgressBar1.Visible = false;
            // 
            // timerDiscover
            // 
            this.timerDiscover.Tick += new EventHandler(this.timerDiscover_Tick);
            // 
            // timer_log
            // 
            this.timer_log.Interval = 1000;
            this.timer_log.Tick += new EventHandler(this.timer_log_Tick);
            // 
            // timerPort
            // 
            this.timerPort.Enabled = true;
            this.timerPort.Tick += new EventHandler(this.timerPort_Tick);
            // 
            // tabPageConfig
            // 
            this.tabPageConfig.Controls.Add(this.label1);
            this.tabPageConfig.Controls.Add(this.textBoxPollingTick);
            this.tabPageConfig.Controls.Add(this.checkBoxMaster);
            this.tabPageConfig.Controls.Add(this.comboBox_ComType);
            this.tabPageConfig.Controls.Add(this.label_ComType);
            this.tabPageConfig.Controls.Add(this.listViewDiscover);
            this.tabPageConfig.Controls.Add(this.textBoxPort);
            this.tabPageConfig.Controls.Add(this.textBoxHost);
            this.tabPageConfig.Controls.Add(this.textBox_Address);
            this.tabPageConfig.Controls.Add(this.buttonDiscover);
            this.tabPageConfig.Controls.Add(this.labelHost);
            this.tabPageConfig.Controls.Add(this.label9);
            this.tabPageConfig.Controls.Add(this.comboBox_Parity);
            this.tabPageConfig.Controls.Add(this.labelParity);
            this.tabPageConfig.Controls.Add(this.buttonPolling);
            this.tabPageConfig.Controls.Add(this.comboBox_Port);
            this.tabPageConfig.Controls.Add(this.labelPort);
            this.tabPageConfig.Controls.Add(this.comboBox_Speed);
            this.tabPageConfig.Controls.Add(this.labelBaudrate);
            this.tabPageConfig.Location = new System.Drawing.Point(8, 51);
            this.tabPageConfig.Margin = new System.Windows.Forms.Padding(12);
            this.tabPageConfig.Name = "tabPageConfig";
            this.tabPageConfig.Padding = new System.Windows.Forms.Padding(12);
            this.tabPageConfig.Size = new System.Drawing.Size(2692, 1691);
            this.tabPageConfig.TabIndex = 0;
            this.tabPageConfig.Text = "Config";
            this.tabPageConfig.UseVisualStyleBackColor = true;
            this.tabPageConfig.Click += new System.EventHandler(this.tabPageConfig_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(632, 421);
            this.label1.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(294, 37);
            this.label1.TabIndex = 23;
            this.label1.Text = "Polling interval [ms]";
            // 
            // textBoxPollingTick
            // 
            this.textBoxPollingTick.Location = new System.Drawing.Point(1096, 421);
            this.textBoxPollingTick.Margin = new System.Windows.Forms.Padding(6);
            this.textBoxPollingTick.Name = "textBoxPollingTick";
            this.textBoxPollingTick.Size = new System.Drawing.Size(418, 44);
            this.textBoxPollingTick.TabIndex = 22;
            this.textBoxPollingTick.Text = "500";
            // 
            // checkBoxMaster
            // 
            this.checkBoxMaster.AutoSize = true;
            this.checkBoxMaster.Checked = true;
            this.checkBoxMaster.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxMaster.Location = new System.Drawing.Point(1832, 163);
            this.checkBoxMaster.Margin = new System.Windows.Forms.Padding(6);
            this.checkBoxMaster.Name = "checkBoxMaster";
            this.checkBoxMaster.Size = new System.Drawing.Size(146, 41);
            this.checkBoxMaster.TabIndex = 21;
            this.checkBoxMaster.Text = "Master";
            this.checkBoxMaster.UseVisualStyleBackColor = true;
            this.checkBoxMaster.CheckedChanged += new System.EventHandler(this.checkBoxMaster_CheckedChanged);
            // 
            // comboBox_ComType
            // 
            this.comboBox_ComType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_ComType.FormattingEnabled = true;
            this.comboBox_ComType.Items.AddRange(new object[] {
            "RTU",
            "TCP/IP"});
            this.comboBox_ComType.Location = new System.Drawing.Point(1632, 317);
            this.comboBox_ComType.Margin = new System.Windows.Forms.Padding(12);
            this.comboBox_ComType.Name = "comboBox_ComType";
            this.comboBox_ComType.Size = new System.Drawing.Size(418, 45);
            this.comboBox_ComType.TabIndex = 20;
            this.comboBox_ComType.SelectedIndexChanged += new System.EventHandler(this.comboBox_ComType_SelectedIndexChanged);
            // 
            // label_ComType
            // 
            this.label_ComType.AutoSize = true;
            this.label_ComType.Location = new System.Drawing.Point(1130, 317);
            this.label_ComType.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.label_ComType.Name = "label_ComType";
            this.label_ComType.Size = new System.Drawing.Size(320, 37);
            this.label_ComType.TabIndex = 19;
            this.label_ComType.Text = "Communication Type";
            // 
            // listViewDiscover
            // 
            this.listViewDiscover.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewDiscover.FullRowSelect = true;
            this.listViewDiscover.Location = new System.Drawing.Point(14, 521);
            this.listViewDiscover.Margin = new System.Windows.Forms.Padding(12);
            this.listViewDiscover.MultiSelect = false;
            this.listViewDiscover.Name = "listViewDiscover";
            this.listViewDiscover.Size = new System.Drawing.Size(2648, 1136);
            this.listViewDiscover.TabIndex = 18;
            this.listViewDiscover.UseCompatibleStateImageBehavior = false;
            this.listViewDiscover.View = System.Windows.Forms.View.Details;
            this.listViewDiscover.SelectedIndexChanged += new System.EventHandler(this.listViewDiscover_SelectedIndexChanged);
            // 
            // textBoxPort
            // 
            this.textBoxPort.Location = new System.Drawing.Point(1096, 44);
            this.textBoxPort.Margin = new System.Windows.Forms.Padding(12);
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(418, 44);
            this.textBoxPort.TabIndex = 16;
            this.textBoxPort.Text = "502";
            this.textBoxPort.Visible = false;
            // 
            // textBoxHost
            // 
            this.textBoxHost.Location = new System.Drawing.Point(372, 44);
            this.textBoxHost.Margin = new System.Windows.Forms.Padding(12);
            this.textBoxHost.Name = "textBoxHost";
            this.textBoxHost.Size = new System.Drawing.Size(472, 44);
            this.textBoxHost.TabIndex = 15;
            this.textBoxHost.Visible = false;
            // 
            // textBox_Address
            // 
            this.textBox_Address.Location = new System.Drawing.Point(372, 317);
            this.textBox_Address.Margin = new System.Windows.Forms.Padding(12);
            this.textBox_Address.Name = "textBox_Address";
            this.textBox_Address.Size = new System.Drawing.Size(468, 44);
            this.textBox_Address.TabIndex = 10;
            // 
            // buttonDiscover
            // 
            this.buttonDiscover.Location = new System.Drawing.Point(42, 421);
            this.buttonDiscover.Margin = new System.Windows.Forms.Padding(12);
            this.buttonDiscover.Name = "buttonDiscover";
            this.buttonDiscover.Size = new System.Drawing.Size(306, 67);
            this.buttonDiscover.TabIndex = 17;
            this.buttonDiscover.Text = "Discover";
            this.buttonDiscover.UseVisualStyleBackColor = true;
            this.buttonDiscover.Click += new System.EventHandler(this.buttonDiscover_Click);
            // 
            // labelHost
            // 
            this.labelHost.AutoSize = true;
            this.labelHost.Location = new System.Drawing.Point(32, 44);
            this.labelHost.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.labelHost.Name = "labelHost";
            this.labelHost.Size = new System.Drawing.Size(210, 37);
            this.labelHost.TabIndex = 14;
            this.labelHost.Text = "Host Address";
            this.labelHost.Visible = false;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(30, 317);
            this.label9.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(135, 37);
            this.label9.TabIndex = 9;
            this.label9.Text = "Address";
            // 
            // comboBox_Parity
            // 
            this.comboBox_Parity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_Parity.FormattingEnabled = true;
            this.comboBox_Parity.Items.AddRange(new object[] {
            "None",
            "Odd",
            "Even",
            "Mark",
            "Space"});
            this.comboBox_Parity.Location = new System.Drawing.Point(372, 163);
            this.comboBox_Parity.Margin = new System.Windows.Forms.Padding(12);
            this.comboBox_Parity.Name = "comboBox_Parity";
            this.comboBox_Parity.Size = new System.Drawing.Size(472, 45);
            this.comboBox_Parity.TabIndex = 8;
            // 
            // labelParity
            // 
            this.labelParity.AutoSize = true;
            this.labelParity.Location = new System.Drawing.Point(30, 163);
            this.labelParity.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.labelParity.Name = "labelParity";
            this.labelParity.Size = new System.Drawing.Size(98, 37);
            this.labelParity.TabIndex = 7;
            this.labelParity.Text = "Parity";
            // 
            // buttonPolling
            // 
            this.buttonPolling.Location = new System.Drawing.Point(1632, 44);
            this.buttonPolling.Margin = new System.Windows.Forms.Padding(12);
            this.buttonPolling.Name = "buttonPolling";
            this.buttonPolling.Size = new System.Drawing.Size(426, 67);
            this.buttonPolling.TabIndex = 6;
            this.buttonPolling.Text = "Start polling";
            this.buttonPolling.UseVisualStyleBackColor = true;
            this.buttonPolling.Click += new System.EventHandler(this.buttonPolling_Click);
            // 
            // comboBox_Port
            // 
            this.comboBox_Port.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_Port.FormattingEnabled = true;
            this.comboBox_Port.Location = new System.Drawing.Point(1096, 44);
            this.comboBox_Port.Margin = new System.Windows.Forms.Padding(12);
            this.comboBox_Port.Name = "comboBox_Port";
            this.comboBox_Port.Size = new System.Drawing.Size(418, 45);
            this.comboBox_Port.TabIndex = 5;
            this.comboBox_Port.SelectedIndexChanged += new System.EventHandler(this.comboBox_Port_SelectedIndexChanged);
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(918, 44);
            this.labelPort.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(76, 37);
            this.labelPort.TabIndex = 4;
            this.labelPort.Text = "Port";
            // 
            // comboBox_Speed
            // 
            this.comboBox_Speed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_Speed.FormattingEnabled = true;
            this.comboBox_Speed.Items.AddRange(new object[] {
            "1200",
            "2400",
            "4800",
            "9600",
            "14400",
            "19200",
            "38400",
            "57600",
            "115200",
            "128000"});
            this.comboBox_Speed.Location = new System.Drawing.Point(368, 44);
            this.comboBox_Speed.Margin = new System.Windows.Forms.Padding(12);
            this.comboBox_Speed.Name = "comboBox_Speed";
            this.comboBox_Speed.Size = new System.Drawing.Size(472, 45);
            this.comboBox_Speed.TabIndex = 3;
            this.comboBox_Speed.SelectedIndexChanged += new System.EventHandler(this.comboBox_Speed_SelectedIndexChanged);
            // 
            // labelBaudrate
            // 
            this.labelBaudrate.AutoSize = true;
            this.labelBaudrate.Location = new System.Drawing.Point(24, 44);
            this.labelBaudrate.Margin = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.labelBaudrate.Name = "labelBaudrate";
            this.labelBaudrate.Size = new System.Drawing.Size(147, 37);
            this.labelBaudrate.TabIndex = 2;
            this.labelBaudrate.Text = "Baudrate";
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageConfig);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabControl.Location = new System.Drawing.Point(0, 69);
            this.tabControl.Margin = new System.Windows.Forms.Padding(12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(2708, 1750);
            this.tabControl.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(2708, 1819);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new System.Windows.Forms.Padding(12);
            this.Name = "Form1";
            this.Text = "TAC Monitor";
            this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.tabPageConfig.ResumeLayout(false);
            this.tabPageConfig.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
