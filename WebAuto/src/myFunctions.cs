/*
 * Wraps user32 and oleacc calls to find a process's browser windows by class and visibility, to
 * reach the HTML documents inside a window, and to move and press the real mouse. Every window
 * search first copies the handles an enumeration reports into a list through Collect, then filters
 * them by owning process or thread, class name or caption. CheckIEFramesComplete and FindIE both
 * build on Documents, which asks each Internet Explorer_Server child window for its document over
 * the registered WM_HTML_GETOBJECT message and adds frames depth first. Get_Dialog and
 * GetElementCentre give screen points that LeftClick then presses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using mshtml;

namespace WebAutomation.API.Interop
{
    /// <summary>
    /// What WebAuto asks of the Windows desktop and of Internet Explorer's windows, over user32 and
    /// oleacc. It needs Windows with Internet Explorer.
    /// </summary>
    public static class myFunctions
    {
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The field order matches the Win32 RECT layout that GetWindowRect fills through the out
        /// parameter, so reordering the fields would scramble the coordinates.
        /// </summary>
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// A press followed by a release makes one click. With these flags alone, dx and dy are
        /// relative moves, so passing 0 leaves the cursor where SetCursorPos put it.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const int MOUSEEVENTF_LEFTUP = 0x0004;

        /// <summary>
        /// The callback for the Enum*Windows functions. Returning true asks for the next window,
        /// and false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessIdNative(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumWindowsProc lpfn, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int X, int Y);
        [DllImport("user32.dll")]
        private static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, IntPtr dwExtraInfo);
        [DllImport("oleacc.dll")]
        private static extern int ObjectFromLresult(IntPtr lResult, ref Guid riid, IntPtr wParam, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        public static int RegisterWindowMessage_int(string message)
        {
            // Registered message IDs lie in the range 0xC000 to 0xFFFF, so the cast to int keeps
            // the value. A result of 0 means registration failed.
            return (int)RegisterWindowMessage(message);
        }

        public static int GetWindowThreadProcessId(IntPtr hwnd, out IntPtr processId)
        {
            uint id;
            // The native call returns the thread ID and writes the process ID. For a handle that
            // is not a window, the thread ID is 0.
            int threadId = (int)GetWindowThreadProcessIdNative(hwnd, out id);
            processId = new IntPtr(id);
            return threadId;
        }

        public static IntPtr SendMessage(IntPtr hwnd, int msg, int wParam, int lParam)
        {
            // Widens the int arguments to pointer size. A negative int stays negative through new
            // IntPtr(int).
            return SendMessageNative(hwnd, msg, new IntPtr(wParam), new IntPtr(lParam));
        }

        /// <summary>
        /// The process's Internet Explorer frame window, shown or not yet; IntPtr.Zero while it has none.
        /// </summary>
        public static IntPtr GetIE(int processId)
        {
            // When visible is false, a frame window that exists but is still hidden is also
            // returned. The first match in z-order wins.
            return FindTopWindow(processId, "IEFrame", false);
        }

        /// <summary>
        /// The process's visible browser frame window. Top-level windows come in z-order, so the
        /// topmost, such as a window just opened, is found first.
        /// </summary>
        public static IntPtr FindMainIEWindow(int processId)
        {
            return FindTopWindow(processId, "IEFrame", true);
        }

        /// <summary>
        /// The process's visible HTML dialog window.
        /// </summary>
        public static IntPtr FindActiveIEDialog(int processId)
        {
            return FindTopWindow(processId, "Internet Explorer_TridentDlgFrame", true);
        }

        /// <summary>
        /// 1 when every document in the window, frames included, has finished loading; otherwise 0.
        /// </summary>
        public static int CheckIEFramesComplete(int level, IntPtr hwnd)
        {
            List<IHTMLDocument2> documents = Documents(hwnd);
            // A window with no documents, for example before its server window exists, counts as
            // not loaded rather than as loaded.
            if (documents.Count == 0)
                return 0;
            foreach (IHTMLDocument2 document in documents)
            {
                // One document or frame still loading, such as "loading" or "interactive", makes
                // the whole result 0. Frames whose documents AddWithFrames could not read are not
                // in the list, so they are not waited on.
                if (document.readyState != "complete")
                    return 0;
            }
            return 1;
        }

        /// <summary>
        /// The IUnknown pointer of the document in the window, frames included, whose URL is url;
        /// IntPtr.Zero when none.
        /// </summary>
        public static IntPtr FindIE(string url, IntPtr hwnd)
        {
            foreach (IHTMLDocument2 document in Documents(hwnd))
            {
                // The URL must match exactly, including case and query string. The first match in
                // top-document-then-frames order wins.
                if (document.url == url)
                    return Marshal.GetIUnknownForObject(document);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The thread's window captioned title, else IntPtr.Zero.
        /// </summary>
        public static void Get_Monitor(int threadId, string title, out IntPtr handle)
        {
            // Set first so the out value is defined when no window of the thread has that caption.
            handle = IntPtr.Zero;
            foreach (IntPtr hwnd in Collect(p => EnumThreadWindows(threadId, p, IntPtr.Zero)))
            {
                // TextOf reads at most 255 characters, so a longer caption is truncated and can
                // never equal title.
                if (TextOf(hwnd) == title)
                {
                    handle = hwnd;
                    break;
                }
            }
        }

        /// <summary>
        /// The thread's dialog box and the screen centre of its button captioned buttonName; x = -1
        /// and IntPtr.Zero when not found.
        /// </summary>
        public static POINT Get_Dialog(int threadId, string buttonName, out IntPtr winHandle)
        {
            POINT centre = new POINT();
            centre.x = -1;
            centre.y = -1;
            winHandle = IntPtr.Zero;
            foreach (IntPtr hwnd in Collect(p => EnumThreadWindows(threadId, p, IntPtr.Zero)))
            {
                // Searches only direct children of hwnd with class Button and exactly this
                // caption. A mnemonic must therefore be passed as the caption stores it, such as
                // "&OK".
                IntPtr button = FindWindowEx(hwnd, IntPtr.Zero, "Button", buttonName);
                // "#32770" is the standard dialog box class. Both tests must hold, so a window of
                // another class that holds such a button is passed over.
                if (ClassOf(hwnd) == "#32770" && button != IntPtr.Zero)
                {
                    RECT rect;
                    GetWindowRect(button, out rect);
                    // Takes the integer midpoint of the button's screen rectangle. For example,
                    // left 100 and right 175 give x = 137.
                    centre.x = (rect.left + rect.right) / 2;
                    centre.y = (rect.top + rect.bottom) / 2;
                    winHandle = hwnd;
                    break;
                }
            }
            return centre;
        }

        /// <summary>
        /// The screen centre of an HTML element.
        /// </summary>
        public static POINT GetElementCentre(object element)
        {
            // getBoundingClientRect is relative to the element's own frame viewport. The window's
            // screenLeft and screenTop, the screen position of that viewport, are added to it. For
            // example, screenLeft 200 with rect left 10 and right 90 gives x = 200 + 50 = 250.
            IHTMLRect rect = ((IHTMLElement2)element).getBoundingClientRect();
            // Uses the element's own document rather than the top one, so an element inside a
            // frame gets that frame's screen offset.
            IHTMLWindow3 window = (IHTMLWindow3)((IHTMLDocument2)((IHTMLElement)element).document).parentWindow;
            POINT centre = new POINT();
            centre.x = window.screenLeft + (rect.left + rect.right) / 2;
            centre.y = window.screenTop + (rect.top + rect.bottom) / 2;
            return centre;
        }

        /// <summary>
        /// Brings hwnd to the front and presses and releases the left mouse button at (x, y).
        /// </summary>
        public static void LeftClick(int x, int y, IntPtr hwnd)
        {
            // The window is brought forward so the press lands on it and not on a window covering
            // the point. Windows can refuse the foreground request, and the press then goes to
            // whatever lies on top.
            SetForegroundWindow(hwnd);
            SetCursorPos(x, y);
            // mouse_event presses wherever the cursor is, so the cursor has to be moved first.
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, IntPtr.Zero);
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, IntPtr.Zero);
        }

        public static void SetIEActive(IntPtr hwnd)
        {
            SetForegroundWindow(hwnd);
        }

        private static List<IntPtr> Collect(Func<EnumWindowsProc, bool> enumerate)
        {
            List<IntPtr> found = new List<IntPtr>();
            // The callback only records each handle and returns true, so every window is visited.
            // All filtering runs afterwards on the list. The enumeration finishes before Collect
            // returns, so the delegate is not needed after the call.
            enumerate(delegate(IntPtr hwnd, IntPtr lParam) { found.Add(hwnd); return true; });
            return found;
        }

        private static string ClassOf(IntPtr hwnd)
        {
            StringBuilder name = new StringBuilder(256);
            // Passing the buffer's capacity as the limit keeps the call inside the buffer. Longer
            // names come back truncated.
            GetClassName(hwnd, name, name.Capacity);
            return name.ToString();
        }

        private static string TextOf(IntPtr hwnd)
        {
            StringBuilder text = new StringBuilder(256);
            GetWindowText(hwnd, text, text.Capacity);
            return text.ToString();
        }

        private static IntPtr FindTopWindow(int processId, string className, bool visible)
        {
            // Top-level windows arrive in z-order. The first window owned by the process with the
            // wanted class is returned, and hidden windows are skipped only when visible is true.
            foreach (IntPtr hwnd in Collect(p => EnumWindows(p, IntPtr.Zero)))
            {
                IntPtr owner;
                GetWindowThreadProcessId(hwnd, out owner);
                if (owner.ToInt32() == processId && ClassOf(hwnd) == className && (!visible || IsWindowVisible(hwnd)))
                    return hwnd;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The documents of the "Internet Explorer_Server" windows under hwnd, each followed by its
        /// frames' documents.
        /// </summary>
        private static List<IHTMLDocument2> Documents(IntPtr hwnd)
        {
            List<IHTMLDocument2> documents = new List<IHTMLDocument2>();
            // The message is registered by name, so this process gets the same ID that the server
            // windows answer.
            int msg = RegisterWindowMessage_int("WM_HTML_GETOBJECT");
            // Tells ObjectFromLresult to return the IHTMLDocument2 interface.
            Guid iid = typeof(IHTMLDocument2).GUID;
            // EnumChildWindows also visits the children of children, so server windows nested
            // inside tab or frame windows are found.
            foreach (IntPtr server in Collect(p => EnumChildWindows(hwnd, p, IntPtr.Zero)))
            {
                object document;
                if (ClassOf(server) != "Internet Explorer_Server")
                    continue;
                IntPtr result = SendMessageNative(server, msg, IntPtr.Zero, IntPtr.Zero);
                // A zero LRESULT means the window gave no object. A non-zero HRESULT from the
                // conversion also skips the window.
                if (result != IntPtr.Zero && ObjectFromLresult(result, ref iid, IntPtr.Zero, out document) == 0)
                    AddWithFrames((IHTMLDocument2)document, documents);
            }
            return documents;
        }

        private static void AddWithFrames(IHTMLDocument2 document, List<IHTMLDocument2> documents)
        {
            documents.Add(document);
            FramesCollection frames = document.frames;
            // Each frame's document is added followed by its own frames, which gives depth-first
            // order: top, frame 0, frame 0's children, then frame 1.
            for (int i = 0; i < frames.length; i++)
            {
                // item takes its index as a by-reference VARIANT, so the int is boxed into an
                // object variable.
                object index = i;
                try
                {
                    AddWithFrames(((IHTMLWindow2)frames.item(ref index)).document, documents);
                }
                catch (Exception)
                {
                    // A frame from another site refuses access to its document.
                }
            }
        }
    }
}
