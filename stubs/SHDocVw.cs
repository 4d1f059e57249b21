// Stands in for Internet Explorer: the members of the SHDocVw interop types (Microsoft Internet
// Controls) that WebAuto calls. On Windows, IE's own interop assembly takes this file's place.
using System.Collections;

namespace SHDocVw
{
    public interface IWebBrowser2
    {
        int HWND { get; }
        void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
    }

    /// <summary>
    /// The browser windows that are open. Internet Explorer is not on these machines, so there are
    /// none.
    /// </summary>
    public class ShellWindowsClass : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return new IWebBrowser2[0].GetEnumerator();
        }
    }
}
