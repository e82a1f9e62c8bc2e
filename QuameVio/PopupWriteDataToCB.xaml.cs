/*
 * Writes register values kept in a file back to the CB, reads the written ones back, and then
 * waits out a CB reset. Pressing OK parses the file into m_mapDataReadPrev and keeps only the
 * caller's entries that are writable, enabled by their condition and present in the file. It then
 * starts three DispatcherTimers that hand over in a chain: the write timer enables read-back, and
 * a clean read-back starts the reset timer. The index fields and the shared try counter
 * m_nQTryRead carry progress between ticks. When read-back ends, the OK label becomes "OK" so that
 * the next press closes the popup.
 */
using DataTACLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxteTix;
using System.IO;
using System.Reflection;

namespace QuameVio
{
    /// <summary>
    /// Interaction logic for PopupWriteToCB.xaml
    /// </summary>
    public partial class PopupWriteToCB : PopupSet
    {
        /// <summary>
        /// This path comes from the caller. If no file exists there, the file picked in the dialog
        /// replaces it.
        /// </summary>
        string m_sFileSaved = "";
        /// <summary>
        /// Holds the subset of m_listDataSaveOrg that will actually be compared and written. It is
        /// built when OK is pressed.
        /// </summary>
        List<DataLog> m_listDataSave = null;
        List<DataLog> m_listDataSaveOrg = null;
        /// <summary>
        /// Holds the entries whose CB value differed from the file and were written. Read-back
        /// checks only these entries.
        /// </summary>
        List<DataLog> m_listDataWrite = new List<DataLog>();
        /// <summary>
        /// CodeBase is a URI, so this directory string starts with a "file:\" head. The OK handler
        /// strips it before using the path as the dialog folder.
        /// </summary>
        protected string m_sDirApp = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
        DispatcherTimer m_timerDataWrite = new DispatcherTimer();
        DispatcherTimer m_timerDataReadBack = new DispatcherTimer();
        DispatcherTimer m_timerResetCB = new DispatcherTimer();
        /// <summary>
        /// Maps each register number to the value taken from the file. It is both the value to
        /// write and the value read-back expects, and for a register listed twice the first line
        /// wins.
        /// </summary>
        Dictionary<ushort, int> m_mapDataReadPrev = new Dictionary<ushort, int>();
        short m_nIndexDataWrite = 0;
        short m_nIndexDataReadBack = 0;
        short m_nTickResetCB = 0;
        /// <summary>
        /// Counts consecutive failed reads, or mismatches, for the current entry. It is shared by
        /// the write and read-back phases and reset to 0 between them.
        /// </summary>
        int m_nQTryRead = 0;

        /// <summary>
        /// Holds the sum of DELAY_NEXT_WRITE over the entries to write, which scales the progress
        /// bar of step 1.
        /// </summary>
        int m_nTotalTime = 0;
        int m_nCurrentTime = 0;

