using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// Starts the program once per test run through Program.Main on its own STA thread, the way it
    /// starts on its own, and gives the tests its window.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the first folder that contains "stubs".
        /// </summary>
        public static readonly string Repo = FindRepo();
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// Every process `StartStandIn` has started, locked both when one is added and when
        /// `Dispose` reads the list.
        /// </summary>
        private static readonly List<Process> StandIns = new List<Process>();

        public VeldaTorForm Form { get; private set; }

        /// <summary>
        /// The log as it stood once the window had opened and checked its licence.
        /// </summary>
        public string StartLog { get; private set; }
        private readonly Thread uiThread;

        public ProgramFixture()
        {
            // Outside addresses point at this machine: the update manifest in stubs/, the weather
            // service stand-in and loopback for ForeFlight.
            Properties.Settings.Default["UpdateManifestUrl"] = new Uri(Path.Combine(Repo, "stubs", "update", "older", "version.xml")).AbsoluteUri;
            Properties.Settings.Default["MetarServiceUrl"] = "http://127.0.0.1:51090/api/data/dataserver";
            Properties.Settings.Default["ForeFlightAddress"] = "127.0.0.1";

            // `Invoke` with null arguments only works if the entry point takes no parameters.
            uiThread = new Thread(() => typeof(VeldaTorForm).Assembly.EntryPoint.Invoke(null, null));
            // Windows Forms expects its UI thread to be STA.
            uiThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive once the tests end.
            uiThread.IsBackground = true;
            uiThread.Start();

            // `Invoke` needs a created handle, so the helpers below are only usable after this
            // wait succeeds.
            Assert.True(Wait(() => Application.OpenForms.OfType<VeldaTorForm>().Any(f => f.IsHandleCreated), 30000), "the main window did not open");
            Form = Application.OpenForms.OfType<VeldaTorForm>().First();
            // The title ending in ")" is taken as the sign that the licence check finished, and
            // `StartLog` captures the log at that moment.
            Assert.True(Wait(() => Ui(() => Form.Text).EndsWith(")"), 30000), "the licence check did not finish");
            StartLog = Log;
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds "stubs", `GetDirectoryName` eventually returns null and
            // `Path.Combine` throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// Polls every 50 ms and checks the condition before the timeout, so a condition already
        /// true returns at once; with ms = 15000 that is about 300 polls.
        /// </summary>
        public static bool Wait(Func<bool> condition, int ms)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public T Ui<T>(Func<T> func)
        {
            // Runs on the UI thread and blocks until it finishes; the boxed result is cast back to
            // T.
            return (T)Form.Invoke(func);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        public T Control<T>(string name) where T : Control
        {
            // Searches nested controls too; `First` throws if no control has that name.
            return Ui(() => (T)Form.Controls.Find(name, true).First());
        }

        public string Log => Ui(() => Control<RichTextBox>("richTextBoxOutput").Text);

        public bool WaitForLog(string text, int ms = 15000)
        {
            return Wait(() => Log.Contains(text), ms);
        }

        public void ClearLog()
        {
            Ui(() => Control<RichTextBox>("richTextBoxOutput").Text = string.Empty);
        }

        public void Connect(string listEntry)
        {
            Ui(() =>
            {
                // Compares trimmed `ToString` text, so padded list entries still match; an unknown
                // entry throws.
                Control<ListBox>("listBoxSimulator").SelectedItem = Control<ListBox>("listBoxSimulator").Items.Cast<object>().First(i => i.ToString().Trim() == listEntry);
                Control<Button>("buttonSim").PerformClick();
            });
        }

        public void Disconnect()
        {
            Button button = Control<Button>("buttonSim");
            // Clicks only while connected, so calling this when already disconnected just passes
            // the wait below.
            if (Ui(() => button.Text.StartsWith("Disconnect")))
                Ui(() => button.PerformClick());
            Assert.True(Wait(() => Ui(() => button.Text.StartsWith("Connect")), 15000));
        }

        public static Process StartStandIn(string relativeExePath, string args)
        {
            string exe = Path.Combine(Repo, relativeExePath);
            // The exe path is quoted for spaces, and the working directory is the exe's folder so
            // relative files resolve.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
                RedirectStandardInput = true
            });
            lock (StandIns)
                StandIns.Add(process);
            return process;
        }

        public void Dispose()
        {
            // Processes that have already exited are skipped.
            lock (StandIns)
                foreach (Process process in StandIns.Where(p => !p.HasExited))
                    process.Kill();
            // Closing can throw once the UI thread is gone, and that is ignored.
            try
            {
                Ui(() => Form.Close());
            }
            catch (Exception) { }
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    /// <summary>
    /// A tablet: sends "command>>payload&lt;EOF&gt;" to the server and collects its replies.
    /// </summary>
    public sealed class TabletClient : IDisposable
    {
        private TcpClient tcp;
        private readonly List<string> received = new List<string>();

        public TabletClient(int port = 51001)
        {
            // Retries until the server listens, up to 15 s; `tcp` is set only on success.
            Assert.True(ProgramFixture.Wait(() =>
            {
                try
                {
                    tcp = new TcpClient("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 15000), "the tablet server is not listening");
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            try
            {
                int read;
                while ((read = tcp.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    string all = text.ToString();
                    int end;
                    // A read can carry several messages or part of one: "a>>1<EOF>b>" adds "a>>1"
                    // and keeps "b>" for the next read.
                    while ((end = all.IndexOf("<EOF>", StringComparison.Ordinal)) >= 0)
                    {
                        lock (received)
                            received.Add(all.Substring(0, end));
                        // 5 is the length of "<EOF>".
                        all = all.Substring(end + 5);
                    }
                    text.Clear().Append(all);
                }
            }
            catch (Exception) { }
        }

        public void Send(string command, string payload = "")
        {
            // Each message is framed as command, ">>", payload, "<EOF>".
            byte[] data = Encoding.UTF8.GetBytes(command + ">>" + payload + "<EOF>");
            tcp.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Forgets everything received so far.
        /// </summary>
        public void Clear()
        {
            lock (received)
                received.Clear();
        }

        /// <summary>
        /// Takes the oldest message not taken yet that starts with prefix.
        /// </summary>
        public string WaitFor(string prefix, int ms = 15000)
        {
            string found = null;
            bool ok = ProgramFixture.Wait(() =>
            {
                lock (received)
                {
                    // Messages are appended in arrival order, so the first match is the oldest;
                    // removing it keeps a later `WaitFor` from returning it again.
                    int i = received.FindIndex(m => m.StartsWith(prefix, StringComparison.Ordinal));
                    if (i >= 0)
                    {
                        found = received[i];
                        received.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }, ms);
            // A timeout fails the test rather than returning null.
            Assert.True(ok, "no message starting with \"" + prefix + "\" arrived");
            return found;
        }

        public void Dispose()
        {
            // Closing the socket ends the reader thread through its swallowed exception or a
            // zero-byte read.
            tcp.Close();
        }
    }
}
