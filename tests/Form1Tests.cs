/*
 * These xUnit tests drive a shown Form1 window, with a fresh temp folder for each test, created in
 * the constructor and removed in Dispose. Buttons are pressed with PerformClick, and text boxes
 * are read by control name. File dialogs are answered by a WinForms timer that types a path and
 * presses Open. The process tests start /bin/sh, which writes its pid to a file, and then check
 * that pid under /proc.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ProcessSample.Tests
{
    // One class: the tests share one display, and a modal dialog disables the other forms.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Form1 form = new Form1();

        public Form1Tests()
        {
            Directory.CreateDirectory(folder);
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Only direct children of the form are searched by Name; a control nested in a panel gives
        /// null.
        /// </summary>
        private Control Find(string name)
        {
            return form.Controls[name];
        }

        // Answers the next file dialog with path, as a user types it into the file name box and presses Open.
        private void AnswerDialog(string path)
        {
            // A WinForms timer ticks on the UI thread, so it still fires inside the modal dialog's
            // message loop while PerformClick blocks.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms)
                {
                    // Any open form other than the main one is taken as the dialog, and the timer
                    // stops at once so it answers only one dialog.
                    if (dialog == form) continue;
                    timer.Stop();
                    Button open = null;
                    foreach (Control c in dialog.Controls)
                    {
                        ComboBox box = c as ComboBox;
                        // Only the editable DropDown-style combo box, the file name box, receives
                        // the path.
                        if (box != null && box.DropDownStyle == ComboBoxStyle.DropDown) box.Text = path;
                        if (c is Button && c.Text == "Open") open = (Button)c;
                    }
                    open.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        // Presses プロセス起動 with a shell that writes its pid and then sleeps, and returns that pid.
        private int StartSleeper()
        {
            string pidFile = Path.Combine(folder, "pid");
            Find("textBoxProgram").Text = "/bin/sh";
            // The shell writes its own pid ($$) and then exec replaces it with sleep, so the pid
            // stays that of the running sleep 60.
            Find("textBoxArgument").Text = "-c \"echo $$ > '" + pidFile + "'; exec sleep 60\"";
            ((Button)Find("buttonStart")).PerformClick();
            // The loop polls 100 times at 100 ms, ten seconds in all; the newline from echo shows
            // the write is complete before parsing.
            for (int i = 0; i < 100; i++)
            {
                string pid = File.Exists(pidFile) ? File.ReadAllText(pidFile) : "";
                if (pid.EndsWith("\n")) return int.Parse(pid.Trim());
                Thread.Sleep(100);
            }
            throw new TimeoutException("the program did not start");
        }

        // Waits up to five seconds for pid to end; a zombie has ended.
        private static bool Ends(int pid)
        {
            for (int i = 0; i < 50; i++)
            {
                string stat = "/proc/" + pid + "/stat";
                // In /proc/pid/stat the state letter follows the command name in parentheses, and
                // Z marks a zombie.
                if (!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z ")) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void BrowseFillsEachField()
        {
            string program = Path.Combine(folder, "program.exe");
            string argument = Path.Combine(folder, "argument.txt");
            File.WriteAllText(program, "");
            File.WriteAllText(argument, "");

            // The answer is armed before the click because PerformClick does not return until the
            // dialog closes.
            AnswerDialog(program);
            ((Button)Find("buttonFileDialog1")).PerformClick();
            AnswerDialog(argument);
            ((Button)Find("buttonFileDialog2")).PerformClick();

            Assert.Equal(program, Find("textBoxProgram").Text);
            Assert.Equal(argument, Find("textBoxArgument").Text);
        }

        [Fact]
        public void StartRunsTheProgramAndSwapsTheButtons()
        {
            int pid = StartSleeper();

            Assert.True(Directory.Exists("/proc/" + pid));
            Assert.False(Find("buttonStart").Enabled);
            Assert.True(Find("buttonStop").Enabled);
        }

        [Fact]
        public void StopKillsTheProgramAndSwapsTheButtonsBack()
        {
            int pid = StartSleeper();

            ((Button)Find("buttonStop")).PerformClick();

            Assert.True(Ends(pid));
            Assert.True(Find("buttonStart").Enabled);
            Assert.False(Find("buttonStop").Enabled);
        }

        [Fact]
        public void ClosingTheWindowKillsTheProgram()
        {
            int pid = StartSleeper();

            form.Close();

            Assert.True(Ends(pid));
        }

        [Fact]
        public void WorkerSurvivesAProgramThatDoesNotStart()
        {
            // The worker runs on the test's own thread, so that an exception from it reaches the test.
            Find("textBoxProgram").Text = Path.Combine(folder, "missing");
            // The test passes when Invoke returns without throwing for a program path that does
            // not exist.
            typeof(Form1).GetMethod("ProcessWorker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }
    }
}