        public PopupWriteToCB(PopupConfigured popupConfigured, string sFileSaved, List<DataLog> listDataLog)
            : base(popupConfigured)
        {
            InitializeComponent();

            // Log in user language
            if (POPUP_CONFIGURED != null)
            {
                // Title and instruction of the pop-up
                foreach (MessageScreen clMessage in POPUP_CONFIGURED.LIST_MESSAGES)
                {
                    // A message with a condition is used only when the condition evaluates to 1.
                    // When several messages match the same TYPE, the last one applied sets the
                    // text.
                    if (clMessage.CONDITION != "" && dataFunction.ComputeExpression(clMessage.CONDITION, true, 0) != 1)
                    {
                        continue;
                    }

                    if (clMessage.TYPE == "labelTitle")
                        labelTitle.Content = Title = clMessage.TEXT.GetTextTranslated();
                    else if (clMessage.TYPE == "labelInstruction")
                        labelInstruction.Content = clMessage.TEXT.GetTextTranslated();
                }
                // Button of the pop-up
                foreach (ButtonScreen clButton in POPUP_CONFIGURED.LIST_BUTTONS)
                {
                    if (clButton.CONDITION != "" && dataFunction.ComputeExpression(clButton.CONDITION, true, 0) != 1)
                    {
                        continue;
                    }

                    if (clButton.NAME == "labelOK")
                        labelOK.Content = clButton.TEXT.GetTextTranslated();
                    else if (clButton.NAME == "labelCancel")
                        labelCancel.Content = clButton.TEXT.GetTextTranslated();
                }

            }


            m_sFileSaved = sFileSaved;
            m_listDataSaveOrg = listDataLog;

            // Write data to CB
            m_timerDataWrite.IsEnabled = false;
            // All three timers start disabled. Nothing runs until OK is pressed.
            m_timerDataWrite.Tick += timerDataWrite_Tick;

            // Read back that data has been well written
            m_timerDataReadBack.IsEnabled = false;
            // TimeSpan(long) counts 100 ns ticks, so 100 ticks is 10 µs and read-back runs about
            // as often as the dispatcher allows. The reset timer's 100000 ticks come to 10 ms.
            m_timerDataReadBack.Interval = new TimeSpan(100);
            m_timerDataReadBack.Tick += timerDataReadBack_Tick;

            // Reset the CB
            m_timerResetCB.IsEnabled = false;
            m_timerResetCB.Interval = new TimeSpan(1000 * 100);
            m_timerResetCB.Tick += timerResetCB_Tick;


        }
        #region To manage buttons to quit popup
        private void rectCancel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Change background pushbutton
            imageRectCancel.ImageSource = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_two_row_pressed.png"));
        }

        private void rectCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Change background pushbutton
            imageRectCancel.ImageSource = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_two_row.png"));

