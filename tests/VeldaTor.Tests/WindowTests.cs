/*
 * Exercises the main server window and its activation dialog through the shared ProgramFixture.
 * Private controls are read by reflection, and window messages are fed straight into the form's
 * protected WndProc on the UI thread. The tests check the startup title, simulator list and tray
 * menu, the log line for a missing simulator choice, and the activation dialog's button state and
 * logged refusal. They also cover hiding to the tray, restoring the window, and the
 * single-instance signal. Every test shares one form, so a test that hides the window shows it
 * again before it ends.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VeldaTor.Tests
{
    [Collection("Program")]
    public class WindowTests
    {
        private readonly ProgramFixture program;

        public WindowTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Looks up a non-public instance field by its exact name on the owner's runtime type and
        /// casts its value. A misspelled name makes GetField return null, so the call then throws.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Builds a Message for the form's handle with lParam zero and calls WndProc directly, so
        /// the message is handled before program.Ui returns.
        /// </summary>
        private void SendWindowMessage(int msg, int wParam)
        {
            program.Ui(() =>
            {
                object[] args = { Message.Create(program.Form.Handle, msg, (IntPtr)wParam, IntPtr.Zero) };
                typeof(VeldaTorForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, args);
            });
        }

        [Fact]
        public void StartShowsTrialTitleSimulatorListAndTray()
        {
            string version = typeof(VeldaTorForm).Assembly.GetName().Version.ToString(3);
            Assert.Equal("TalvaTixX Server v" + version + " (Trial)", program.Ui(() => program.Form.Text));
            // Items are trimmed and sorted, so list order and padding in the entries do not affect
            // the comparison.
            Assert.Equal(new[] { "ELITE", "Prepar3D v3", "Prepar3D v4", "Prepar3D v5", "X-Plane 10", "X-Plane 11" },
                program.Ui(() => program.Control<ListBox>("listBoxSimulator").Items.Cast<object>().Select(i => i.ToString().Trim()).OrderBy(s => s).ToArray()));
            Assert.DoesNotContain("Error", program.StartLog);

            NotifyIcon tray = Field<NotifyIcon>(program.Form, "trayIcon");
            Assert.True(tray.Visible);
            Assert.Equal(new[] { "Show", "Exit" }, tray.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray());
        }

        [Fact]
        public void NoSimulatorSelectedIsReported()
        {
            // Clears the selection from a disconnected state and then clicks, so the form reports
            // the missing choice instead of connecting.
            program.Disconnect();
            program.Ui(() =>
            {
                program.Control<ListBox>("listBoxSimulator").ClearSelected();
                program.Control<Button>("buttonSim").PerformClick();
            });
            Assert.True(program.WaitForLog("Please select type of simulator."));
        }

        [Fact]
        public void LicenseDialogKeepsActivateDisabledWithoutKeyAndLogsTheServersRefusal()
        {
            // The click is posted rather than run through program.Ui, so the test thread does not
            // wait on it. The dialog is then found by polling Application.OpenForms for up to ten
            // seconds.
            program.Form.BeginInvoke(new Action(() => program.Control<Button>("activationButton").PerformClick()));
            Assert.True(ProgramFixture.Wait(() => Application.OpenForms.OfType<ActivationForm>().Any(), 10000));
            ActivationForm dialog = Application.OpenForms.OfType<ActivationForm>().First();

            program.Ui(() =>
            {
                Assert.Equal("Trial", Field<Label>(dialog, "editionLabel").Text);
                Assert.False(string.IsNullOrEmpty(Field<TextBox>(dialog, "idText").Text));
                // The action button stays disabled while the key box is empty and enables once
                // text is entered.
                Assert.False(Field<Button>(dialog, "actionButton").Enabled);
                Field<TextBox>(dialog, "keyText").Text = "SCX-TEST-KEY";
                Assert.True(Field<Button>(dialog, "actionButton").Enabled);
            });
            dialog.BeginInvoke(new Action(() => Field<Button>(dialog, "actionButton").PerformClick()));

            // Waits up to thirty seconds for the refusal to be logged, then checks that the title
            // still shows the trial edition.
            Assert.True(program.WaitForLog("Activation Error: ", 30000));
            Assert.Contains("(Trial)", program.Ui(() => program.Form.Text));
        }

        [Fact]
        public void MinimizeHidesToTrayAndShowOrSecondCopyBringsItBack()
        {
            SendWindowMessage(NativeMethods.WM_SYSCOMMAND, NativeMethods.SC_MINIMIZE);
            Assert.False(program.Ui(() => program.Form.Visible));
            Assert.Equal("TalvaTixX Server is running in your tray.", Field<NotifyIcon>(program.Form, "trayIcon").BalloonTipText);

            // Item 0 is "Show", the first tray menu entry checked in
            // StartShowsTrialTitleSimulatorListAndTray.
            program.Ui(() => Field<NotifyIcon>(program.Form, "trayIcon").ContextMenu.MenuItems[0].PerformClick());
            Assert.True(program.Ui(() => program.Form.Visible));

            // A second copy finds the single-instance mutex taken, signals and quits at once.
            var second = new Thread(() => typeof(VeldaTorForm).Assembly.EntryPoint.Invoke(null, null));
            // Runs the assembly's entry point on its own thread with no arguments. Join must
            // succeed within ten seconds, and only one main form may remain afterwards.
            second.Start();
            Assert.True(second.Join(10000));
            Assert.Single(Application.OpenForms.OfType<VeldaTorForm>());

            // The signal it broadcasts brings the hidden window back.
            program.Ui(() => program.Form.Hide());
            SendWindowMessage(NativeMethods.WM_SHOWTALVATIX, 0);
            Assert.True(program.Ui(() => program.Form.Visible));
        }
    }
}
