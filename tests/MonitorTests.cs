/*
 * Runs frmMonitor.Run on a background thread against a child process and checks the CSV that the
 * monitor writes under TestLogs plus the machine name. The tests cover rows logged while the
 * process runs, a window that closes itself when the process exits, a signal on
 * WebElement.evtMonitor even for a process that has already exited, and a single row in on-demand
 * mode taken by Collect. The children are started as the commands sleep and true, so these must be
 * found on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WebAuto.Tests
{
    public class MonitorTests
    {
        private static Thread StartMonitor(Process child, string testName, bool traceOnDemand)
        {
            MonitorParameters parameters = new MonitorParameters();
            parameters.pId = child.Id;
            parameters.TestName = testName;
            parameters.TraceOnDemand = traceOnDemand;
            parameters.WindowsMessage = 0xC000;
            Thread monitor = new Thread(new ParameterizedThreadStart(frmMonitor.Run));
            // A background thread, so a monitor that never closes cannot keep the test run alive.
            monitor.IsBackground = true;
            monitor.Start(parameters);
            return monitor;
        }

        private static string[] LogRows(string testName, Process child)
        {
            string dir = Path.Combine(Application.StartupPath, "TestLogs" + Environment.MachineName);
            // Single fails unless exactly one log matches this test name and process ID. The part
            // between the dashes may vary.
            string log = Directory.GetFiles(dir, testName + "_processID_" + child.Id + "-*-Monitor.csv").Single();
            string[] lines = File.ReadAllLines(log);
            Assert.Equal("DateTime,Handles Count,WorkingSet,PrivateMemorySize,VirtualMemorySize,", lines[0]);
            return lines.Skip(1).ToArray();
        }

        [Fact]
        public void LogsRowsWhileTheProcessRunsAndClosesWhenItExits()
        {
            Process child = Process.Start("sleep", "5");
            string caption = null;
            // The watcher starts before the monitor so it is already polling when the window
            // opens. The caption is expected to be the process ID, a space and the process name.
            Forms.OnForm(f => f is frmMonitor, f => caption = f.Text);
            Thread monitor = StartMonitor(child, "MonitorRows", false);

            // sleep 5 exits after five seconds. The monitor thread ends only when its window
            // closes, so a Join within 30 seconds shows that the window closed on its own.
            Assert.True(monitor.Join(30000), "the monitor window did not close after the process exited");
            Assert.Equal(child.Id + " sleep", caption);
            string[] rows = LogRows("MonitorRows", child);
            Assert.NotEmpty(rows);
            foreach (string row in rows)
            {
                string[] fields = row.Split(',');
                Assert.Equal(5, fields.Length);
                // Field 2 is WorkingSet in the header, which is above zero while the process runs.
                Assert.True(long.Parse(fields[2]) > 0);
            }
        }

        [Fact]
        public void AMonitorThatCannotStartStillSignalsAndEnds()
        {
            Process child = Process.Start("true");
            // true exits at once, and waiting makes sure the monitor starts on a process that is
            // already gone.
            child.WaitForExit();
            // Reset first, so a signal left by an earlier test cannot satisfy WaitOne.
            WebElement.evtMonitor.Reset();
            Thread monitor = StartMonitor(child, "MonitorExited", false);

            Assert.True(WebElement.evtMonitor.WaitOne(10000), "RunTest would wait forever");
            Assert.True(monitor.Join(10000));
        }

        [Fact]
        public void OnDemandLogsOnlyWhatCollectTakes()
        {
            Process child = Process.Start("sleep", "60");
            string maxLabel = null;
            Thread monitor = StartMonitor(child, "MonitorOnDemand", true);
            Form form = null;
            // Join returns once the watcher has captured the form, so form is set before it is
            // used below.
            Forms.OnForm(f => f is frmMonitor, f => form = f).Join();
            // Waits off the window's thread, so a timer, were one running, would log a row.
            Thread.Sleep(2500);
            // The toolbar is driven on the form's own thread, as WinForms requires.
            form.Invoke((Action)delegate
            {
                ToolStrip toolStrip = (ToolStrip)form.Controls.Find("toolStrip1", true)[0];
                ToolStripDropDownButton options = (ToolStripDropDownButton)toolStrip.Items["menuOptions"];
                options.DropDownItems["handlesCountToolStripMenuItem"].PerformClick();
                // Pause, then Collect: only the Collect press may add a row, which Assert.Single
                // checks below.
                toolStrip.Items["btnPause"].PerformClick();
                toolStrip.Items["btnCollect"].PerformClick();
                maxLabel = form.Controls.Find("yMaxLabel", true)[0].Text;
                form.Close();
            });
            Assert.True(monitor.Join(10000));
            // sleep 60 would outlive the test, so it is killed once the monitor has ended.
            child.Kill();

            Assert.Single(LogRows("MonitorOnDemand", child));
            Assert.EndsWith(" handles", maxLabel);
        }
    }
}
