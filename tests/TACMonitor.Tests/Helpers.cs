/*
 * Lets the tests drive real processes and the real form. Board runs BoardStandIn.exe under mono
 * and talks to it over its standard input and output. SerialPair joins two pseudo-terminals
 * through socat. Monitor builds Form1 from a rewritten Config.xml and reaches its private fields
 * and handlers by reflection. Until polls a condition and can pump the WinForms queue between
 * checks. Modal dialogs block the test thread, so OnModal and Later put work on WinForms timers
 * that the dialog's own message loop runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// The board stand-in, the serial pair and Form1's static state are shared: tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TACMonitor.Tests
{
    /// <summary>
    /// The board stand-in in its own process, fed commands on its standard input.
    /// </summary>
    public sealed class Board : IDisposable
    {
        /// <summary>
        /// Each Board takes the next port, starting at 15020. The counter has no lock and relies on
        /// tests running one at a time.
        /// </summary>
        static int s_nNextPort = 15020;
        readonly Process m_process;
        readonly List<string> m_arLines = new List<string>();
        public int Port { get; private set; }

        public Board(string sArguments = null)
        {
            Port = s_nNextPort++;
            // By default the process listens on TCP at Port. Any given sArguments replace that
            // entirely, and Port is then not passed to it.
            m_process = Process.Start(new ProcessStartInfo("mono", Path.Combine(Dir, "BoardStandIn.exe") + " " + (sArguments ?? "--tcp " + Port))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Output arrives on another thread, so lines are added under the list's lock. The null
            // that ends the stream is skipped.
            m_process.OutputDataReceived += (s, e) => { lock (m_arLines) { if (e.Data != null) m_arLines.Add(e.Data); } };
            m_process.BeginOutputReadLine();
            // The process prints "ready" once its listeners are started, so commands sent after
            // this point are not lost.
            Assert.True(WaitFor("ready"), "the board stand-in did not start");
        }

        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public void Send(string sCommand)
        {
            m_process.StandardInput.WriteLine(sCommand);
            // Redirected standard input is buffered, so the command reaches the process only once
            // it is flushed.
            m_process.StandardInput.Flush();
        }

        /// <summary>
        /// Matches a whole line against every line received so far, so a line printed before the
        /// call also counts, e.g. "write 40202 1".
        /// </summary>
        public bool WaitFor(string sLine, int nSeconds = 15)
        {
            return Until(() => { lock (m_arLines) { return m_arLines.Contains(sLine); } }, nSeconds);
        }

        /// <summary>
        /// Checks every 50 ms until nSeconds have passed. pump, when given (e.g.
        /// Application.DoEvents), runs before each check so the UI can make progress.
        /// </summary>
        public static bool Until(Func<bool> condition, int nSeconds = 15, Action pump = null)
        {
            DateTime timeEnd = DateTime.Now.AddSeconds(nSeconds);
            while (DateTime.Now < timeEnd)
            {
                if (pump != null)
                    pump();
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            // One last check after the deadline counts a condition that became true during the
            // final sleep.
            return condition();
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited, which
                // is ignored.
                m_process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            m_process.WaitForExit(5000);
        }
    }

    /// <summary>
    /// A socat pseudo-terminal pair: the PC's end and the board's end.
    /// </summary>
    public sealed class SerialPair : IDisposable
    {
        readonly Process m_process;
        public string PcEnd { get; private set; }
        public string BoardEnd { get; private set; }

        public SerialPair()
        {
            // A fresh folder per pair keeps the socat links of consecutive tests apart.
            string sDir = Path.Combine(Path.GetTempPath(), "tacpty" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            PcEnd = Path.Combine(sDir, "ttyUSB0");
            BoardEnd = Path.Combine(sDir, "board");
            m_process = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", PcEnd, BoardEnd)) { UseShellExecute = false });
            // socat creates the links asynchronously, so this waits up to 10 s for both to exist.
            Assert.True(Board.Until(() => File.Exists(PcEnd) && File.Exists(BoardEnd), 10), "socat made no pair");
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit(5000);
        }
    }

    /// <summary>
    /// Form1 as Program builds it, with Config.xml beside TACMonitor.exe, driven through its own
    /// handlers as its timers and controls call them.
    /// </summary>
    public sealed class Monitor : IDisposable
    {
        public Form1 Form { get; private set; }

        public Monitor(Action<XmlElement> configure = null)
        {
            XmlDocument docConfig = new XmlDocument();
            // Starts from the repository's Config.xml. configure may edit its Config element, and
            // the result is saved beside the test binaries before Form1 is built.
            docConfig.Load(Path.Combine(RepoDir, "TACMonitor", "Config.xml"));
            if (configure != null)
                configure((XmlElement)docConfig.GetElementsByTagName("Config")[0]);
            docConfig.Save(ConfigFile);
            Form = new Form1();
            // Showing the form creates its handle, so its controls and WinForms timers can run.
            Form.Show();
        }

        public static string ConfigFile { get { return Path.Combine(Board.Dir, "Config.xml"); } }

        public static string RepoDir
        {
            get
            {
                string sDir = Board.Dir;
                // Walks up parent folders until TACMonitor.slnx is found. The test binaries must
                // therefore lie somewhere below the repository root.
                while (!File.Exists(Path.Combine(sDir, "TACMonitor.slnx")))
                    sDir = Path.GetDirectoryName(sDir);
                return sDir;
            }
        }

        public T Get<T>(string sField)
        {
            // Finds static and instance fields alike. For a static field, the Form argument to
            // GetValue is ignored.
            return (T)typeof(Form1).GetField(sField, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public object Call(string sMethod, params object[] arArgs)
        {
            // GetMethod by name alone needs the name to be unique among Form1's methods, or
            // reflection throws on the ambiguity.
            return typeof(Form1).GetMethod(sMethod, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, arArgs);
        }

        /// <summary>
        /// One tick of the polling timer, as its Tick event runs it.
        /// </summary>
        public void Tick()
        {
            // DoEvents first lets pending messages run, such as OnModal and Later timers, before
            // the handler runs with a null sender.
            Application.DoEvents();
            Call("timer_Polling_Tick", null, EventArgs.Empty);
        }

        public bool Polling { get { return Get<bool>("m_bContinue"); } }

        public UserListView List(string sTab)
        {
            TabControl tabControl = Get<TabControl>("tabControl");
            // The tab is found by its caption, and its first control must be a UserListView.
            return (UserListView)tabControl.TabPages.Cast<TabPage>().First(p => p.Text == sTab).Controls[0];
        }

        public string Value(string sTab, string sRegister)
        {
            // The value is the third column of the row whose first column is the register number.
            return List(sTab).Items.Cast<ListViewItem>().First(i => i.Text == sRegister).SubItems[2].Text;
        }

        /// <summary>
        /// Runs an action on the first new form of that type (a dialog: DialogForm, a message box:
        /// MessageBoxForm...) once it is open.
        /// </summary>
        public static void OnModal(string sTypeName, Action<Form> action)
        {
            // Forms already open are recorded first, so an earlier form of the same type is never
            // matched.
            Form[] arOpen = Application.OpenForms.Cast<Form>().ToArray();
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form formModal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !arOpen.Contains(f) && f.Visible && f.GetType().Name == sTypeName);
                if (formModal == null)
                    return;
                // The timer is disposed before the action runs, so the action fires once even if
                // it opens another modal form.
                timer.Dispose();
                action(formModal);
            };
            timer.Start();
        }

        /// <summary>
        /// Puts the Modloader stand-in on PATH, logging to a new file of that name; returns it.
        /// </summary>
        public static string UseModloaderStandIn(string sName)
        {
            string sLog = Path.Combine(Board.Dir, sName);
            File.Delete(sLog);
            Environment.SetEnvironmentVariable("MODLOADER_LOG", sLog);
            // Prepends the repository's stubs folder with the Unix ':' separator. Both variables
            // stay set for the rest of the process and later tests.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoDir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            return sLog;
        }

        /// <summary>
        /// Runs an action once, from the message loop, a little later.
        /// </summary>
        public static void Later(Action action)
        {
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // Disposed on the first tick, so the action runs exactly once, 300 ms after the
                // call, on the UI thread.
                timer.Dispose();
                action();
            };
            timer.Start();
        }

        /// <summary>
        /// The text a message box shows.
        /// </summary>
        public static string MessageText(Form formMessage)
        {
            // Takes the first non-null private string field that differs from the caption, e.g.
            // the message rather than the title.
            return formMessage.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(formMessage)).FirstOrDefault(s => s != null && s != formMessage.Text);
        }

        public void Dispose()
        {
            // Polling is invoked only while m_bContinue is set, before the form is closed and
            // disposed.
            if (Polling)
                Call("Polling");
            Form.Close();
            Form.Dispose();
        }
    }
}
