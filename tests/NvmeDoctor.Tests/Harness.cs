using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NvmeDoctor.Tests
{
    // Window tests share one UI thread (Mono's WinForms wants one), so they run one at a time.
    [CollectionDefinition("window", DisableParallelization = true)]
    public class WindowCollection { }

    /// <summary>
    /// A fresh stand-in host folder and the program's window on it, joined as Program.Main joins
    /// them, with Quiet set. Private members are reached by reflection, as a user reaches them by
    /// clicking.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        static Control pump;
        public readonly string Host;
        public MainForm Form;

        public Ui()
        {
            if (pump == null)
            {
                // Under Mono without a sound device each finished task's system sound holds a pool
                // thread for good, which soon starves the health reads and the worker; ALSA's null
                // device takes the sound instead.
                string alsa = Path.Combine(Path.GetTempPath(), "nvd-alsa-null.conf");
                File.WriteAllText(alsa, "pcm.!default { type null }\n");
                Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", alsa);
                var ready = new ManualResetEvent(false);
                var t = new Thread(delegate ()
                {
                    pump = new Control();
                    pump.CreateControl();
                    var h = pump.Handle;
                    ready.Set();
                    Application.Run();
                });
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.WaitOne();
            }
            Host = Path.Combine(Path.GetTempPath(), "nvd-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Host);
            Environment.SetEnvironmentVariable("STANDIN_HOST", Host);
            string tools = Path.GetFullPath(Path.Combine(Repo, "stubs", "bin"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.StartsWith(tools)) Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
            MainForm.Quiet = true;
        }

        public static string Repo
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>Plugs in disk n: its ini lines and a sparse image of the given size (none when negative).</summary>
        public void Disk(int n, long size, params string[] ini)
        {
            if (size >= 0) using (var f = File.Create(Path.Combine(Host, "disk" + n + ".img"))) f.SetLength(size);
            File.WriteAllLines(Path.Combine(Host, "disk" + n + ".ini"), ini);
        }

        public string Img(int n) { return Path.Combine(Host, "disk" + n + ".img"); }

        public T On<T>(Func<T> f) { return (T)pump.Invoke(f); }
        public void On(MethodInvoker f) { pump.Invoke(f); }

        public object Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public object Call(string name, params object[] args)
        {
            return On(delegate { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args); });
        }

        /// <summary>Opens the window and waits for its first listing and health read.</summary>
        public void Open()
        {
            On(delegate { Form = new MainForm(); Form.Show(); });
            Until(delegate { return Log.Contains("Found ") && !(bool)Field("healthBusy"); });
            Thread.Sleep(300);   // the health rows are posted to the UI thread last
        }

        public string Log { get { return On(delegate { return ((RichTextBox)Field("log")).Text; }); } }

        public string Cell(int disk, int col)
        {
            return On(delegate
            {
                foreach (ListViewItem it in ((ListView)Field("list")).Items)
                    if ((int)it.Tag == disk) return it.SubItems[col].Text;
                return null;
            });
        }

        public void Select(params int[] disks)
        {
            On(delegate
            {
                foreach (ListViewItem it in ((ListView)Field("list")).Items) it.Selected = Array.IndexOf(disks, (int)it.Tag) >= 0;
            });
        }

        public void Click(string button) { On(delegate { ((Button)Field(button)).PerformClick(); }); }

        /// <summary>Clicks a button that starts a task and returns the log that the task wrote.</summary>
        public string Press(string button)
        {
            int start = Log.Length;
            Click(button);
            return Wait(start);
        }

        /// <summary>Hands a job to the worker as its button does after the licence check, and waits for it.</summary>
        public string Run(Mode mode, int disk, Action<WorkArgs> set = null) { return Wait(Begin(mode, disk, set)); }

        /// <summary>Starts a job as Run does; returns where its log begins.</summary>
        public int Begin(Mode mode, int disk, Action<WorkArgs> set = null)
        {
            var a = new WorkArgs();
            a.Mode = mode;
            a.Disks.Add(disk);
            var d = On(delegate { return ((List<DiskItem>)Field("disks")).Find(delegate (DiskItem x) { return x.Number == disk; }); });
            if (d != null) { a.ConfirmModel = d.Model; a.ConfirmSize = d.Size; }
            if (set != null) set(a);
            int start = Log.Length;
            On(delegate
            {
                typeof(MainForm).GetMethod("SetBusy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { true });
                ((System.ComponentModel.BackgroundWorker)Field("worker")).RunWorkerAsync(a);
            });
            return start;
        }

        /// <summary>Waits until the running task has ended and returns the log it wrote.</summary>
        public string Wait(int start)
        {
            Thread.Sleep(200);
            Until(delegate { return !On(delegate { return ((System.ComponentModel.BackgroundWorker)Field("worker")).IsBusy; }); });
            return Log.Substring(start);
        }

        /// <summary>Answers the next message box (or other modal dialog of that type) with r; the result tells whether it came.</summary>
        public Func<bool> Answer(DialogResult r, string type = "MessageBox")
        {
            bool done = false;
            On(delegate
            {
                var t = new System.Windows.Forms.Timer { Interval = 200 };
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                        if (f.GetType().FullName.Contains(type) && f.Visible) { t.Stop(); f.DialogResult = r; done = true; return; }
                };
                t.Start();
            });
            return delegate { return done; };
        }

        public static void Until(Func<bool> ok, int seconds = 120)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!ok())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (Form != null) On(delegate { Form.Close(); Form.Dispose(); });
            try { Directory.Delete(Host, true); } catch { }
        }
    }
}