            Close("labelCancel");
        }

        private void rectOK_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Change background pushbutton
            imageRectOK.ImageSource = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_two_row_pressed.png"));
        }

        private void rectOK_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Change background pushbutton
            imageRectOK.ImageSource = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_two_row.png"));

            // The label text marks the phase. Read-back sets it to "OK", so a press after that
            // closes the popup, while any other text starts the write.
            if (labelOK.Content.ToString() == "OK")
            {
                Close("labelOK");
            }
            else
            {
                // Does nothing if operation of writing/reading data is in progress
                if (m_timerDataWrite.IsEnabled)
                    return;

                // All buttons are hidden while the operation runs. Read-back later brings back
                // only OK and the cross, never Cancel.
                rectOK.Visibility = labelOK.Visibility = rectCancel.Visibility = labelCancel.Visibility = imageCross.Visibility = Visibility.Collapsed;


                // nCode is 2 when the file already exists. Otherwise it takes the dialog's filter
                // index: 1 for .txt and 2 for .CSV.
                short nCode = 2;
                if (!File.Exists(m_sFileSaved))
                {
                    #region Open file dialog
                    if (m_sDirApp.IndexOf("file:\\") == 0)
                    {
                        // Remove "file:\\" prefix
                        m_sDirApp = m_sDirApp.Remove(0, 6);
                    }
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.InitialDirectory = m_sDirApp;
                    openFileDialog.Filter = "text files (*.txt)|*.txt|CSV files (*.CSV)|*.CSV";
                    openFileDialog.FilterIndex = 1;
                    openFileDialog.RestoreDirectory = true;

                    // Cancelling the dialog closes the popup as if Cancel had been pressed.
                    if (openFileDialog.ShowDialog() == false || openFileDialog.FileName == "")
                    {
                        Close("labelCancel");
                        return;
                    }
                    nCode = (short)openFileDialog.FilterIndex;
                    m_sFileSaved = openFileDialog.FileName;
                    #endregion
                }


                #region Open file and get data to write
                StreamReader readerStream = null;
                try
                {
                    readerStream = File.OpenText(m_sFileSaved);

                    // Fields are tab-separated by default. charSepPeriod splits a date-stamp line
                    // at spaces.
                    char[] charSeparator = new char[] { '\t' };
                    char[] charSepPeriod = new char[] { ' ' };
                    char[] charSepPoint = new char[] { '/' };
                    char[] charSepDate = new char[] { ':' };
                    short colValue = 2;

                    // Files of code 2 are read as ';'-separated.
                    if (nCode == 2)
                    {
                        charSeparator[0] = ';';
                        charSepPoint[0] = '.';
                    }

                    string[] arrayDateStamp = null;
                    bool bExistDateStamp = false;
                    // bAfterQT5version is true only for the first line, so codes 1, 3 and 4 run
                    // the header checks once. Code 2 runs them on every line.
                    bool bAfterQT5version = true;
                    bool bQT5version = false;

                    while (readerStream.Peek() >= 0)
                    {
                        string sLine = readerStream.ReadLine();
                        string[] arrayToken = sLine.Split(charSeparator);
                        if (nCode == 2 || bAfterQT5version)  // Only for QT5 version and earlier version than QT5
                        {
                            bAfterQT5version = false;
                            // A header line of exactly two fields marks the file as the two-field
                            // kind.
                            bQT5version |= arrayToken.Length == 2;

                            // Line with date stamp in the 1st line
                            if (sLine.Count(x => x == '.') == 2 && sLine.Count(x => x == ':') >= 1 && sLine.LastIndexOf('.') < sLine.IndexOf(':'))
                            {
                                // A line with exactly two '.', at least one ':', and its last '.'
                                // before its first ':' is taken as a stamp such as "dd.mm.yyyy
                                // hh:mm;". It is split at spaces into date and time parts and is
                                // never parsed as a register.
                                arrayDateStamp = sLine.Trim().Split(charSepPeriod);
                                bExistDateStamp = arrayDateStamp.Length >= 2;
                                if (nCode == 2)
                                {
                                    charSeparator[0] = ';';
                                    charSepPoint[0] = '.';
                                    // Code 3 reads the value from column 1, so a line "120;35"
                                    // writes 35 to register 120.
                                    colValue = 1;
                                    nCode = 3;
                                    bQT5version = true;
                                }

                                if (bExistDateStamp)
                                {
                                    // Drops a trailing ';' from the last stamp part, but only when
                                    // that is the first ';' in the part.
                                    if (arrayDateStamp[arrayDateStamp.Length - 1].IndexOf(';') == arrayDateStamp[arrayDateStamp.Length - 1].Length - 1)
                                        arrayDateStamp[arrayDateStamp.Length - 1] = arrayDateStamp[arrayDateStamp.Length - 1].Substring(0, arrayDateStamp[arrayDateStamp.Length - 1].Length - 1);

                                }

                                continue;   // Do not take first line because it has date and time of registers backup
                            }
                            else if (nCode == 2 && !bQT5version)
                            {
                                // Without any date stamp, the file is QT5
                                nCode = 4;
                                // A code 2 file whose first line is neither a stamp nor two fields
                                // becomes code 4, and that line is skipped.
                                continue;
                            }
                            else if (!bExistDateStamp)
                            {
                                // Until a stamp has been seen, lines are skipped. For code 1 this
                                // applies only to the first line.
                                continue;
                            }
                        }

                        // For two-field files other than code 3, each data line needs at least 5
                        // columns. Column 4 carries that line's own stamp.
                        if ((nCode != 3) && bQT5version)
                        {
                            bAfterQT5version = false;
                            if (arrayToken.Length < 5)
                            {
                                continue;
                            }

                            arrayDateStamp = arrayToken[4].Split(charSepPeriod);    // Date Stamp only, no version number.
                        }
                        ushort nReg = 0;
                        ushort nLength = 1;
                        int nData = 0;

                        try
                        {
                            nReg = (ushort)Convert.ToInt32(arrayToken[0]);
                            // The length is read only for code 1 lines with more than 3 columns.
                            // The value comes from column 2 unless code 3 changed it to column 1.
                            nLength = (nCode == 1 && arrayToken.Length > 3 ? (ushort)Convert.ToInt32(arrayToken[3]) : nLength);
                            // An empty cell gives 0. A line with too few columns throws an
                            // exception other than FormatException, which the outer catch handles
                            // by closing the popup.
                            nData = arrayToken[colValue] == "" ? 0 : Convert.ToInt32(arrayToken[colValue]);
                        }
                        catch (FormatException ex)
                        {
                            // A line that cannot be read is left out, so nothing is written for it
                            MessageBox.Show("The file could not be read: " + ex.Message);
                            continue;
                        }
                        // A register seen again keeps its first value.
                        if (!m_mapDataReadPrev.ContainsKey(nReg))
                            m_mapDataReadPrev.Add(nReg, nData);

                    }
                    readerStream.Close();
                    #endregion
                    #region Compute total time for writing registers process
                    m_listDataSave = new List<DataLog>();
                    foreach (DataLog datalog in m_listDataSaveOrg)
                    {
                        // An entry is kept only if its register is in the file, WRITE is set, and
                        // its condition is empty or evaluates to 1.
                        if (!m_mapDataReadPrev.ContainsKey(datalog.REGISTER) || datalog.WRITE == false ||
                            (datalog.CONDITION != "" && dataFunction.DATA_TAC.ComputeExpression(datalog.CONDITION, true, 0) != 1))
                            continue;

                        // For example, three kept entries with the default delay give a total of
                        // 150.
                        m_nTotalTime += datalog.DELAY_NEXT_WRITE;
                        m_listDataSave.Add(datalog);
                    }
                    #endregion
                    #region Write registers
                    // 10000 ticks is 1 ms, so the first write tick comes almost at once.
                    m_timerDataWrite.Interval = new TimeSpan(10000);
                    m_nCurrentTime = 0;
                    m_timerDataWrite.IsEnabled = true;

                    progressWrite.Visibility = Visibility.Visible;
                    progressWrite.Value = 0;
                    #endregion
                }
                catch (Exception ex)
                {
                    // Any error other than a bad number closes the whole popup with labelCancel.
                    if (readerStream != null)
                        readerStream.Close();
                    Console.WriteLine("The file could not be read:");
                    Console.WriteLine(ex.Message);
                    MessageBox.Show(ex.Message, "The file could not be read!");
                    Close("labelCancel");
                }
            }
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Change pic
            imageCross.Source = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_close_pressed.png"));
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Change pic
            imageCross.Source = new BitmapImage(new Uri("pack://application:,,,/QuameVio;component/Images/btn_close.png"));

            Close("imageCross");
        }
        #endregion

        /// <summary>
        /// Compares and writes the kept entries in order. Entries that already match are passed in
        /// the same tick, and at most one register is written per tick.
        /// </summary>
        void timerDataWrite_Tick(object sender, EventArgs e)
        {
            if (dataFunction.DATA_TAC.m_modbus.IsWriting())
            {
                // While the bus is still writing, the timer stays enabled and retries after 1
                // tick.
                m_timerDataWrite.Interval = new System.TimeSpan(1);
                return;
            }

            // Disabled for the rest of the tick. The end of the tick re-enables it unless the list
            // is done or the reads timed out.
            m_timerDataWrite.IsEnabled = false;
            labelInstruction.Content = string.Format("{0} 1/3 - {1}. {2}", IxteTix.Properties.Resources.ID_STEP, IxteTix.Properties.Resources.DATA_WRITE, IxteTix.Properties.Resources.ID_OPERATION_RUNNING);
            bool bStop = false;
            bool bGoOn = true;
            while (m_nIndexDataWrite < m_listDataSave.Count && bGoOn)
            {
                DataLog datalog = m_listDataSave[m_nIndexDataWrite];
                int nValueRead = 0;
                if (!dataFunction.DATA_TAC.GetRegisterValue(ref nValueRead, datalog.REGISTER, datalog.LENGTH == 2))
                {
                    // A read that keeps failing ends the whole step with a timeout once 2000000
                    // tries are reached; until then the same entry is read again on the next tick.
                    if (++m_nQTryRead > 2000000)
                    {
                        bStop = true;
                        labelInstruction.Content = IxteTix.Properties.Resources.ID_FAILURE_TIMEOUT;
                    }
                    bGoOn = false;
                    continue;
                }
                else
                {
                    m_nQTryRead = 0;
                    // Progress counts the delay of every entry read, whether or not it is written.
                    m_nCurrentTime += datalog.DELAY_NEXT_WRITE;

                    if (nValueRead == m_mapDataReadPrev[datalog.REGISTER])
                    {
                        // Value is already in the CB, nothing to write
                        progressWrite.Visibility = bStop ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                        progressWrite.Value = m_nTotalTime > 0 ? progressWrite.Maximum * m_nCurrentTime / m_nTotalTime : progressWrite.Maximum;
                    }
                    else
                    {
                        m_listDataWrite.Add(datalog);
                        // Writes the value from the file, not the value just read.
                        dataFunction.DATA_TAC.WriteValueToCB(m_mapDataReadPrev[datalog.REGISTER], datalog.REGISTER, datalog.LENGTH == 2);
                        // The next tick waits for this entry's delay in ms: 10000 ticks make 1 ms,
                        // so a delay of 50 gives 500000 ticks, or 50 ms.
                        m_timerDataWrite.Interval = new System.TimeSpan(10000 * datalog.DELAY_NEXT_WRITE);
                        bGoOn = false;
                    }
                }
                m_nIndexDataWrite++;
            }
            // bStop covers both the end of the list and a timeout, so read-back starts in either
            // case.
            bStop |= m_nIndexDataWrite >= m_listDataSave.Count;
            m_timerDataWrite.IsEnabled = !bStop;
            progressWrite.Visibility = bStop ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // With a total of 150 and two entries done, the bar stands at Maximum*100/150, two
            // thirds. An empty total shows it full.
            progressWrite.Value = m_nTotalTime > 0 ? progressWrite.Maximum * m_nCurrentTime / m_nTotalTime : progressWrite.Maximum;
            m_timerDataReadBack.IsEnabled = bStop; // Can fire the timer because the last value is written
            if (bStop)
            {
                // The try counter is cleared so that read-back starts its own count.
                m_nQTryRead = 0;
            }
        }

        /// <summary>
        /// Checks one written register per tick against the file value. The timer is re-enabled
        /// only while that register needs another try or more registers remain.
        /// </summary>
        void timerDataReadBack_Tick(object sender, EventArgs e)
        {
            m_timerDataReadBack.IsEnabled = false;
            labelInstruction.Content = string.Format("{0} 2/3 - {1}", IxteTix.Properties.Resources.ID_STEP, IxteTix.Properties.Resources.ID_READ_BACK_VALUES);

            if (m_nIndexDataReadBack < m_listDataWrite.Count)
            {
                int nValueRead = 0;
                if (!dataFunction.DATA_TAC.GetRegisterValue(ref nValueRead, m_listDataWrite[m_nIndexDataReadBack].REGISTER, m_listDataWrite[m_nIndexDataReadBack].LENGTH == 2))
                {
                    // When the read keeps failing past 2000000 tries, the timer stays off and the
                    // timeout text remains on screen.
                    if (++m_nQTryRead > 2000000)
                        labelInstruction.Content = IxteTix.Properties.Resources.ID_FAILURE_TIMEOUT;
                    else
                        m_timerDataReadBack.IsEnabled = true;
                }
                else
                {
                    // The counter is raised only on a mismatch. After 1000 consecutive mismatching
                    // reads, the register is listed with the expected and read values, and
                    // read-back moves on.
                    if (nValueRead != m_mapDataReadPrev[m_listDataWrite[m_nIndexDataReadBack].REGISTER] && ++m_nQTryRead > 1000)
                    {
                        labelInstruction.Content = IxteTix.Properties.Resources.ID_FAILURE_VALUES_MISMATCH;

                        listReadBackError.Visibility = Visibility.Visible;
                        // The header line goes into the list once, before the first mismatch.
                        if (listReadBackError.Items.Count == 0)
                            listReadBackError.Items.Add(IxteTix.Properties.Resources.ID_FAILURE_VALUES_MISMATCH_LIST);

                        listReadBackError.Items.Add(m_listDataWrite[m_nIndexDataReadBack].REGISTER + "\t" + IxteTix.Properties.Resources.ID_VALUE_EXPECTED + ":" + m_mapDataReadPrev[m_listDataWrite[m_nIndexDataReadBack].REGISTER] + " , " + IxteTix.Properties.Resources.ID_VALUE_READ + ":" + nValueRead);
                    }
                    else if (nValueRead != m_mapDataReadPrev[m_listDataWrite[m_nIndexDataReadBack].REGISTER])
                    {
                        // A mismatch under the limit: the same register is read again on a later tick.
                        m_timerDataReadBack.IsEnabled = true;
                        return;
                    }
                    // The counter is cleared both after a match and after a listed mismatch.
                    m_nQTryRead = 0;

                    m_nIndexDataReadBack++;
                    m_timerDataReadBack.IsEnabled = (m_nIndexDataReadBack < m_listDataWrite.Count);
                }
            }

            // If timer is fired, do not display button OK/Cancel
            rectOK.Visibility = labelOK.Visibility = imageCross.Visibility = m_timerDataReadBack.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            // OK and the cross show only while the read-back timer is off, that is when it has
            // finished or timed out. Setting the label to "OK" makes the next press close the
            // popup.
            labelOK.Content = "OK";
            progressWrite.Visibility = !m_timerDataReadBack.IsEnabled ? Visibility.Collapsed : Visibility.Visible;

            // Progress is the share of written registers checked so far. When nothing was written,
            // the bar shows full.
            progressWrite.Value = m_listDataWrite.Count > 0 ? progressWrite.Maximum * m_nIndexDataReadBack / m_listDataWrite.Count : progressWrite.Maximum;
            // The reset step starts only when every written register was checked and no mismatch
            // was listed. Otherwise OK stays available and the CB is not reset.
            if (m_nIndexDataReadBack >= m_listDataWrite.Count && listReadBackError.Items.Count == 0)
            {
                listReadBackError.Visibility = Visibility.Visible;
                listReadBackError.Items.Add(IxteTix.Properties.Resources.ID_OPERATION_SUCCESSFUL);
                rectOK.Visibility = labelOK.Visibility = imageCross.Visibility = Visibility.Collapsed;


                progressWrite.Visibility = Visibility.Visible;
                progressWrite.Value = 0;


                // No write, don't request CB reset.
                if (m_listDataWrite.Count > 0)
                    dataFunction.DATA_TAC.DoReset();

                // Starting the counter at 500 makes the first reset tick end the wait at once when
                // nothing was written.
                m_nTickResetCB = (short)(m_listDataWrite.Count > 0 ? 0 : 500);
                m_timerResetCB.IsEnabled = true;
                labelInstruction.Content = string.Format("{0} 3/3 - {1}", IxteTix.Properties.Resources.ID_STEP, IxteTix.Properties.Resources.ID_RESET_CB);
            }


        }
        void timerResetCB_Tick(object sender, EventArgs e)
        {
            // 500 ticks at the 10 ms interval come to about 5 s after DoReset. The bar shows
            // Maximum*n/500, so after 250 ticks it is half full.
            m_timerResetCB.IsEnabled = ++m_nTickResetCB < 500;
            rectOK.Visibility = labelOK.Visibility = imageCross.Visibility = m_timerResetCB.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            progressWrite.Visibility = !m_timerResetCB.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            progressWrite.Value = progressWrite.Maximum * m_nTickResetCB / 500;
            // The step 3 text stays until the wait ends, and then the end message replaces it.
            labelInstruction.Content = m_timerResetCB.IsEnabled ? labelInstruction.Content : IxteTix.Properties.Resources.ID_OPERATION_END;
        }
    }

}
