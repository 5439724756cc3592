/*
 * Exercises the KLC form end to end: each test builds and shows a real form, sets its controls or
 * clicks its buttons, then checks the comma-separated preview in line.Text, the control states,
 * and the CONFIG.txt written to or read from a fresh temporary folder. Modal message boxes and
 * file dialogs would block the test thread, so Answer runs an action while a timer answers every
 * modal form it finds. Read builds on it: it writes a file, points ReadCFG at it and clicks
 * ReadFile. All tests share one UI thread and its forms, so parallel runs are disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JLC.Tests
{
    /// <summary>
    /// Each test drives the real form, created and shown as Program.Main does.
    /// </summary>
    public class KLCTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs this class once per test, so every test gets a new form, which Dispose
        /// closes.
        /// </summary>
        private readonly KLC form = new KLC();
        /// <summary>
        /// A unique folder per test keeps one test's CONFIG.txt away from another's; Dispose
        /// deletes it with its contents.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "jlc-" + Guid.NewGuid().ToString("N"));
        /// <summary>The CONFIG.txt that the file dialogs are pointed at.</summary>
        private readonly string path;

        public KLCTests()
        {
            // The folder must exist before any dialog or File call uses path; the file itself is
            // created only by the tests.
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "CONFIG.txt");
            // DoEvents processes the messages that showing the form queued, so they are handled
            // before the first assertion.
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            // The recursive delete also removes any CONFIG.txt a test left behind, after the form
            // is gone.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs the action and answers each modal form it opens (message boxes and file dialogs)
        /// with its accept button, or with its cancel button where it has one and cancel is true.
        /// Returns the titles of the modal forms in the order they were answered.
        /// </summary>
        private static List<string> Answer(Action action, bool cancel = false)
        {
            // Besides collecting titles, this list is stored in each answered dialog's Tag as a
            // marker.
            var seen = new List<string>();
            // A Windows Forms timer ticks on the UI thread, so it still fires while action sits
            // inside a modal loop that keeps pumping messages.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                // A dialog whose Tag already holds seen was answered on an earlier tick and is
                // still closing; skipping it avoids a second click and a duplicate title.
                if (dialog == null || ReferenceEquals(dialog.Tag, seen)) return;
                dialog.Tag = seen;
                seen.Add(dialog.Text);
                // Cancel is used only when it was asked for and the dialog has a cancel button;
                // otherwise the accept button is clicked.
                IButtonControl button = cancel && dialog.CancelButton != null ? dialog.CancelButton : dialog.AcceptButton;
                // BeginInvoke queues the click to run after this tick handler returns, rather than
                // closing the dialog from inside the timer callback.
                dialog.BeginInvoke((Action)button.PerformClick);
            };
            timer.Start();
            // The finally disposes the timer even when action throws, so no leftover ticks answer
            // a later test's dialogs.
            try { action(); }
            finally { timer.Dispose(); }
            return seen;
        }

        /// <summary>Raises a control's event the way Windows Forms does, e.g. "OnMouseHover".</summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            // The lookup matches a non-public method whose single parameter is exactly e's runtime
            // type, so a MouseEventArgs selects OnMouseUp(MouseEventArgs).
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        private string Read(string content, bool cancel = false)
        {
            File.WriteAllText(path, content + "\r\n");
            form.ReadCFG.FileName = path;
            // The returned preview shows what the read produced, or the earlier line when the
            // dialog is cancelled.
            Answer(form.ReadFile.PerformClick, cancel);
            return form.line.Text;
        }

        [Fact]
        public void Start_ShowsTheDefaultLineVersionAndHelp()
        {
            Assert.Equal("JLC", form.Text);
            Assert.Equal("1.6.5.4", form.SWversion.Text);
            // Fields follow the order the tests below fill: baud, two modes, poles, ratio type,
            // whole ratio, hundredths, pinion, main gear, tooth fraction, log-stop code, reset.
            Assert.Equal("9600,0,0,6,2,1,0,0,0,0,1,0", form.line.Text);
            Assert.True(form.ratiobutton.Checked);
            Assert.False(form.gearbutton.Checked);
            Assert.StartsWith("Hilfe:", form.helpbox.Text);
            Assert.Contains("Help: When the mouse pointer rests on a field", form.helpbox.Text);
        }

        [Fact]
        public void LoggerSettings_LandInTheirFields()
        {
            form.Baudrate.SelectedItem = "19200";
            form.SYSmode.SelectedItem = "SEQLOG";
            form.LOGmode.SelectedItem = "(8) JLV";
            form.Poles.SelectedItem = "HK4035-500";
            // The first four fields take the selections: SEQLOG gives 1, "(8) JLV" gives 8 and
            // HK4035-500 gives 10.
            Assert.Equal("19200,1,8,10,2,1,0,0,0,0,1,0", form.line.Text);

            form.Baudrate.SelectedItem = "JIVE";
            form.SYSmode.SelectedItem = "NEWLOG";
            form.LOGmode.SelectedItem = "(2) SER";
            form.Poles.SelectedItem = "12";
            // JIVE is written as 9600, NEWLOG as 0, "(2) SER" as 2, and a plain pole count as
            // itself.
            Assert.Equal("9600,0,2,12,2,1,0,0,0,0,1,0", form.line.Text);
        }

        [Fact]
        public void GearRatio_IsComputedFromTheTeeth()
        {
            form.gearbutton.Checked = true;
            Assert.False(form.ratiobutton.Checked);
            Assert.True(form.Pinion.Enabled && form.Maingear.Enabled && form.HZR01.Enabled);
            Assert.False(form.R1.Enabled || form.R01.Enabled || form.R001.Enabled);

            form.Maingear.Value = 85;
            // With the default pinion 10, 85 / 10 = 8.50 gives type 0, whole 8, hundredths 50,
            // teeth 10 and 85, fraction 0.
            Assert.Equal("9600,0,0,6,0,8,50,10,85,0,1,0", form.line.Text);
            // The derived ratio is also mirrored into the three direct-ratio digits.
            Assert.Equal(new decimal[] { 8, 5, 0 }, new[] { form.R1.Value, form.R01.Value, form.R001.Value });

            // A fractional tooth makes ratio type 1; 85.25 / 10 gives 8.525, kept as 8 and 52.
            form.HZR01.Value = 2;
            // Tenths 2 and hundredths 5 of a tooth make the main gear 85.25 and the fraction field
            // 25.
            form.HZR001.Value = 5;
            Assert.Equal("9600,0,0,6,1,8,52,10,85,25,1,0", form.line.Text);

            // 11 / 4 = 2.75 rounds up to 3, so the whole part is stepped down to 2.
            form.Maingear.Value = 11;
            form.Pinion.Value = 4;
            Assert.Equal("9600,0,0,6,0,2,75,4,11,0,1,0", form.line.Text);

            form.ratiobutton.Checked = true;
            Assert.False(form.gearbutton.Checked);
            Assert.False(form.Pinion.Enabled || form.Maingear.Enabled || form.HZR01.Enabled);
            Assert.True(form.R1.Enabled && form.R01.Enabled && form.R001.Enabled);
        }

        [Fact]
        public void GearRatio_RefusesAPinionAboveTheMainGear()
        {
            form.gearbutton.Checked = true;
            form.Maingear.Value = 12;
            form.Pinion.Value = 13;
            // The refused pinion goes back to its previous 10 rather than being clamped to 12.
            Assert.Equal(10, form.Pinion.Value);
            form.Maingear.Value = 9;
            // The refused main gear keeps 12, and the line then shows 12 / 10 = 1.20.
            Assert.Equal(12, form.Maingear.Value);
            Assert.Equal("9600,0,0,6,0,1,20,10,12,0,1,0", form.line.Text);
        }

        [Fact]
        public void DirectRatio_WritesTheRatioAndZeroTeeth()
        {
            form.R1.Value = 3;
            form.R01.Value = 2;
            form.R001.Value = 5;
            // Direct mode writes type 2, whole 3 and hundredths 25, and zeros for both teeth and
            // the fraction.
            Assert.Equal("9600,0,0,6,2,3,25,0,0,0,1,0", form.line.Text);
        }

        [Fact]
        public void Flags_GiveTheLogStopCodeAndReset()
        {
            // HPW adds 2 and LogStop adds 1 to the code, giving 0, 2 and 3; Reset sets only the
            // last field.
            form.LogStop.Checked = false;
            Assert.EndsWith(",0,0", form.line.Text);
            form.HPW.Checked = true;
            Assert.EndsWith(",2,0", form.line.Text);
            form.LogStop.Checked = true;
            Assert.EndsWith(",3,0", form.line.Text);
            form.Reset.Checked = true;
            Assert.EndsWith(",3,1", form.line.Text);
        }

        [Fact]
        public void Store_WritesThePreviewLineAndHintsOnce()
        {
            form.SaveCFG.FileName = path;
            form.R1.Value = 7;
            // The first Generate answers two modal forms; after the file is deleted, the second
            // opens only the save dialog.
            Assert.Equal(2, Answer(form.Generate.PerformClick).Count);
            // The file holds exactly the preview followed by one newline.
            Assert.Equal(form.line.Text + Environment.NewLine, File.ReadAllText(path));

            File.Delete(path);
            Assert.Equal(new[] { "Save CONFIG.txt" }, Answer(form.Generate.PerformClick));
            Assert.Equal("9600,0,0,6,2,7,0,0,0,0,1,0" + Environment.NewLine, File.ReadAllText(path));
        }

        [Fact]
        public void Store_CancelLeavesTheFileAsItWas()
        {
            File.WriteAllText(path, "19200,1,8,10,1,8,50,10,85,25,3,1");
            form.SaveCFG.FileName = path;
            Answer(form.Generate.PerformClick, cancel: true);
            // A cancelled save leaves the existing content untouched.
            Assert.Equal("19200,1,8,10,1,8,50,10,85,25,3,1", File.ReadAllText(path));
        }

        [Fact]
        public void Read_RestoresAGearLineIntoTheControls()
        {
            // The ratio of a gear line is derived again from the teeth: 85.25 / 10 gives 8 and 52.
            Assert.Equal("19200,1,8,10,1,8,52,10,85,25,3,1", Read("19200,1,8,10,1,8,50,10,85,25,3,1"));
            Assert.Equal("19200", form.Baudrate.Text);
            Assert.Equal("SEQLOG", form.SYSmode.Text);
            Assert.Equal("(8) JLV", form.LOGmode.Text);
            Assert.Equal("10", form.Poles.Text);
            Assert.True(form.gearbutton.Checked);
            Assert.False(form.ratiobutton.Checked);
            Assert.Equal(new decimal[] { 10, 85, 2, 5 }, new[] { form.Pinion.Value, form.Maingear.Value, form.HZR01.Value, form.HZR001.Value });
            // Log-stop code 3 sets both HPW and LogStop, matching the flags test.
            Assert.True(form.HPW.Checked && form.LogStop.Checked && form.Reset.Checked);

            // A second read shows its own baud as well.
            Read("57600,0,0,6,2,1,0,0,0,0,1,0");
            // The later read replaces the baud, so a value from an earlier read does not stick.
            Assert.Equal("57600", form.Baudrate.Text);
        }

        [Fact]
        public void Read_KeepsEachLongFieldToItself()
        {
            // A note in prose is read first so the next assertion also shows that a malformed file
            // does not upset the following read.
            Read("Dies ist keine Konfiguration, sondern eine Notiz zum Flug.");
            // Eight characters fill the buffer; none of them may reach the next field.
            Assert.Equal("19200,1,8,10,2,3,37,0,0,0,1,0", Read("00019200,1,8,10,2,3,37,0,0,0,1,0"));
            // The leading zeros are dropped and the combo shows 19200.
            Assert.Equal("19200", form.Baudrate.Text);
        }

        [Fact]
        public void Read_RestoresADirectLineAndCancelChangesNothing()
        {
            form.gearbutton.Checked = true;
            // A type-2 line switches gear mode back to the direct ratio.
            Assert.Equal("9600,0,2,14,2,3,37,0,0,0,1,0", Read("9600,0,2,14,2,3,37,0,0,0,1,0"));
            // 9600 read from a file is shown as JIVE, the reverse of how JIVE is written.
            Assert.Equal("JIVE", form.Baudrate.Text);
            Assert.Equal("(2) SER", form.LOGmode.Text);
            Assert.True(form.ratiobutton.Checked);
            // Whole 3 and hundredths 37 split into the digits 3, 3 and 7.
            Assert.Equal(new decimal[] { 3, 3, 7 }, new[] { form.R1.Value, form.R01.Value, form.R001.Value });
            Assert.True(form.LogStop.Checked);
            Assert.False(form.HPW.Checked || form.Reset.Checked);

            // The cancelled read keeps the line from the previous read.
            Assert.Equal("9600,0,2,14,2,3,37,0,0,0,1,0", Read("19200,1,8,10,1,8,50,10,85,25,3,1", cancel: true));
        }

        [Fact]
        public void Help_FollowsTheChosenLanguage()
        {
            // Hover handlers are protected, so Raise calls them directly; the help starts in
            // German.
            Raise(form.Baudrate, "OnMouseHover", EventArgs.Empty);
            Assert.StartsWith("Asynchron-serielle Bitrate.", form.helpbox.Text);

            // The EN item also checks ENbutton, and a mouse-up shows help just as a hover does.
            form.EN.PerformClick();
            Assert.True(form.ENbutton.Checked);
            Raise(form.Poles, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.StartsWith("Number of poles", form.helpbox.Text);

            form.DEbutton.PerformClick();
            Raise(form.Poles, "OnMouseHover", EventArgs.Empty);
            Assert.StartsWith("Anzahl der Pole", form.helpbox.Text);
        }

        [Fact]
        public void About_ClickingTheLogoShowsItsMessage()
        {
            // Clicking the logo opens exactly one modal message, which Answer closes.
            Assert.Single(Answer(() => Raise(form.PictureBox1, "OnClick", EventArgs.Empty)));
        }
    }
}
