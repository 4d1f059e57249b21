/*
 * Drives an Internet Explorer process through COM for scripted tests. RunTest starts or attaches
 * to an IE process, finds its IWebBrowser2 among the shell windows, opens a CSV log and can start
 * a monitor thread. GetWindow then polls for a window of that process whose frames report complete
 * and stores the matching document in m_currentElement. GetElement narrows that document to one
 * element, and Click, SetText, SetAttribute and the other actions act on that element and release
 * it. m_currentElement carries each step's result to the next, so every action needs a fresh
 * GetWindow and GetElement, while ExceptionSub logs each failure, closes the log and the caller
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SHDocVw;
using mshtml;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using WebAuto;
using WebAutomation.API.Interop;
namespace WebAuto
{
    /// <summary>
    /// Identifies a DHTML element.
    /// </summary>
    public class WebElement:IElement
    {
        /// <summary>
        /// Click and BrutalClick reset this before starting the click thread and set it only after
        /// releasing their own wrapper of the element, and the click thread waits on it before
        /// touching the element; being static, it is shared by every WebElement.
        /// </summary>
        public static System.Threading.ManualResetEvent evtWeb = new ManualResetEvent(false);
        /// <summary>
        /// Set by the monitor thread once it is ready, or once it has failed to start. RunTest resets
        /// it and blocks on it with no timeout whenever monitoring is enabled.
        /// </summary>
        public static System.Threading.ManualResetEvent evtMonitor = new ManualResetEvent(false);
        /// <summary>
        /// Zero means no IE window has been found yet; RunTest loops until GetIE returns a non-zero
        /// handle, and GetWindow replaces it with each window it finds.
        /// </summary>
        private volatile IntPtr winHandle;
        /// <summary>
        /// Default of 30 seconds, changed through GetWindow_TimeOut and checked once per GetWindow
        /// pass.
        /// </summary>
        private TimeSpan getWindowTimeOut = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Sleep in milliseconds used between every poll and step.
        /// </summary>
        private const int msWaitTime = 1;
        /// <summary>
        /// Stays null until RunTest finds the shell window whose HWND equals winHandle.
        /// </summary>
        private volatile SHDocVw.IWebBrowser2 WebBrowser;
        private Process m_IEProcess;
        /// <summary>
        /// Holds the document after GetWindow and the element after GetElement; every action ends
        /// with FinalReleaseComObject on it and sets it to null.
        /// </summary>
        volatile private Object m_currentElement;
        private string currentTestName;
        private string currentTestDir;
        /// <summary>
        /// GetWindow's iteration cap, 3,000,000 passes. Each pass sleeps at least three times, so
        /// the 30-second getWindowTimeOut always ends the loop first.
        /// </summary>
        private int getWindowMaxPasses = 3 * 1000 * 1000;
        /// <summary>
        /// Set by RunTest and after each click; GetWindow measures elapsed from it.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// The text ExceptionSub writes as the error page.
        /// </summary>
        private string body = "";
        /// <summary>
        /// Time from startTime to the last successful GetWindow, written by Click and BrutalClick;
        /// for example 3.25 s is logged as "3,seconds,250,(milliseconds)", because TotalSeconds is
        /// truncated to an int.
        /// </summary>
        private TimeSpan elapsed;
        /// <summary>
        /// Opened by RunTest and closed by ExceptionSub or by Finish; it stays null until an IE
        /// process has been found.
        /// </summary>
        StreamWriter logFile;
        /// <summary>
        /// The url of the last RunTest or GetWindow, quoted at the end of each "Document Loaded"
        /// log line.
        /// </summary>
        string UrlParameter;
        /// <summary>
        /// The last window handle found; GetWindow with newWindow set skips a window equal to it.
        /// </summary>
        volatile IntPtr prevWinHandle;
        /// <summary>
        /// Guards Finish so that "Log Ended" is written only while the log is still open.
        /// </summary>
        bool CurrentScriptFinished = false;
        private Dialog m_dialog;
        private bool TraceOnDemand;
        /// <summary>
        /// The registered message id when TraceOnDemand is on, otherwise 0; it is passed to the
        /// monitor and sent by WriteTrace.
        /// </summary>
        private int WindowsMessage = 0;
        /// <summary>
        /// The monitor window found after the monitor thread starts; it stays zero when monitoring
        /// is off.
        /// </summary>
        private IntPtr MonitorHandle;

        /// <summary>
        /// Writes body to an error page and an "Test Aborted" line to the log, then closes the log.
        /// Callers invoke it only when logFile is set, which also means m_IEProcess is set.
        /// </summary>
        private void ExceptionSub(Exception e)
        {

            // The file name follows the pattern
            // <dir>\<test>_processID_<pid>-.StartDate-<day-month-year_hour-minute-second>-Error.html,
            // for example Login_processID_1234 followed by the start time.
            StreamWriter sw = new StreamWriter(currentTestDir + "\\" + currentTestName +
                                                "_processID_" + m_IEProcess.Id.ToString() +
                                                "-.StartDate-" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") +
                                                "-Error.html");


            try
            {
                sw.Write(body);
                sw.Close();
            }
            catch (Exception)
            {
                // Closes the writer on a failed write as well, so the file handle is not left
                // open.
                if (sw != null) { sw.Close(); }
            }
            finally
            {
                // Writes one CSV row: a timestamp, "Test Aborted", then one quoted field holding
                // the message, the type and method of TargetSite, the source and the stack trace,
                // separated by colons.
                logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Test Aborted,\"" +
                    "Message - " + e.Message + ":" +
                    "Type Name - " + e.TargetSite.ReflectedType.FullName + ":" +
                    "Method Name - " + e.TargetSite.Name + ":" +
                    "Source - " + e.Source + ":" +
                    "Stack Trace - " + e.StackTrace + "\"");

                logFile.Close();
                // Later calls to Finish then skip the closed log.
                CurrentScriptFinished = true;
            }
        }
        public WebElement(bool TraceOnDemand)
        {
            this.TraceOnDemand = TraceOnDemand;
            // The message is registered only for trace-on-demand; otherwise WriteTrace would send
            // message 0.
            if (this.TraceOnDemand)
            {
                WindowsMessage = myFunctions.RegisterWindowMessage_int("{E4D58BFF-E138-487d-8B0F-770DD436C842}");
            }
            else
            {
                WindowsMessage = 0;
            }
            // Hooks ThreadExit so that the log is closed through Finish when a UI thread exits,
            // even if the script never calls Finish.
            Application.ThreadExit += new EventHandler(Application_ThreadExit);
        }

        public WebElement(String pars)
        {
        }
        void Application_ThreadExit(object sender, EventArgs e)
        {
            // Finish is guarded by CurrentScriptFinished, so a second call after the script's own
            // Finish writes nothing.
            Finish();
        }
        /// <summary>
        /// To be run by the user to initialize the WebElement.
        /// Attaches the WebElement to the IE browser instance of the process that owns the given window,
        /// found among the shell windows by its window handle.
        /// </summary>
        /// <param name="hwnd">A window of the IE process to attach to</param>
        /// <param name="EnableMonitoring">Whether to start monitoring of the IE process</param>

        public void RunTest(IntPtr hwnd,bool EnableMonitoring)
        {
            try
            {
                // Resets per-run state so the same WebElement can start another test.
                CurrentScriptFinished = false;
                m_currentElement = null;
                m_IEProcess = null;
                WebBrowser = null;
                winHandle = System.IntPtr.Zero;
                // The thread name becomes the test name and the prefix of every log file; an
                // unnamed thread gives "NoName".
                if (System.Threading.Thread.CurrentThread.Name == null)
                {
                    currentTestName = "NoName";
                }
                else
                {
                    currentTestName = System.Threading.Thread.CurrentThread.Name;
                }

                // The machine name is appended with no separator, for example
                // StartupPath\TestLogsPC01.
                currentTestDir = Application.StartupPath + "\\TestLogs" + System.Environment.MachineName;
                // Creates the directory only when it is missing, so earlier logs are kept.
                if (Directory.GetDirectories(Application.StartupPath, "TestLogs" + System.Environment.MachineName).Length == 0)
                {
                    Directory.CreateDirectory(currentTestDir);
                }
                IntPtr processId = System.IntPtr.Zero;
                // Takes the process id from the owner of hwnd; the IE process is then found by
                // that id.
                myFunctions.GetWindowThreadProcessId(hwnd, out processId);
                m_IEProcess = System.Diagnostics.Process.GetProcessById(processId.ToInt32());
                
                Thread.Sleep(msWaitTime);
                // Waits for the process to become idle, then polls Responding every millisecond
                // with no time limit.
                m_IEProcess.WaitForInputIdle();

                while (m_IEProcess.Responding == false)
                {
                    Thread.Sleep(msWaitTime);
                }
              
            
                // Same name pattern as the error page but ending in -TestLog.csv; one log per
                // process and start time.
                logFile = new StreamWriter(currentTestDir + "\\" + currentTestName +
                                                           "_processID_" + m_IEProcess.Id.ToString() +
                                                           "-.StartDate-" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") +
                                                           "-TestLog.csv");


                logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Log Started");

                // The outer loop repeats the shell-window scan until a window matches; the inner
                // loop retries GetIE with no sleep and swallows its exceptions until it returns a
                // non-zero handle.
                while (WebBrowser == null)
                {
                    while(System.IntPtr.Zero.Equals(winHandle))
                    {
                        try
                        {
    
                            winHandle = myFunctions.GetIE(m_IEProcess.Id);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    // Walks the open shell windows and keeps the one whose HWND equals winHandle;
                    // objects that fail the IWebBrowser2 cast or the HWND read are skipped by the
                    // catch blocks.
                    SHDocVw.ShellWindowsClass sw = new ShellWindowsClass();
                    foreach (Object Window in sw)
                    {
                        try
                        {
                            if (winHandle.ToInt32() == ((SHDocVw.IWebBrowser2)Window).HWND)
                            {
                                WebBrowser = (IWebBrowser2)Window;
                                break;
                            }

                        }
                        catch (System.Runtime.InteropServices.COMException)
                        { 
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }

                // Recorded so that GetWindow with newWindow set skips this starting window.
                prevWinHandle = winHandle;
                {
                    // Starts the clock for the first elapsed time.
                    startTime = DateTime.Now;
                    // This overload navigates nowhere, so the log line's url field is empty until
                    // GetWindow sets one.
                    UrlParameter = "";
                    {
                        if (EnableMonitoring)
                        {
                            // The monitor receives the IE pid, test name and trace settings; as a
                            // background thread it does not keep the process alive.
                            Thread threadObj = new Thread(new ParameterizedThreadStart(frmMonitor.Run));
                            MonitorParameters parameters = new MonitorParameters();
                            parameters.pId = m_IEProcess.Id;
                            parameters.TestName = currentTestName;
                            parameters.TraceOnDemand = TraceOnDemand;
                            parameters.WindowsMessage = WindowsMessage;
                            threadObj.IsBackground = true;
                            // evtMonitor is static, so an earlier run may have left it set.
                            evtMonitor.Reset();
                            threadObj.Start(parameters);
                            // Blocks until the monitor signals readiness.
                            evtMonitor.WaitOne();
                            // Scans every thread of this process for the monitor window, whose
                            // title matches "<pid> <process name>", and stops at the first found.
                            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                            {
                                myFunctions.Get_Monitor(t.Id, m_IEProcess.Id.ToString() + " " + m_IEProcess.ProcessName, out MonitorHandle);
                                if (!MonitorHandle.Equals(System.IntPtr.Zero))
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors raised before the log is opened, such as a failed process lookup, are
                // rethrown without an error page.
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }
        }
        /// <summary>
        /// Starts a new IE process from a fixed path instead of attaching, then finds its browser,
        /// navigates to url and can start monitoring, with the same steps and log naming as the
        /// window-handle overload.
        /// </summary>
        public void RunTest(String url,bool EnableMonitoring)
        {            
            try
            {
                CurrentScriptFinished = false;
                m_currentElement = null;
                m_IEProcess = null;
                WebBrowser = null;
                winHandle = System.IntPtr.Zero;
            
                if (System.Threading.Thread.CurrentThread.Name == null)
                {
                    currentTestName = "NoName";
                }
                else
                {
                    currentTestName = System.Threading.Thread.CurrentThread.Name;
                }

                currentTestDir = Application.StartupPath + "\\TestLogs" + System.Environment.MachineName;
                if (Directory.GetDirectories(Application.StartupPath, "TestLogs" + System.Environment.MachineName).Length == 0)
                {
                    Directory.CreateDirectory(currentTestDir);
                }

                // The process is started from this fixed path, so RunTest fails here when the
                // executable is not at that location.
                m_IEProcess = System.Diagnostics.Process.Start("C:\\Program Files\\Internet Explorer\\IEXPLORE.EXE");
                Thread.Sleep(msWaitTime);
                // Same idle wait and unbounded Responding poll as the other overload.
                m_IEProcess.WaitForInputIdle();

                while (m_IEProcess.Responding == false)
                {
                    Thread.Sleep(msWaitTime);
                }

                logFile = new StreamWriter(currentTestDir + "\\" + currentTestName +
                                                           "_processID_" + m_IEProcess.Id.ToString() +
                                                           "-.StartDate-" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") +
                                                           "-TestLog.csv");


                logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Log Started");

                // Same browser search as the other overload: retry GetIE until non-zero, then
                // match HWND among the shell windows.
                while (WebBrowser == null)
                {
                    while (System.IntPtr.Zero.Equals(winHandle))
                    {
                        try
                        {
                            winHandle = myFunctions.GetIE(m_IEProcess.Id);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    SHDocVw.ShellWindowsClass sw = new ShellWindowsClass();
                    foreach (Object Window in sw)
                    {
                        try
                        {
                            if (winHandle.ToInt32() == ((SHDocVw.IWebBrowser2)Window).HWND)
                            {
                                WebBrowser = (IWebBrowser2)Window;
                                break;
                            }

                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
                prevWinHandle = winHandle;
                {
                    // The same new Object is passed by reference for the flags, target frame, post
                    // data and headers arguments of Navigate.
                    Object flagsObj = new Object();
                    startTime = DateTime.Now;
                    UrlParameter = url;
                    // startTime is taken before Navigate, so the first elapsed time includes the
                    // page load.
                    WebBrowser.Navigate(url, ref flagsObj, ref flagsObj, ref flagsObj, ref flagsObj);
                    {
                        if (EnableMonitoring)
                        {
                            Thread threadObj = new Thread(new ParameterizedThreadStart(frmMonitor.Run));
                            MonitorParameters parameters = new MonitorParameters();
                            parameters.pId = m_IEProcess.Id;
                            parameters.TestName = currentTestName;
                            parameters.TraceOnDemand = TraceOnDemand;
                            parameters.WindowsMessage = WindowsMessage;
                            threadObj.IsBackground = true;
                            evtMonitor.Reset();
                            threadObj.Start(parameters);
                            evtMonitor.WaitOne();
                            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                            {
                                myFunctions.Get_Monitor(t.Id, m_IEProcess.Id.ToString() + " " + m_IEProcess.ProcessName, out MonitorHandle);
                                if (!MonitorHandle.Equals(System.IntPtr.Zero))
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }
            
        }

        /// <summary>
        /// To be run by the user after tests complete to properly release resources.
        /// </summary>
        public void Finish()
        {
            // Writes "Log Ended" only when the log is open and ExceptionSub has not closed it; the
            // flag is set either way.
            if (!CurrentScriptFinished)
            {

                if (logFile != null)
                {
                    logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Log Ended");
                    logFile.Close();
                }
            }
            CurrentScriptFinished = true;
        }

        /// <summary>
        /// Called to poll for a browser instance in IE, where the IE contains the HTMLView or a Frame that contains the Webelement
        /// with the specified URL
        /// </summary>
        /// <param name="url">The URL of the IE window in which the element is found</param>
        /// <returns>WebElement, allowing the element to be modified to reference the HTML element stated</returns>

        public IElement GetWindow(int dialogMain, bool newWindow, string url)
        {
            try
            {

                // Start of the wall-clock measure compared with getWindowTimeOut on each pass.
                DateTime timeBegin = DateTime.Now;
                UrlParameter = url;
                TimeSpan curFindElementTime;
                 
                IntPtr handleReceived = System.IntPtr.Zero;
                // The loop ends through break on success, through the getWindowTimeOut exception, or
                // after getWindowMaxPasses passes.
                for (int i = 0; i <= getWindowMaxPasses; )
                {
                    handleReceived = System.IntPtr.Zero;
                    Thread.Sleep(msWaitTime);
                    // dialogMain equal to 1 searches the main IE window; any other value searches
                    // the active IE dialog of the process.
                    if (dialogMain == 1)
                    {
                        //Find an IE window that is part of a thread associated with a process id.
                        handleReceived = myFunctions.FindMainIEWindow(m_IEProcess.Id);
                    }
                    else
                    {
                        handleReceived = myFunctions.FindActiveIEDialog(m_IEProcess.Id);
                    }
                    // With newWindow set, the window found last time counts as not found, so only
                    // a different window, for example a popup opened by a click, is accepted.
                    if (newWindow)
                    {
                        if (handleReceived == prevWinHandle) handleReceived = System.IntPtr.Zero;
                    }
                    Thread.Sleep(msWaitTime);
                    // Releases the document or element left from the previous pass or the previous
                    // step, so a failed pass leaves m_currentElement null.
                    if (m_currentElement != null)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        Marshal.FinalReleaseComObject(m_currentElement);
                    }
                    m_currentElement = null;
                    if (!handleReceived.Equals(System.IntPtr.Zero))
                    {
                        Thread.Sleep(msWaitTime);
                        // Only windows for which CheckIEFramesComplete returns 1 are searched for the
                        // url.
                        int result = myFunctions.CheckIEFramesComplete(0, handleReceived);
                        if (result == 1)
                            {
                                IntPtr iunk = myFunctions.FindIE(url, handleReceived);
                                if (!iunk.Equals(System.IntPtr.Zero))
                                {
                                    // Wraps the pointer returned by FindIE as a managed object;
                                    // GetElement later casts it to IHTMLDocument2 and
                                    // IHTMLDocument3.
                                    m_currentElement = Marshal.GetObjectForIUnknown(iunk);
                                    break;
                                }
                            }
                    }
                    Thread.Sleep(msWaitTime);
                    i++;
                    curFindElementTime = DateTime.Now - timeBegin;
                    // Throws once the wall-clock time passes getWindowTimeOut. With the default values
                    // this is the normal way the loop ends when nothing is found.
                    if ((curFindElementTime > getWindowTimeOut) && (i < getWindowMaxPasses))
                    {
                        throw (new Exception("GetWindow function: Too many seconds wait"));
                    }
                    
                }
                // Stores the found handle for Click, BrutalClick and BrutalSetText, and for the
                // newWindow check of the next call.
                if (!handleReceived.Equals(System.IntPtr.Zero))
                {
                    winHandle = handleReceived;
                    prevWinHandle = handleReceived;
                }

                // Reached when the loop ends without a document, for example after
                // getWindowMaxPasses passes when that cap is set low.
                if (m_currentElement == null)
                {
                    throw (new Exception("specified page is not found"));
                }

                // Time from RunTest or the last click until the page was found, written by the
                // next Click.
                elapsed = DateTime.Now - startTime;

                return this;


            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }

                throw e;
            }
        }

        /// <summary>
        /// Called to find an element on the HTML page, by a portion of its outerHTML property, or required attributes
        /// </summary>
        /// <param name="parameters">A string used to find the element, based on parts of its outerHTML</param>
        public IElement GetElement(String parameters)
        {
            try
            {

                // Stays empty when parameters carries no "id=" piece.
                string idElement = "";

                // Extraction of id property from parameters
                // Example of parameters
                // <a class=nav href="task.asp?TASK=metrics_hob" tabindex="20" target="Metrics">
                //</a>     -> id = ""
                // <DIV id=vs_explorer2x style="POSITION: static"> -> id = "vs_explorer2x" 
                //<LI id=ctl00_MenuNavigationPanel_dbiSizing style="MARGIN-TOP: 0px; VISIBILITY: visible" ypos="22" selectedItem="False">>SLOC Estimation -> id = "ctl00_MenuNavigationPanel_dbiSizing"  

                string[] str = parameters.Split(' ');
                // Looks at space-separated pieces and takes the first one containing "id=". For
                // "<DIV id=vs_explorer2x style=..." the piece "id=vs_explorer2x" gives
                // "vs_explorer2x"; for "<LI id=ctl00_x>" the text is cut at '>', giving "ctl00_x".
                foreach (string s in str)
                {
                    if (s.Contains("id="))
                    {
                        string[] str2 = s.Split('=');
                        // Takes the text after the last '=', so only the value of the piece
                        // remains.
                        idElement = str2[str2.Length - 1];
                        int ind = idElement.IndexOf('>');
                        if (ind == -1)
                        {
                            break;
                        }
                        else
                        {

                            idElement = idElement.Substring(0, ind);
                        }
                        break;
                    }
                }
                {
                
                        bool onFindElement = false;
                        // Requires a document from GetWindow; when m_currentElement is null, as
                        // after any action, the method ends in the "HTML Element is not found"
                        // exception.
                        if (m_currentElement != null)
                        {
                            Thread.Sleep(msWaitTime);
                            IHTMLDocument2 htmlDocument2 = (IHTMLDocument2)m_currentElement;
                            IHTMLDocument3 htmlDocument3 = (IHTMLDocument3)m_currentElement;
                            IHTMLElement htmlTmp = htmlDocument3.getElementById(idElement);
                            // When the id lookup fails, every element in document.all is scanned
                            // and compared by full outerHTML or by id.
                            if (htmlTmp == null)
                            {
                                Thread.Sleep(msWaitTime);
                                
                                IHTMLElementCollection collection = htmlDocument2.all;
                                for (int i = 0; i < collection.length; i++)
                                {
                                    // item is called with i as both the name and the index
                                    // argument.
                                    IHTMLElement element = (IHTMLElement)collection.item(i, i);
                                    
                                    
                                    Thread.Sleep(msWaitTime);
                                    
                                    if (element.outerHTML != null)
                                    {
                                        
                                        Thread.Sleep(msWaitTime);
                                        int ind = 0;
                                        
                                        // Skips any text before the first '<' in outerHTML; for
                                        // example "\r\n<DIV ...>" gives ind 2, so only "<DIV ...>"
                                        // is compared.
                                        if (element.outerHTML.IndexOf("<") == 0)
                                        {
                                            Thread.Sleep(msWaitTime);
                                            ind = 0;
                                        }
                                        else
                                        {
                                            
                                            Thread.Sleep(msWaitTime);
                                            ind = element.outerHTML.IndexOf("<");
                                        }

                                        // A match needs parameters to equal the whole remaining
                                        // outerHTML; otherwise an element whose id equals the
                                        // extracted id is accepted. On a match the document is
                                        // released and replaced by the element.
                                        if (parameters.Equals(element.outerHTML.Substring(ind)))
                                        {
                                            
                                            Thread.Sleep(msWaitTime);
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            Marshal.FinalReleaseComObject(m_currentElement);
                                            m_currentElement = null;

                                            m_currentElement = element;
                                            onFindElement = true;
                                            break;

                                        }
                                        else if (element.id == idElement)
                                        {
                                            
                                            Thread.Sleep(msWaitTime);
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            Marshal.FinalReleaseComObject(m_currentElement);
                                            m_currentElement = null;

                                            m_currentElement = element;
                                            onFindElement = true;
                                            break;
                                        }
                                        
                                        Thread.Sleep(msWaitTime);
                                        
                                    }

                                    
                                    // Each element that did not match is released before the next
                                    // index; a matched one leaves the loop by break and is kept.
                                    Thread.Sleep(msWaitTime);
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    Marshal.FinalReleaseComObject(element);
                                    element = null;

                                }
                                
                                Thread.Sleep(msWaitTime);
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                // The collection and the document interface are released once the
                                // scan ends.
                                Marshal.FinalReleaseComObject(collection);
                                collection = null;
                                Marshal.FinalReleaseComObject(htmlDocument2);
                                htmlDocument2 = null;
                                
                            }
                            else
                            {
                                // The id lookup succeeded: the document wrappers are released and
                                // htmlTmp becomes the current element without any scan.
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                try
                                {
                                    Marshal.FinalReleaseComObject(htmlDocument2);
                                    htmlDocument2 = null;
                                    Marshal.FinalReleaseComObject(htmlDocument3);
                                    htmlDocument3 = null;
                                }
                                catch (System.Exception)
                                {
                                }

                                
                                
                                // htmlDocument2, htmlDocument3 and m_currentElement are casts of
                                // one object, so this releases the same document again outside the
                                // try.
                                Marshal.FinalReleaseComObject(m_currentElement);
                                m_currentElement = null;
                                m_currentElement = htmlTmp;
                                onFindElement = true;
                            }
                        }

                        if (!onFindElement)
                        {
                            throw (new Exception("HTML Element is not found"));
                        }
                   
                }
                return this; // This allows the user to chain operations -- typing element.Click() etc.
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }

                throw e;
            }
        }


        /// <summary>
        /// Call to click a button.
        /// </summary>
        public void Click()
        {
            try
            {

                // Reset before the thread starts, so the click thread blocks until this thread has
                // released its wrapper below.
                evtWeb.Reset();
                IHTMLElement2Wrapper wrapper = new IHTMLElement2Wrapper(winHandle);

                // The click runs on a separate background thread while this thread waits on
                // ClickedEvent.
                Thread thread = new Thread(new ParameterizedThreadStart(wrapper.iClickCommon));
                ClickParameters parameters = new ClickParameters();
                thread.IsBackground = true;
                thread.Name = "click thread";
                // GetIUnknownForObject adds a reference and GetUniqueObjectForIUnknown builds a
                // separate runtime wrapper, so the later FinalReleaseComObject on m_currentElement
                // does not cut off the thread's copy; Marshal.Release drops the reference just
                // added.
                IntPtr unknown = Marshal.GetIUnknownForObject(m_currentElement);
                parameters.element = Marshal.GetUniqueObjectForIUnknown(unknown);
                Marshal.Release(unknown);
                parameters.wHandle = winHandle;
                thread.Start(parameters);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Releases this thread's wrapper, then evtWeb lets the click thread go on.
                Marshal.FinalReleaseComObject(m_currentElement);
                m_currentElement = null;
                evtWeb.Set();
                // Returns once iClickCommon sets ClickedEvent, which happens just before it calls
                // click().
                wrapper.ClickedEvent.WaitOne();
                // Logs the time of the GetWindow that found the page, for example
                // "3,seconds,250,(milliseconds)" and the quoted url.
                logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Document Loaded," +
                ((int)elapsed.TotalSeconds).ToString() + ",seconds," + elapsed.Milliseconds.ToString() + ",(milliseconds),\"" + UrlParameter + "\"");

                // The next GetWindow measures from this click.
                startTime = DateTime.Now;

            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }

        }

        /// <summary>
        /// Used to set a text string in a web element.
        /// </summary>
        /// <param name="text">The string of text to put into the element</param>
        public void SetText(String text)
        {
            try
            {
                // A TEXTAREA, detected by the case-sensitive text "</TEXTAREA>" in outerHTML, gets
                // its value property set; any other element is focused, clicked, gets a "value"
                // attribute and is blurred, all while capture is held.
                if (((IHTMLElement)m_currentElement).outerHTML.Contains("</TEXTAREA>"))
                {

                    ((IHTMLElement2)m_currentElement).focus();
                    ((IHTMLElement)m_currentElement).click();
                    ((IHTMLTextAreaElement)m_currentElement).value = text;
                }
                else
                {

                    ((IHTMLElement2)m_currentElement).setCapture(true);
                    ((IHTMLElement2)m_currentElement).focus();
                    ((IHTMLElement)m_currentElement).click();
                    ((IHTMLElement)m_currentElement).setAttribute("value", text, 0);
                    ((IHTMLElement2)m_currentElement).blur();
                    ((IHTMLElement2)m_currentElement).releaseCapture();
                }
                // The element is released after the action, so GetWindow and GetElement are needed
                // before the next action.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Marshal.FinalReleaseComObject(m_currentElement);
                m_currentElement = null;
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }

        }


        /// <summary>
        /// Used to set an attribute of a web element and then click the element.
        /// </summary>
        /// <param name="attributeName">The name of the attribute to set</param>
        /// <param name="attributeValue">The value to give the attribute</param>
        public void SetAttribute(String attributeName, String attributeValue)
        {
            try
            {
                    ((IHTMLElement)m_currentElement).setAttribute(attributeName, attributeValue, 0);
                    ((IHTMLElement)m_currentElement).click();

                // Releases the element after setting the attribute and clicking, like the other
                // actions.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Marshal.FinalReleaseComObject(m_currentElement);
                m_currentElement = null;
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }

        }

        /// <summary>
        /// Only releases the current element and clears m_currentElement.
        /// </summary>
        public void SetSelect(int selectTagFull)
        {
            try
            {
               
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Marshal.FinalReleaseComObject(m_currentElement);
                m_currentElement = null;
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }

        }

        /// <summary>
        /// Same handshake as Click, but the thread runs iClickBrutal, which scrolls, shows a modal
        /// notice and then clicks at the element's centre point.
        /// </summary>
        public void BrutalClick()
        {
            try
            {
                evtWeb.Reset();
                IHTMLElement2Wrapper wrapper = new IHTMLElement2Wrapper(winHandle);

                    Thread thread = new Thread(new ParameterizedThreadStart(wrapper.iClickBrutal));
                    ClickParameters parameters = new ClickParameters();
                    thread.IsBackground = true;
                    thread.Name = "click thread";
                    IntPtr unknown = Marshal.GetIUnknownForObject(m_currentElement);
                    parameters.element = Marshal.GetUniqueObjectForIUnknown(unknown);
                    Marshal.Release(unknown);
                    parameters.wHandle = winHandle;
                    thread.Start(parameters);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    Marshal.FinalReleaseComObject(m_currentElement);
                    m_currentElement = null;
                    evtWeb.Set();
                    // Blocks until the notice is closed and the coordinate click has been sent,
                    // because iClickBrutal sets ClickedEvent only after that.
                    wrapper.ClickedEvent.WaitOne();
                    logFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss,") + "Document Loaded," +
                    ((int)elapsed.TotalSeconds).ToString() + ",seconds," + elapsed.Milliseconds.ToString() + ",(milliseconds),\"" + UrlParameter + "\"");
                    startTime = DateTime.Now;
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }
        }
        /// <summary>
        /// Types str as keystrokes into the element after activating the IE window and focusing,
        /// scrolling to and clicking the element.
        /// </summary>
        public void BrutalSetText(string str)
        {
            try
            {
                // Brings the IE window forward so that the keystrokes from SendKeys reach it.
                myFunctions.SetIEActive(winHandle);
                ((IHTMLElement2)m_currentElement).focus();

                ((IHTMLElement)m_currentElement).scrollIntoView(true);
                ((IHTMLElement)m_currentElement).click();

                // SendWait types into whichever window has focus and waits for the keys to be
                // processed; characters such as +, ^, %, ~ and braces are read as SendKeys codes,
                // not as literal text.
                SendKeys.SendWait(str);


                
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Marshal.FinalReleaseComObject(m_currentElement);
                m_currentElement = null;
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }
                throw e;
            }
        }

        /// <summary>
        /// Called to find an element on the HTML page, by a portion of its outerHTML property, or required attributes
        /// </summary>
        /// <param name="parameters">A string used to find the element, based on parts of its outerHTML</param>
        public bool CheckElement(String parameters)
        {
            try
            {

                // The id extraction and element search below follow GetElement, but the result is
                // reported as a bool.
                string idElement = "";

                // Extraction of id property from parameters
                // Example of parameters
                // <a class=nav href="task.asp?TASK=metrics_hob" tabindex="20" target="Metrics">
                //</a>     -> id = ""
                // <DIV id=vs_explorer2x style="POSITION: static"> -> id = "vs_explorer2x" 
                //<LI id=ctl00_MenuNavigationPanel_dbiSizing style="MARGIN-TOP: 0px; VISIBILITY: visible" ypos="22" selectedItem="False">>SLOC Estimation -> id = "ctl00_MenuNavigationPanel_dbiSizing"  

                string[] str = parameters.Split(' ');
                foreach (string s in str)
                {
                    if (s.Contains("id="))
                    {
                        string[] str2 = s.Split('=');
                        idElement = str2[str2.Length - 1];
                        int ind = idElement.IndexOf('>');
                        if (ind == -1)
                        {
                            break;
                        }
                        else
                        {

                            idElement = idElement.Substring(0, ind);
                        }
                        break;
                    }
                }
                {
                    

                        bool onFindElement = false;
                        // Unlike GetElement, a null m_currentElement returns false here instead of
                        // throwing.
                        if (m_currentElement != null)
                        {
                            Thread.Sleep(msWaitTime);
                            IHTMLDocument3 htmlDocument3 = (IHTMLDocument3)m_currentElement;
                            IHTMLDocument2 htmlDocument2 = (IHTMLDocument2)m_currentElement;
                            IHTMLElement htmlTmp = htmlDocument3.getElementById(idElement);
                            // Same choice as GetElement: the id lookup first, then a scan of
                            // document.all by full outerHTML or id.
                            if (htmlTmp == null)
                            {
                                Thread.Sleep(msWaitTime);
                               
                                IHTMLElementCollection collection = htmlDocument2.all;
                                for (int i = 0; i < collection.length; i++)
                                {
                                    IHTMLElement element = (IHTMLElement)collection.item(i, i);


                                    Thread.Sleep(msWaitTime);

                                    if (element.outerHTML != null)
                                    {

                                        Thread.Sleep(msWaitTime);
                                        int ind = 0;

                                        if (element.outerHTML.IndexOf("<") == 0)
                                        {
                                            Thread.Sleep(msWaitTime);
                                            ind = 0;
                                        }
                                        else
                                        {

                                            Thread.Sleep(msWaitTime);
                                            ind = element.outerHTML.IndexOf("<");
                                        }

                                        if (parameters.Equals(element.outerHTML.Substring(ind)))
                                        {

                                            Thread.Sleep(msWaitTime);
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            Marshal.FinalReleaseComObject(m_currentElement);
                                            m_currentElement = null;

                                            m_currentElement = element;
                                            onFindElement = true;
                                            break;

                                        }
                                        else if (element.id == idElement)
                                        {

                                            Thread.Sleep(msWaitTime);
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            Marshal.FinalReleaseComObject(m_currentElement);
                                            m_currentElement = null;

                                            m_currentElement = element;
                                            onFindElement = true;
                                            break;
                                        }

                                        Thread.Sleep(msWaitTime);

                                    }


                                    Thread.Sleep(msWaitTime);
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    Marshal.FinalReleaseComObject(element);
                                    element = null;

                                }

                                
                                Thread.Sleep(msWaitTime);
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                Marshal.FinalReleaseComObject(collection);
                                collection = null;
                                    Marshal.FinalReleaseComObject(htmlDocument2);
                                    htmlDocument2 = null;

                            }
                            else
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                try
                                {
                                    Marshal.FinalReleaseComObject(htmlDocument2);
                                    htmlDocument2 = null;
                                    Marshal.FinalReleaseComObject(htmlDocument3);
                                    htmlDocument3 = null;
                                }
                                catch (System.Exception)
                                {
                                }

                                Marshal.FinalReleaseComObject(m_currentElement);
                                m_currentElement = null;
                                m_currentElement = htmlTmp;
                                onFindElement = true;
                            }
                        }

                        // Releases whatever is current, the found element or the document, so a
                        // GetWindow is needed after every CheckElement, whether the result is true
                        // or false.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        if (m_currentElement != null)
                            Marshal.FinalReleaseComObject(m_currentElement);
                        m_currentElement = null;
                        // True only when the id lookup or the scan found a match.
                        return onFindElement;
                   
                }
            }
            catch (Exception e)
            {
                if (logFile != null)
                {
                    ExceptionSub(e);
                }

                throw e;
            }
        }

       

        /// <summary>
        /// The StreamWriter object that can be used to write arbitrary lines to the test log
        /// </summary>
        public StreamWriter Log
        {
            get
            {
                return logFile;
            }
        }

        /// <summary>
        /// The process with which this WebElement object
        /// is attached.
        /// </summary>
        public Process CurrentProcess
        {
            get
            {
                return m_IEProcess;
            }
        }

        /// <summary>
        /// Gets the last HTML element found by the GetElement method.
        /// </summary>
        public Object CurrentElement
        {
            get
            {
                return m_currentElement;
            }
        }

        /// <summary>
        /// Gets an object that can be used to indentify any current error dialogs in this IE process.
        /// </summary>
        public Dialog IEDialog
        {
            get
            {
                // Created on first use for the IE process id, so RunTest must have set
                // m_IEProcess.
                if (m_dialog == null)
                {
                    m_dialog = new Dialog(m_IEProcess.Id);
                }
                return m_dialog;
            }
        }
        /// <summary>
        /// Sends the registered trace message to the monitor window found in RunTest; MonitorHandle
        /// stays zero when monitoring was not enabled.
        /// </summary>
        public void WriteTrace()
        {
            myFunctions.SendMessage(MonitorHandle, WindowsMessage, 0, 0);
        }

        /// <summary>
        /// Read on every GetWindow pass; for example a value of 5 seconds makes GetWindow throw
        /// after about 5 seconds without a match.
        /// </summary>
        public TimeSpan GetWindow_TimeOut
        {
            get
            {
                return getWindowTimeOut;
            }
            set
            {
                getWindowTimeOut = value;
            }
        }
    }

}
