/*
 * Samples a process's handle count and memory counters, writes each sample as a CSV row to a log
 * file and plots one chosen counter as a line graph. The constructor opens the process and the
 * log. Samples then come from a 2-second timer or, when TraceOnDemand is set, from a configured
 * window message or the Collect button, both via ManualCollect. Each sample goes through
 * processValues, which stores it and widens the y range, and then through doPaint, which redraws
 * the whole series. Finish stops the timer and closes the log, and is reached from Stop Log,
 * closing, thread exit and any sampling error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebAuto
{
    /// <summary>
    /// Description of frmMonitor.
    /// </summary>
    public class frmMonitor : Form
    {
        /// <summary>
        /// When true no timer is created and samples are taken only on request.
        /// </summary>
        private bool TraceOnDemand;
        /// <summary>
        /// Message id that triggers a sample in on-demand mode.
        /// </summary>
        private int WindowsMessage;
        /// <summary>
        /// Set by Finish so the log is closed at most once across its several callers.
        /// </summary>
        private bool ThreadFinished;
        private enum ProcessParams 
        { 
            PrivateMemorySize64, 
            HandleCount, 
            VirtualMemorySize64,
            WorkingSet64,
            PagedMemorySize64
        }
        /// <summary>
        /// Defaults to PrivateMemorySize64, the enum's zero value; only that and HandleCount are
        /// handled by the switches below.
        /// </summary>
        ProcessParams prParams;

        // Log purpose
        private Timer myTimer;
        private string currentTestDir;
        private StreamWriter myLog;
        private Process myProcess;

        // Graphic purpose
        Graphics plot;
        internal struct plotMetrics
        {
            internal long width;
            internal long height;
        }
        private plotMetrics size;
        Point firstPoint;
        Point lastPoint;
        Color panColor;
        /// <summary>
        /// Horizontal pixels per sample, set by plotResize.
        /// </summary>
        long xShift;
        /// <summary>
        /// yMin and yMax bound the plotted range and only ever widen until PaintInit resets them.
        /// </summary>
        long yMin;
        long yMax;
        Pen myPen;
        /// <summary>
        /// Recent samples of the plotted counter, kept below 100 entries.
        /// </summary>
        Queue<long> values;

        private IContainer components;
        private ToolStripContainer toolStripContainer1;
        private Panel grafik;
        private ToolStrip toolStrip1;
        private ToolStripButton btnStopLog;
        private Label yMinLabel;
        private Label yMaxLabel;
        private ToolStripLabel toolStripLabel1;
        private ToolStripButton btnAbort;
        private ToolStripDropDownButton menuOptions;
        private ToolStripMenuItem privateMemorySizeToolStripMenuItem;
        private ToolStripMenuItem handlesCountToolStripMenuItem;
        private TextBox textBox1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnPause;
        private ToolStripButton btnCollect;

        /// <summary>
        /// The exception itself is discarded; any failure ends monitoring by closing the log and
        /// the form.
        /// </summary>
        private void ExceptionSub(Exception e)
        {
            Finish();
            this.Close();
        }


        public frmMonitor(object parameters)
        {
            try
            {
                InitializeComponent();

                btnCollect.Enabled = false;
                ThreadFinished = false;
                // Ensures the log is closed if the UI thread ends without the form closing
                // normally.
                Application.ThreadExit += new EventHandler(Application_ThreadExit);
                // parameters must be a MonitorParameters; any other type throws here and the catch
                // closes the form.
                MonitorParameters mP = (MonitorParameters)parameters;
                TraceOnDemand = mP.TraceOnDemand;
                WindowsMessage = mP.WindowsMessage;

                // Set text and Out ------------------------------------------------------------------
                myProcess = Process.GetProcessById(mP.pId);
                // GetProcessById throws when no process has that id, which the catch below
                // handles.
                if (myProcess == null)
                    throw (new Exception("No process"));
                this.Text = myProcess.Id.ToString() + " " + myProcess.ProcessName;

                // Start storing -------------------------------------------------------------------
                if (!(TraceOnDemand))
                {
                    myTimer = new Timer();
                    // Interval is in milliseconds, so one sample every 2 seconds.
                    myTimer.Interval = 2000;
                    myTimer.Tick += new EventHandler(this.myTimer_Tick);
                    myTimer.Start();
                }

                currentTestDir = Application.StartupPath + "\\TestLogs" + Environment.MachineName;
                // The log directory under the startup folder is named "TestLogs" plus the machine
                // name, and is created only when absent.
                if (Directory.GetDirectories(Application.StartupPath, "TestLogs" + Environment.MachineName).Length == 0)
                    Directory.CreateDirectory(currentTestDir);

                // One file per run, named from the test name, process id and start time, so reruns
                // do not overwrite earlier logs.
                this.myLog = new StreamWriter(currentTestDir + "\\" + mP.TestName + "_processID_" + myProcess.Id.ToString() +
                                    "-.StartDate-" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") + "-Monitor.csv");

                // Column order here matches the order in which each sample row is written.
                myLog.WriteLine("DateTime,Handles Count,WorkingSet,PrivateMemorySize,VirtualMemorySize,");

                // Paint ---------------------------------------------------------------------
                // Compute the dimensions of the window
                PaintInit();
            }
            catch (Exception e)
            {
                // Closing inside the constructor disposes the form, which Run checks before
                // starting a message loop.
                ExceptionSub(e);
            }
            finally
            {
                // RunTest waits for this even when the monitor could not start.
                WebElement.evtMonitor.Set();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Other messages, and this one when TraceOnDemand is off, pass straight to the base
            // handler.
            if (TraceOnDemand && m.Msg == WindowsMessage)
            {
                ManualCollect();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Can be called repeatedly; only the first call stops the timer and closes the log.
        /// </summary>
        private void Finish()
        {
            if (!(ThreadFinished))
            {
                if (myTimer != null)
                {
                    if (myTimer.Enabled)
                    {
                        myTimer.Stop();
                        myTimer.Enabled = false;
                    }
                }

                if (myLog != null)
                    myLog.Close();
            }
            ThreadFinished = true;
        }
        // Collect required parameters
        private void ManualCollect()
        {
            try
            {
                if (myProcess == null)
                    throw (new Exception("No process"));

                if (myProcess.HasExited == true)
                {
                    // Stop monitor
                    if (!TraceOnDemand) myTimer.Stop();

                    this.textBox1.AppendText("Process has been exited" + Environment.NewLine);
                    throw (new Exception("No process"));
                }

                // Refresh process and take new information
                myProcess.Refresh();

                // The timestamp format ends with a comma so the handle count starts its own
                // column.
                myLog.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + myProcess.HandleCount + "," +
                        myProcess.WorkingSet64.ToString() + "," + myProcess.PrivateMemorySize64.ToString() + "," +
                        myProcess.VirtualMemorySize64);
                switch (prParams)
                {
                    case ProcessParams.PrivateMemorySize64:
                        processValues(myProcess.PrivateMemorySize64);
                        break;
                    case ProcessParams.HandleCount:
                        processValues(myProcess.HandleCount);
                        break;
                }
                plot.Clear(panColor);
                doPaint();

                // values is never empty here because prParams is only ever one of the two cases
                // handled above.
                this.textBox1.AppendText(values.ToArray()[values.ToArray().Length - 1].ToString() + Environment.NewLine);


            }
            catch (Exception e)
            {
                ExceptionSub(e);
            }
        }


        /// <summary>
        /// Timer-driven twin of ManualCollect; an exited process stops the timer and closes the
        /// form.
        /// </summary>
        void myTimer_Tick(object sender, System.EventArgs e)
        {
            try
            {
                if (myProcess == null)
                    throw (new Exception("No process"));

                if (myProcess.HasExited == true)
                {
                    // Stop monitor
                    myTimer.Stop();

                    this.textBox1.AppendText("Process has been exited" + Environment.NewLine);
                    throw (new Exception("No process"));
                }

                // Refresh process and take new information
                myProcess.Refresh();

                myLog.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + myProcess.HandleCount + "," +
                        myProcess.WorkingSet64.ToString() + "," + myProcess.PrivateMemorySize64.ToString() + "," +
                        myProcess.VirtualMemorySize64);
                switch (prParams)
                {
                    case ProcessParams.PrivateMemorySize64:
                        processValues(myProcess.PrivateMemorySize64);
                        break;
                    case ProcessParams.HandleCount:
                        processValues(myProcess.HandleCount);
                        break;
                }
                plot.Clear(panColor);
                doPaint();

                this.textBox1.AppendText(values.ToArray()[values.ToArray().Length - 1].ToString() + Environment.NewLine);


            }
            catch (Exception ex)
            {
                ExceptionSub(ex);
            }
        }

        /// <summary>
        /// Builds the monitor and runs a message loop for it on the calling thread until it closes.
        /// </summary>
        public static void Run(object parameters)
        {
            frmMonitor monitor = new frmMonitor(parameters);
            // A monitor that failed to start has closed itself already.
            if (!monitor.IsDisposed)
                Application.Run(monitor);
        }

        void btnStopLog_Click(object sender, EventArgs e)
        {
            Finish();
            // The log is closed, so the timer must not start again nor Collect write to it.
            btnPause.Enabled = false;
            btnCollect.Enabled = false;
        }

        void frmMonitor_FormClosing(object sender, FormClosingEventArgs e)
        {
            Finish();
        }

        private void Application_ThreadExit(object sender, System.EventArgs e)
        {
            Finish();
        }

        private void PaintInit()
        {
            // Clearing the history and y range lets a counter switch start a fresh graph in its
            // own units.
            values = new Queue<long>();

            if (myPen != null)
                myPen.Dispose();
            myPen = new Pen(Color.Red);
            panColor = grafik.BackColor;

            //Plot Y min and Max
            yMin = 100000000;
            yMax = 1;

            plotResize();
        }

        // Compute displacements to paint
        private void plotResize()
        {
            // z.B. if form gets loaded...
            if (plot != null)
            {
                plot.Clear(panColor);
                plot.Dispose();
            }

            // A new Graphics is taken so drawing uses the panel's current size.
            plot = grafik.CreateGraphics();
            size.width = grafik.Width;
            size.height = grafik.Height;

            // Integer division: a 413-pixel panel gives 4 pixels per sample, so 99 samples span
            // 396 pixels.
            xShift = grafik.Width / 100;
        }

        // Store values of counters and compute MIN/Y Max values
        private void processValues(long value)
        {
            // The bound is set 50% above a new maximum, or at half of a new minimum, to leave
            // headroom; values inside the range change nothing.
            if (value > yMax)
                yMax = value * 15 / 10;

            if (value < yMin)
                yMin = value / 2;

            // Workaround
            if (yMax == yMin)
            {
                // Keeps the scale in doPaint nonzero: if both bounds are 10, yMin becomes 5 and
                // yMax 15.
                yMin = yMax / 2;
                yMax = yMax + yMin;
            }

            values.Enqueue(value);

            // For paint purpose
            if (values.Count >= 100)
                values.Dequeue();
        }


        private void doPaint()
        {
            // Nothing is drawn before the first sample.
            if (values != null && values.Count != 0)
            {
                // Set maximun
                switch (prParams)
                {
                    case ProcessParams.HandleCount:
                        yMaxLabel.Text = yMax.ToString() + " handles";
                        yMinLabel.Text = yMin.ToString() + " handles";
                        break;
                    case ProcessParams.PrivateMemorySize64:
                        // 1048576 bytes is one megabyte; integer division truncates.
                        yMaxLabel.Text = (yMax / 1048576).ToString() + " MB";
                        yMinLabel.Text = (yMin / 1048576).ToString() + " MB";
                        break;
                }
                long[] paintDots = values.ToArray();
                firstPoint.X = 0;
                Int64 scale = yMax - yMin;
                // Maps a value to a pixel row with yMin at the bottom: height 226, yMin 20, yMax
                // 60 and a value of 40 give 226 - 20*226/40 = 113.
                firstPoint.Y = (int)(size.height - ((paintDots[0] - yMin) * size.height) / scale);

                // The first segment runs flat from x = 0 to xShift at the first value, because
                // lastPoint is built from every item, including paintDots[0].
                foreach (long item in paintDots)
                {
                    lastPoint.X = (int)(firstPoint.X + xShift);
                    lastPoint.Y = (int)(size.height - ((item - yMin) * size.height) / scale);
                    plot.DrawLine(myPen, firstPoint, lastPoint);
                    firstPoint = lastPoint;

                }

            }
        }

        void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
        }

        void grafik_Paint(object sender, PaintEventArgs e)
        {
            doPaint();
        }

        void grafik_SizeChanged(object sender, EventArgs e)
        {
            plotResize();
        }

        void btnAbort_Click(object sender, EventArgs e)
        {

        }

        void handlesCountToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Switching the counter discards the existing history because the units differ.
            prParams = ProcessParams.HandleCount;
            PaintInit();
        }

        void privateMemorySizeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            prParams = ProcessParams.PrivateMemorySize64;
            PaintInit();
        }

        void btnPause_Click(object sender, EventArgs e)
        {
            // Checked is toggled by hand; while paused, Collect is enabled so samples can still be
            // taken manually. In on-demand mode only the button states change.
            if (btnPause.Checked)
            {
                if (!(TraceOnDemand)) myTimer.Start();
                btnPause.Checked = false;
                btnCollect.Enabled = false;
            }
            else
            {
                if (!(TraceOnDemand)) myTimer.Stop();
                btnPause.Checked = true;
                btnCollect.Enabled = true;
            }
        }

        void btnCollect_Click(object sender, EventArgs e)
        {
            ManualCollect();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // plot and myPen are created outside the components container, so they are released
            // here.
            if (disposing)
            {
                if (plot != null)
                    plot.Dispose();
                if (myPen != null)
                    myPen.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the sample text box on the left, the min/max labels and the graph panel, and
        /// wires the panel's Paint and SizeChanged events to redraw and resize the plot.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMonitor));
            this.toolStripContainer1 = new ToolStripContainer();
            this.textBox1 = new TextBox();
            this.yMinLabel = new Label();
            this.yMaxLabel = new Label();
            this.grafik = new Panel();
            this.toolStrip1 = new ToolStrip();
            this.toolStripLabel1 = new ToolStripLabel();
            this.btnStopLog = new ToolStripButton();
            this.btnAbort = new ToolStripButton();
            this.menuOptions = new ToolStripDropDownButton();
            this.privateMemorySizeToolStripMenuItem = new ToolStripMenuItem();
            this.handlesCountToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.btnPause = new ToolStripButton();
            this.btnCollect = new ToolStripButton();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripContainer1
            // 
            this.toolStripContainer1.ContentPanel.Controls.Add(this.textBox1);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.yMinLabel);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.yMaxLabel);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.grafik);
            this.toolStripContainer1.ContentPanel.Size = new Size(544, 232);
            this.toolStripContainer1.Dock = DockStyle.Fill;
            this.toolStripContainer1.Location = new Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.Size = new Size(544, 257);
            this.toolStripContainer1.TabIndex = 1;
            this.toolStripContainer1.Text = "toolStripContainer1";
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStrip1);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.textBox1.Location = new Point(6, 19);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = ScrollBars.Vertical;
            this.textBox1.Size = new Size(116, 194);
            this.textBox1.TabIndex = 2;
            // 
            // yMinLabel
            // 
            this.yMinLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.yMinLabel.AutoSize = true;
            this.yMinLabel.Location = new Point(3, 216);
            this.yMinLabel.Name = "yMinLabel";
            this.yMinLabel.Size = new Size(29, 13);
            this.yMinLabel.TabIndex = 0;
            this.yMinLabel.Text = "yMin";
            // 
            // yMaxLabel
            // 
            this.yMaxLabel.AutoSize = true;
            this.yMaxLabel.Location = new Point(3, 3);
            this.yMaxLabel.Name = "yMaxLabel";
            this.yMaxLabel.Size = new Size(32, 13);
            this.yMaxLabel.TabIndex = 0;
            this.yMaxLabel.Text = "yMax";
            // 
            // grafik
            // 
            this.grafik.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grafik.Location = new Point(128, 3);
            this.grafik.Name = "grafik";
            this.grafik.Size = new Size(413, 226);
            this.grafik.TabIndex = 1;
            this.grafik.Paint += new PaintEventHandler(this.grafik_Paint);
            this.grafik.SizeChanged += new EventHandler(this.grafik_SizeChanged);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = DockStyle.None;
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
                this.toolStripLabel1,
                this.btnStopLog,
                this.btnAbort,
                this.menuOptions,
                this.toolStripSeparator1,
                this.btnPause,
                this.btnCollect});
            this.toolStrip1.Location = new Point(3, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(401, 25);
            this.toolStrip1.TabIndex = 0;
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new Size(130, 22);
            this.toolStripLabel1.Text = "PrivateMemorySize Graph";
            // 
            // btnStopLog
            // 
            this.btnStopLog.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.btnStopLog.Image = ((Image)(resources.GetObject("btnStopLog.Image")));
            this.btnStopLog.ImageTransparentColor = Color.Magenta;
            this.btnStopLog.Name = "btnStopLog";
            this.btnStopLog.Size = new Size(53, 22);
            this.btnStopLog.Text = "Stop Log";
            this.btnStopLog.Click += new EventHandler(this.btnStopLog_Click);
            // 
            // btnAbort
            // 
            this.btnAbort.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.btnAbort.Enabled = false;
            this.btnAbort.Image = ((Image)(resources.GetObject("btnAbort.Image")));
            this.btnAbort.ImageTransparentColor = Color.Magenta;
            this.btnAbort.Name = "btnAbort";
            this.btnAbort.Size = new Size(62, 22);
            this.btnAbort.Text = "Abort Test";
            this.btnAbort.Click += new EventHandler(this.btnAbort_Click);
            // 
            // menuOptions
            // 
            this.menuOptions.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.menuOptions.DropDownItems.AddRange(new ToolStripItem[] {
                this.privateMemorySizeToolStripMenuItem,
                this.handlesCountToolStripMenuItem});
            this.menuOptions.Image = ((Image)(resources.GetObject("menuOptions.Image")));
            this.menuOptions.ImageTransparentColor = Color.Magenta;
            this.menuOptions.Name = "menuOptions";
            this.menuOptions.Size = new Size(57, 22);
            this.menuOptions.Text = "Options";
            // 
            // privateMemorySizeToolStripMenuItem
            // 
            this.privateMemorySizeToolStripMenuItem.Name = "privateMemorySizeToolStripMenuItem";
            this.privateMemorySizeToolStripMenuItem.Size = new Size(182, 22);
            this.privateMemorySizeToolStripMenuItem.Text = "Private Memory Size";
            this.privateMemorySizeToolStripMenuItem.Click += new EventHandler(this.privateMemorySizeToolStripMenuItem_Click);
            // 
            // handlesCountToolStripMenuItem
            // 
            this.handlesCountToolStripMenuItem.Name = "handlesCountToolStripMenuItem";
            this.handlesCountToolStripMenuItem.Size = new Size(182, 22);
            this.handlesCountToolStripMenuItem.Text = "Handles Count";
            this.handlesCountToolStripMenuItem.Click += new EventHandler(this.handlesCountToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 25);
            // 
            // btnPause
            // 
            this.btnPause.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.btnPause.Image = ((Image)(resources.GetObject("btnPause.Image")));
            this.btnPause.ImageTransparentColor = Color.Magenta;
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new Size(40, 22);
            this.btnPause.Text = "Pause";
            this.btnPause.Click += new EventHandler(this.btnPause_Click);
            // 
            // btnCollect
            // 
            this.btnCollect.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.btnCollect.Image = ((Image)(resources.GetObject("btnCollect.Image")));
            this.btnCollect.ImageTransparentColor = Color.Magenta;
            this.btnCollect.Name = "btnCollect";
            this.btnCollect.Size = new Size(43, 22);
            this.btnCollect.Text = "Collect";
            this.btnCollect.Click += new EventHandler(this.btnCollect_Click);
            // 
            // frmMonitor
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(544, 257);
            this.Controls.Add(this.toolStripContainer1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMonitor";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "frmMonitor";
            this.FormClosing += new FormClosingEventHandler(this.frmMonitor_FormClosing);
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.ContentPanel.PerformLayout();
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
