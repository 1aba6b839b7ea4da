/*
 * Runs the form's update check against local manifest files and reads back the status text and
 * download link it sets. Each check points the manifest setting at a file URI under the
 * repository's stubs and empties the label on the UI thread. It then calls the form's private
 * check method by reflection and waits up to ten seconds for the label to change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VeldaTor.Properties;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// The update check, its manifest address pointed at this machine through the setting;
    /// ForeFlight and real weather are tested with each simulator.
    /// </summary>
    [Collection("Program")]
    public class OutsideTests
    {
        private readonly ProgramFixture program;

        public OutsideTests(ProgramFixture program)
        {
            this.program = program;
            // Every test of the class sends the position broadcast to loopback, where the
            // simulator tests listen for it.
            Settings.Default["ForeFlightAddress"] = "127.0.0.1";
        }

        private string CheckForUpdates(string manifest)
        {
            Settings.Default["UpdateManifestUrl"] = new Uri(Path.Combine(ProgramFixture.Repo, "stubs", "update", manifest, "version.xml")).AbsoluteUri;
            Label status = program.Control<Label>("updateStatusLabel");
            // Emptied first, so the wait below cannot pass on the text left by an earlier check.
            program.Ui(() => status.Text = string.Empty);
            // The check method takes the form itself as its argument and sets the label later,
            // which is why the caller waits.
            typeof(VeldaTorForm).GetMethod("UpdateCheckProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, new object[] { program.Form });
            Assert.True(ProgramFixture.Wait(() => program.Ui(() => status.Text) != string.Empty, 10000));
            return program.Ui(() => status.Text);
        }

        [Fact]
        public void UpdateCheckSaysUpToDateNewVersionOrThatItCouldNotCheck()
        {
            LinkLabel link = program.Control<LinkLabel>("updateDownloadLink");

            // A newer version in the manifest shows the download link; the older and missing cases
            // below hide it again.
            Assert.Equal("A new version of TalvaTixX Server is available for download.", CheckForUpdates("newer"));
            Assert.True(program.Ui(() => link.Visible));

            Assert.Equal("TalvaTixX Server is running the latest version", CheckForUpdates("older"));
            Assert.False(program.Ui(() => link.Visible));

            // A manifest file that does not exist reads as a failed check.
            Assert.Equal("Could not check for updates. Please check your internet connection.", CheckForUpdates("missing"));
            Assert.False(program.Ui(() => link.Visible));
        }
    }
}
