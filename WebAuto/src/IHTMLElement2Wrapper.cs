/*
 * Runs a click on an MSHTML element from a worker thread started by WebElement.Click or
 * BrutalClick. The worker waits on the static WebElement.evtWeb until the caller has released its
 * own wrapper of the element, then sets evt (exposed as ClickedEvent) so the caller can continue.
 * iClickCommon sets evt before calling click(); iClickBrutal sets it after a coordinate click.
 */
using System;
using mshtml;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WebAutomation.API.Interop;
namespace WebAuto
{
    public class IHTMLElement2Wrapper
    {
        /// <summary>
        /// Holds the element wrapper taken from ClickParameters; both click methods release it with
        /// FinalReleaseComObject.
        /// </summary>
        private volatile Object element;
        /// <summary>
        /// Starts unset and nothing here resets it, so each wrapper serves a single click.
        /// </summary>
        private ManualResetEvent evt;

        private object thisLock = new object();



        public IHTMLElement2Wrapper(Object document)
        {
            element = null;
            evt = new ManualResetEvent(false);
        }

        public IHTMLElement2Wrapper(IntPtr hwnd)
        {
            element = null;
            evt = new ManualResetEvent(false);
            
        }

        public IHTMLElement2Wrapper(Object element, IntPtr hwnd)
        {
            
            this.element = element;
            evt = new ManualResetEvent(false);
        }

        public void iClickCommon(Object o)
        {
             try
            {
                 WebElement.evtWeb.WaitOne();
                 ClickParameters parameters = (ClickParameters)o;
                    this.element = parameters.element;
                    IHTMLElement htmlElement = (IHTMLElement)parameters.element;
                    // evt is set before click(), so the caller resumes without waiting for click()
                    // to return.
                    evt.Set();
                    
                    htmlElement.click();
                    
                
            }
            catch (ThreadAbortException)
            {
                
            }
            catch (System.Exception)
            {
                
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Runs even when the cast failed, and releases whatever this.element holds then.
                Marshal.FinalReleaseComObject(this.element);
            }
        }
        
        public void iClickBrutal(Object o)
        {
            try
                
            {
                WebElement.evtWeb.WaitOne();
                lock (thisLock)
                {
                    ClickParameters parameters = (ClickParameters)o;
                
                    this.element = parameters.element;
                    IHTMLElement htmlElement = (IHTMLElement)parameters.element;

                                   
                    // Scrolls first so that the centre point is computed from the element's
                    // on-screen position.
                    htmlElement.scrollIntoView(true);
                    myFunctions.POINT pt = myFunctions.GetElementCentre(parameters.element);
                    // ShowDialog blocks this thread, and with it the caller's wait on
                    // ClickedEvent, until the notice is closed.
                    frmExceptionHandler notice = new frmExceptionHandler("Now click will occur");
                    notice.ShowDialog();
                    System.Threading.Thread.Sleep(1);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // The point is already taken, so the element can be released before LeftClick
                    // sends the click at pt to parameters.wHandle.
                    Marshal.FinalReleaseComObject(this.element);
                    myFunctions.LeftClick(pt.x, pt.y, parameters.wHandle);
                }
                evt.Set();
            }
            catch (ThreadAbortException)
            {
            }
            catch (System.Exception)
            {
            }

        }

        public Object HTMLElement
        {
            
            get
            {
                return element;
            }
        }

        public ManualResetEvent ClickedEvent
        {
            get
            {
                return evt;
            }
        }
    }
}
