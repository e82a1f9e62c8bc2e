/*
 * Lets the user pick a firmware zip for the connected board, unpacks it into a TempTACMonitor
 * folder next to the program, and runs the packed Modloader.exe over the serial link to flash it.
 * The constructor shows board type, current software, serial number and hardware version, then
 * derives the highest allowed software version from VHmin_<CID>.txt. A click only extracts the zip
 * and starts the timer. The tick then refreshes both tables from the zip when they are newer,
 * finds the images, refuses versions above the limit, and waits for Modloader before closing.
 * m_sVH and m_sVSmax carry results between these steps.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace TACMonitor
{
    public class FormUpgrade : Form
    {
        /// <summary>
        /// CodeBase yields a URI, so this directory still carries a "file:" prefix that the
        /// constructor strips before any path is built from it.
        /// </summary>
        protected string m_sDirApp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
        protected string m_sUnzippedFolder = "";
        protected string m_sComPort = "";
        protected string m_sBaudrate = "";
        /// <summary>
        /// Modbus address passed on to Modloader; it is 1 until the constructor sets it.
        /// </summary>
        protected Int16 m_nModbusAddress = 1;
        protected int m_nVH = 0;
        /// <summary>
        /// Hardware version read from the serial-number table; "999.999" marks it unknown and,
        /// being numerically large, sets no limit in LookForVSmax.
        /// </summary>
        protected string m_sVH = "999.999";
        protected string m_sVSmax = "9.99.99.9999";
        protected int m_nCID = 0;
       

        IContainer components;
        Label label1;
        TextBox textBoxCB;
        TextBox textBoxOldVS;
        Label label2;
        Button buttonUpgrade;
        TextBox textBoxSN;
        Label label5;
        System.Windows.Forms.Timer timerCheckUnzippedFiles;
        StatusStrip statusStripInfo0;
        ToolStripStatusLabel toolStripStatusLabel3;
        TextBox textBoxVH;
        Label label3;
        TextBox textBoxVSmax;

        public FormUpgrade(string sComPort, string sBaudrate, Int16 nModbusAddress, Int16 nCID, Int16 nVerMaj, Int16 nVerMin, Int16 nVerRev, Int16 nVerBuild, ushort nSN1, ushort nSN2, ushort nSN3, ushort nSN4)
        {
            m_sComPort = sComPort;
            m_sBaudrate = sBaudrate;
            m_nModbusAddress = nModbusAddress;
            m_nCID = nCID;
            InitializeComponent();
            // Strips the scheme prefix in whichever slash form GetDirectoryName left it, so the
            // paths built below are local folders.
            if (m_sDirApp.IndexOf("file:\\") == 0)
                m_sDirApp = m_sDirApp.Remove(0, 6);
            else if (m_sDirApp.IndexOf("file:/") == 0)
                m_sDirApp = m_sDirApp.Remove(0, 5);
            m_sUnzippedFolder = m_sDirApp + "\\TempTACMonitor";

            // Known CIDs get a type label in front of the number; any other CID shows the number
            // alone.
            string sType = "";
            if (nCID == 26000)
                sType = "CB4 TAC5 DG";
            else if (nCID == 26001)
                sType = "CB4 TAC5 DT";
            else if (nCID == 26002)
                sType = "CB2 TAC5 DM";
            else if (nCID == 26004)
                sType = "CB2 TAC5 SC";
            else if (nCID == 26005)
                sType = "CB2 TAC5 DR";
            else if (nCID == 26006)
                sType = "CB4 TAC6";
            if (sType.Length > 0)
                textBoxCB.Text = string.Format("{0} - {1}", sType, nCID);
            else
                textBoxCB.Text = string.Format("{0}", nCID);

            textBoxOldVS.Text = string.Format("{0}.{1}.{2}.{3}", nVerMaj, nVerMin, nVerRev, nVerBuild);
            textBoxSN.Text = GetSerialNumberFromRegisters(nSN1, nSN2, nSN3, nSN4);
            // Returns the "999.999" sentinel when the table is absent or lacks this serial, which
            // the box shows as "--.--".
            m_sVH = LookForVH(m_sDirApp + "\\Shipped_Serial_Numbers.csv", textBoxSN.Text);
            if (m_sVH == "999.999")
                textBoxVH.Text = "--.--";
            else
                textBoxVH.Text = m_sVH;
            // For other boards the limit comes from this CID's VHmin table; "9.9.9.9999" is the
            // no-limit answer and leaves the warning empty.
            if (m_nCID == 26006) // TAC6 is immune to this limitation
                m_sVSmax = "9.9.9.9999";
            else
            {
                m_sVSmax = LookForVSmax(string.Format("{0}\\VHmin_{1}.txt", m_sDirApp, m_nCID), m_sVH);
            }
            if (m_sVSmax == "9.9.9.9999")
                textBoxVSmax.Text = "";
            else
                textBoxVSmax.Text = string.Format("Attention, the board can be updated to max v{0}", m_sVSmax);
        }

        public static string GetSerialNumberFromRegisters(ushort nSN1, ushort nSN2, ushort nSN3, ushort nSN4)
        {
            // Each register is split into two bytes written as two hex digits, and the 16-digit
            // string is then reversed character by character. Example: registers 0x1234, 0x5678,
            // 0, 0 give "1234567800000000", reversed to "0000000087654321".
            char[] arr = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", nSN1 >> 8, nSN1 & 0xFF, nSN2 >> 8, nSN2 & 0xFF, nSN3 >> 8, nSN3 & 0xFF, nSN4 >> 8, nSN4 & 0xFF).ToCharArray();
            Array.Reverse(arr);
            string sSN = new string(arr);
            // Leading zeros are dropped but one character always stays, so all-zero registers
            // yield "0"; the example becomes "87654321".
            while (sSN.Length > 1 && sSN[0] == '0')
                sSN = sSN.Substring(1);
            // Cuts at the first 'F' found after position 0; an 'F' only at position 0 leaves the
            // string whole.
            if (sSN.IndexOf('F') > 0)
                sSN = sSN.Substring(0, sSN.IndexOf('F'));
            return sSN;
        }

        private void buttonUpgrade_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = m_sDirApp;
            dlg.Filter = "zip files (*.zip)|*.zip";
            dlg.FilterIndex = 2;
            dlg.RestoreDirectory = true;
            // Only a confirmed, non-empty choice continues; cancelling leaves the temp folder and
            // the timer untouched.
            if (dlg.ShowDialog() == DialogResult.OK && dlg.FileName != "")
            {
                // deletion first
                try
                {
                    // Clears the previous extraction, since ExtractToDirectory throws on files
                    // that already exist; deletion can still be pending when Delete returns, hence
                    // the poll until the folder is gone.
                    Directory.Delete(m_sUnzippedFolder, true);
                    while(Directory.Exists(m_sUnzippedFolder))
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    // A folder still there (a file of an earlier run locked) cannot take the zip
                    if (Directory.Exists(m_sUnzippedFolder))
                    {
                        // Only reached while the folder remains; on a first run Delete throws for
                        // the missing folder, and the code falls through to extraction.
                        MessageBox.Show(ex.Message);
                        return;
                    }
                }
                // Extraction is complete before the next line. Disabling the button blocks a
                // second zip while the timer handles this one, and the tick enables it again.
                ZipFile.ExtractToDirectory(dlg.FileName, m_sUnzippedFolder);
                buttonUpgrade.Enabled = false;
                timerCheckUnzippedFiles.Enabled = true;
            }
        }

        private void FormUpgrade_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// In practice this runs once per extraction, because every branch that finds files turns
        /// the timer off and an empty image list does too. The two tables are refreshed first so
        /// that m_sVSmax is current when the version check below uses it.
        /// </summary>
        private void timerCheckUnzippedFiles_Tick(object sender, EventArgs e)
        {
            // look if file Shipped_Serial_Numbers.csv is present in folder, just in case we want to update it
            if (File.Exists(m_sUnzippedFolder + "\\Shipped_Serial_Numbers.csv"))
            {
                timerCheckUnzippedFiles.Enabled = false;
                buttonUpgrade.Enabled = true;
                FileInfo fi1 = new FileInfo(m_sUnzippedFolder + "\\Shipped_Serial_Numbers.csv");
                FileInfo fi2 = new FileInfo(m_sDirApp + "\\Shipped_Serial_Numbers.csv");
                if (!fi2.Exists || fi1.LastWriteTime > fi2.LastWriteTime) // vérifie si le fichier a bien été modifié
                {
                    // Overwrites the local table, then recomputes the hardware version and the
                    // limit from it so both boxes and m_sVSmax follow.
                    fi1.CopyTo(fi2.FullName, true);
                    m_sVH = LookForVH(m_sDirApp + "\\Shipped_Serial_Numbers.csv", textBoxSN.Text);
                    if (m_sVH == "999.999")
                        textBoxVH.Text = "--.--";
                    else
                        textBoxVH.Text = m_sVH;
                    // The highest version follows the new hardware version
                    m_sVSmax = LookForVSmax(string.Format("{0}\\VHmin_{1}.txt", m_sDirApp, m_nCID), m_sVH);
                    textBoxVSmax.Text = m_sVSmax == "9.9.9.9999" ? "" : string.Format("Attention, the board can be updated to max v{0}", m_sVSmax);
                }
            }

            // same to get latest version of file VHmin_{0}.txt
            if (File.Exists(string.Format("{0}\\VHmin_{1}.txt", m_sUnzippedFolder, m_nCID)))
            {
                timerCheckUnzippedFiles.Enabled = false;
                buttonUpgrade.Enabled = true;
                FileInfo fi1 = new FileInfo(string.Format("{0}\\VHmin_{1}.txt", m_sUnzippedFolder, m_nCID));
                FileInfo fi2 = new FileInfo(string.Format("{0}\\VHmin_{1}.txt", m_sDirApp, m_nCID));
                if (!fi2.Exists || fi1.LastWriteTime > fi2.LastWriteTime) // vérifie si le fichier a bien été modifié
                {
                    // Only the limit depends on this table; m_sVH stays as read from the
                    // serial-number table.
                    fi1.CopyTo(fi2.FullName, true);
                    m_sVSmax = LookForVSmax(string.Format("{0}\\VHmin_{1}.txt", m_sDirApp, m_nCID), m_sVH);
                    if (m_sVSmax == "9.9.9.9999")
                        textBoxVSmax.Text = "";
                    else
                        textBoxVSmax.Text = string.Format("Attention, the board can be updated to max v{0}", m_sVSmax);
                }
            }

            // CID 26006 looks for .s19 images, other boards for .mot; the loop stops once both an
            // app and an xEEPROM image are found.
            string[] list = Directory.GetFiles(m_sUnzippedFolder, m_nCID == 26006? "*.s19": "*.mot");
            string sApp = "";
            string sxEEPROM = "";
            string sVS = "";
            for (Int16 i = 0; (i < list.Length) && (sApp.Length == 0 || sxEEPROM.Length == 0); i++)
            {
                string s = list[i].ToLower();
                if (s.Contains("_app_"))
                {
                    sApp = Path.GetFileName(s);
                    sVS = sApp.Substring(0, sApp.LastIndexOf('.'));
                    sVS = sVS.Substring(sApp.IndexOf('v') + 1);
                }
                else if (s.Contains("_xeeprom_"))
                {
                    sxEEPROM = Path.GetFileName(s);
                }
                else if (s.Contains("iprog-28tac6") && (m_nCID == 26006))
                {
                    // For CID 26006 a file named iprog-28tac6 serves as the app image; no version
                    // is parsed from it, so sVS may stay empty.
                    sApp = Path.GetFileName(s);
                }
                timerCheckUnzippedFiles.Enabled = false;
                buttonUpgrade.Enabled = true;
            }
            // A zip with none of these files gives nothing more to wait for
            if (list.Length == 0)
            {
                timerCheckUnzippedFiles.Enabled = false;
                buttonUpgrade.Enabled = true;
            }

            // Security
            if ((m_nCID != 26006) && GetNumVS(m_sVSmax) < GetNumVS(sVS)) // security, as the new version is not yet supported by hardware!
            {
                if (GetNumVS(textBoxOldVS.Text) <= GetNumVS(m_sVSmax) + 1)
                {
                    MessageBox.Show("Operation refused: attempting to upgrade to a software version too high and not supported by the hardware!");
                    return;
                }
            }

            string sApplicationToUse = "Modloader";
            // Flashing needs an app image, an xEEPROM image unless the CID is 26006, and
            // Modloader.exe inside the zip; otherwise the tick ends without action.
            if ((sApp.Length > 0) && ((sxEEPROM.Length > 0) || (m_nCID == 26006)))
            {
                if (File.Exists(m_sUnzippedFolder + string.Format("\\{0}.exe", sApplicationToUse)))
                {
                    timerCheckUnzippedFiles.Enabled = false;
                    statusStripInfo0.Items[0].Text = "Please wait, trying to upgrade";
                    if (sVS != "")
                        statusStripInfo0.Items[0].Text += string.Format(" to {0}", sVS);
                    statusStripInfo0.Items[0].Text += "...";
                    Process process = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WorkingDirectory = m_sUnzippedFolder;
                    startInfo.FileName = sApplicationToUse;
                    // Passes port, baud rate and Modbus address, then -p with the app file and,
                    // for boards other than 26006, -x with the xEEPROM file. The names are the
                    // lower-cased ones from the scan, resolved against the temp folder as the
                    // working directory.
                    if (m_nCID != 26006)
                        startInfo.Arguments = string.Format(" serial {0} {1} {2} -p {3} -x {4}", m_sComPort, m_sBaudrate, m_nModbusAddress, sApp, sxEEPROM);
                    else
                        startInfo.Arguments = string.Format(" serial {0} {1} {2} -p {3}", m_sComPort, m_sBaudrate, m_nModbusAddress, sApp);
                    process.StartInfo = startInfo;
                    process.Start();
                    // The window keeps painting while Modloader runs
                    buttonUpgrade.Enabled = false;
                    // Polls every 100 ms and pumps messages so the form keeps repainting while the
                    // UI thread waits; the form closes once Modloader exits, whatever its exit
                    // code.
                    while (!process.WaitForExit(100))
                    {
                        Application.DoEvents();
                    }
                    this.Close();
                }
            }

        }

        /// <summary>
        /// Reads a tab-separated table whose header row names the columns, with "sn_edna_format"
        /// for the serial and "HW_version" for the hardware in any order. It returns the hardware
        /// cell of the first row whose trimmed serial cell equals sSN. If a row only contains sSN
        /// elsewhere, it returns "1.0". It returns "999.999" when the file, either column, or any
        /// such row is missing.
        /// </summary>
        string LookForVH(string sFileSN, string sSN)
        {
            // Not copied yet: the hardware version is unknown
            if (!File.Exists(sFileSN))
                return "999.999";
            StreamReader sr = new StreamReader(sFileSN);
            string sLine = "";
            string sVH = "";
            string[] sFields = sr.ReadLine().Split('\t'); // Verif format
            short iFieldSN = -1;
            short iFieldVH = -1;
            for (short i = 0; (i < sFields.Length) && 
                ((iFieldSN < 0) || (iFieldVH < 0)); i++)
            {
                if (sFields[i] == "sn_edna_format")
                    iFieldSN = i;
                else if (sFields[i] == "HW_version")
                    iFieldVH = i;
            }
            // Rows are read only when both columns were found at different positions; the Contains
            // test filters lines before they are split.
            while (iFieldSN >= 0 && iFieldVH >= 0 && iFieldSN != iFieldVH && (sLine = sr.ReadLine()) != null)
            {
                if(sLine.Contains(sSN))
                {
                    string[] sLineFields = sLine.Split('\t'); // Verif format
                    if (iFieldSN < sLineFields.Length && sLineFields[iFieldSN].Trim() == sSN && iFieldVH < sLineFields.Length)
                    {
                        sVH = sLineFields[iFieldVH];
                        break;
                    }
                    else if (sVH.Length == 0)
                        sVH = "1.0";
                }
            }
            if (sVH.Length == 0)
                sVH = "999.999";
            sr.Close();
            return sVH;
        }

        /// <summary>
        /// Walks the VHmin rows top to bottom and stops at the first whose VHmin is above the
        /// board's hardware version. The result is that row's VS lowered by one build step, the
        /// last version still allowed, so row order decides which limit applies. With no such row,
        /// no file or no header columns, "9.9.9.9999" means no limit.
        /// </summary>
        string LookForVSmax(string sFileVHmin, string sVH)
        {
            // Not copied yet: no limit is known
            if (!File.Exists(sFileVHmin))
                return "9.9.9.9999";
            StreamReader sr = new StreamReader(sFileVHmin);
            string sLine = "";
            string sVSmax = "9.9.9.9999";
            string[] sFields = sr.ReadLine().Split('\t'); // Verif format
            short iFieldVS = -1;
            short iFieldVH = -1;
            for (short i = 0; (i < sFields.Length) &&
                ((iFieldVS < 0) || (iFieldVH < 0)); i++)
            {
                if (sFields[i] == "VS")
                    iFieldVS = i;
                else if (sFields[i] == "VHmin")
                    iFieldVH = i;
            }
            while (iFieldVS >= 0 && iFieldVH >= 0 && iFieldVS != iFieldVH && (sLine = sr.ReadLine()) != null)
            {
                string[] sLineFields = sLine.Split('\t'); // Verif format
                if (iFieldVS < sLineFields.Length && iFieldVH < sLineFields.Length)
                {
                    string sVHmin = sLineFields[iFieldVH];
                    if (GetNumVH(sVH) < GetNumVH(sVHmin))// Software not compatible with Hardware
                    {
                        sVSmax = GetNumVS(GetNumVS(sLineFields[iFieldVS]) - 1);
                        break;
                    }
                }
            }
            sr.Close();
            return sVSmax;
        }
        /// <summary>
        /// Packs major.minor into major*1000 + minor, so "1.2" gives 1002; a string without exactly
        /// one dot gives 0. Ordering is correct while the minor part stays below 1000.
        /// </summary>
        int GetNumVH(string sVH)
        {
            // format x.x
            string[] s = sVH.Split('.');
            if (s.Length != 2)
                return 0;
            int iVHmaj = Convert.ToInt32(s[0]);
            int iVHmin = Convert.ToInt32(s[1]);
            return iVHmaj * 1000 + iVHmin;
        }
        /// <summary>
        /// Packs four parts into major*10^8 + minor*10^6 + revision*10^4 + build. The result orders
        /// correctly while minor and revision stay below 100 and build below 10000, and
        /// "9.9.9.9999" gives 909099999. Anything without four dot-separated parts gives 0.
        /// </summary>
        int GetNumVS(string sVS)
        {
            // format x.x.x.x
            string[] s = sVS.Split('.');
            if (s.Length != 4)
                return 0;
            int iVSmaj = Convert.ToInt32(s[0]);
            int iVSmin = Convert.ToInt32(s[1]);
            int iVSrev = Convert.ToInt32(s[2]);
            int iVSbuild = Convert.ToInt32(s[3]);
            return iVSmaj * 100 * 100 * 10000 + iVSmin * 100 * 10000 + iVSrev * 10000 + iVSbuild;
        }
        /// <summary>
        /// Reverses the packing by dividing each part off and subtracting it. 200999999 gives major
        /// 2 and leaves 999999, then minor 0, revision 99 and build 9999, i.e. "2.0.99.9999".
        /// </summary>
        string GetNumVS(int nVS)
        {
            // format x.x.x.x
            int nMaj = nVS / 100 / 100 / 10000;
            nVS -= nMaj * 100 * 100 * 10000;
            int nMin = nVS / 100 / 10000;
            nVS -= nMin * 100 * 10000;
            int nRev = nVS / 10000;
            nVS -= nRev * 10000;
            int nBuild = nVS;
            return string.Format("{0}.{1}.{2}.{3}", nMaj, nMin, nRev, nBuild);
        }

        
        /// <summary>
        /// Disposing the components container also disposes the timer created inside it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer gets no Interval here, so it ticks at the WinForms default and stays disabled
        /// until an extraction enables it.
        /// </summary>
        void InitializeComponent()
        {
            components = new Container();
            label1 = new Label();
            textBoxCB = new TextBox();
            textBoxOldVS = new TextBox();
            label2 = new Label();
            buttonUpgrade = new Button();
            textBoxSN = new TextBox();
            label5 = new Label();
            timerCheckUnzippedFiles = new System.Windows.Forms.Timer(components);
            statusStripInfo0 = new StatusStrip();
            toolStripStatusLabel3 = new ToolStripStatusLabel();
            textBoxVH = new TextBox();
            label3 = new Label();
            textBoxVSmax = new TextBox();
            statusStripInfo0.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(9, 8);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new Size(100, 13);
            label1.TabIndex = 0;
            label1.Text = "Control board Type:";
            // 
            // textBoxCB
            // 
            textBoxCB.BorderStyle = BorderStyle.None;
            textBoxCB.Location = new Point(113, 8);
            textBoxCB.Margin = new Padding(2);
            textBoxCB.Name = "textBoxCB";
            textBoxCB.ReadOnly = true;
            textBoxCB.Size = new Size(155, 13);
            textBoxCB.TabIndex = 1;
            textBoxCB.TabStop = false;
            // 
            // textBoxOldVS
            // 
            textBoxOldVS.BorderStyle = BorderStyle.None;
            textBoxOldVS.Location = new Point(137, 33);
            textBoxOldVS.Margin = new Padding(2);
            textBoxOldVS.Name = "textBoxOldVS";
            textBoxOldVS.ReadOnly = true;
            textBoxOldVS.Size = new Size(67, 13);
            textBoxOldVS.TabIndex = 3;
            textBoxOldVS.TabStop = false;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(9, 34);
            label2.Margin = new Padding(2, 0, 2, 0);
            label2.Name = "label2";
            label2.Size = new Size(126, 13);
            label2.TabIndex = 2;
            label2.Text = "Current Software version:";
            // 
            // buttonUpgrade
            // 
            buttonUpgrade.Location = new Point(397, 28);
            buttonUpgrade.Margin = new Padding(2);
            buttonUpgrade.Name = "buttonUpgrade";
            buttonUpgrade.Size = new Size(69, 23);
            buttonUpgrade.TabIndex = 9;
            buttonUpgrade.Text = "Upgrade";
            buttonUpgrade.UseVisualStyleBackColor = true;
            buttonUpgrade.Click += new EventHandler(buttonUpgrade_Click);
            // 
            // textBoxSN
            // 
            textBoxSN.BorderStyle = BorderStyle.None;
            textBoxSN.Location = new Point(365, 8);
            textBoxSN.Margin = new Padding(2);
            textBoxSN.Name = "textBoxSN";
            textBoxSN.ReadOnly = true;
            textBoxSN.Size = new Size(101, 13);
            textBoxSN.TabIndex = 11;
            textBoxSN.TabStop = false;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(286, 8);
            label5.Margin = new Padding(2, 0, 2, 0);
            label5.Name = "label5";
            label5.Size = new Size(76, 13);
            label5.TabIndex = 10;
            label5.Text = "Serial Number:";
            // 
            // timerCheckUnzippedFiles
            // 
            timerCheckUnzippedFiles.Tick += new EventHandler(timerCheckUnzippedFiles_Tick);
            // 
            // statusStripInfo0
            // 
            statusStripInfo0.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel3 });
            statusStripInfo0.Location = new Point(0, 82);
            statusStripInfo0.Name = "statusStripInfo0";
            statusStripInfo0.Size = new Size(482, 22);
            statusStripInfo0.TabIndex = 13;
            statusStripInfo0.Text = "statusStrip1";
            // 
            // toolStripStatusLabel3
            // 
            toolStripStatusLabel3.Name = "toolStripStatusLabel3";
            toolStripStatusLabel3.Size = new Size(0, 17);
            // 
            // textBoxVH
            // 
            textBoxVH.BorderStyle = BorderStyle.None;
            textBoxVH.Location = new Point(308, 33);
            textBoxVH.Margin = new Padding(2);
            textBoxVH.Name = "textBoxVH";
            textBoxVH.ReadOnly = true;
            textBoxVH.Size = new Size(67, 13);
            textBoxVH.TabIndex = 15;
            textBoxVH.TabStop = false;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(211, 34);
            label3.Margin = new Padding(2, 0, 2, 0);
            label3.Name = "label3";
            label3.Size = new Size(93, 13);
            label3.TabIndex = 14;
            label3.Text = "Hardware version:";
            // 
            // textBoxVSmax
            // 
            textBoxVSmax.BorderStyle = BorderStyle.None;
            textBoxVSmax.Location = new Point(12, 57);
            textBoxVSmax.Name = "textBoxVSmax";
            textBoxVSmax.ReadOnly = true;
            textBoxVSmax.Size = new Size(454, 13);
            textBoxVSmax.TabIndex = 16;
            // 
            // FormUpgrade
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(482, 104);
            Controls.Add(textBoxVSmax);
            Controls.Add(textBoxVH);
            Controls.Add(label3);
            Controls.Add(statusStripInfo0);
            Controls.Add(textBoxSN);
            Controls.Add(label5);
            Controls.Add(buttonUpgrade);
            Controls.Add(textBoxOldVS);
            Controls.Add(label2);
            Controls.Add(textBoxCB);
            Controls.Add(label1);
            Margin = new Padding(2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormUpgrade";
            ShowIcon = false;
            Text = "Upgrade";
            TopMost = true;
            Load += new EventHandler(FormUpgrade_Load);
            statusStripInfo0.ResumeLayout(false);
            statusStripInfo0.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }

}
