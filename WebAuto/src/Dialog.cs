/*
 * Finds a dialog window owned by the process's threads and clicks one of its buttons. Each public
 * method passes a button caption to DoAction. DoAction asks myFunctions.Get_Dialog, one thread at
 * a time, for a window handle and the point of that button, and stops at the first thread that
 * yields both. It then shows a modal frmExceptionHandler message and left-clicks the point.
 * winHandle is shared between calls and reset to zero after every attempt.
 */
using System;
using WebAutomation.API.Interop;
using System.Diagnostics;
using System.Threading;

namespace WebAuto
{
    /// <summary>
    /// Enables users to take action over the Dialog Box. Dialog box classes are displayed only on Internet Explorer classes.
    /// </summary>
    /// <example>
    /// <code>
    /// ie.Dialog().OK();
    /// </code>
    /// </example>
    public class Dialog
    {
   
             private Process m_IEProcess = null;
     
        private IntPtr winHandle = new IntPtr();
        internal Dialog(int pID) 
        {
            // The process is looked up once; its thread list is read again on every DoAction call.
            m_IEProcess =  Process.GetProcessById(pID);
        }

        /// <remarks>
        /// Gets the dialog box
        /// </remarks>
        private void DoAction(string buttonName)
        {
            try
            {
                myFunctions.POINT retMid = new myFunctions.POINT();
                // An x of -1 means "no button found"; it stays -1 when the process has no threads.
                retMid.x = -1;
                retMid.y = -1;

                System.Threading.Thread.Sleep(1);

                foreach (ProcessThread th in m_IEProcess.Threads)
                {
                    retMid = myFunctions.Get_Dialog(th.Id, buttonName, out winHandle);
                    if (!(winHandle.Equals(IntPtr.Zero)) && retMid.x!=-1)
                    {
                        break;
                    }
                }

                // The loop can end without a match, so both results are checked again here.
                if (winHandle.Equals(IntPtr.Zero) || retMid.x == -1)
                    throw new Exception("Dialog is not found");
                           

                frmExceptionHandler frm = new frmExceptionHandler("Now click will occur");
                frm.ShowDialog();

                System.Threading.Thread.Sleep(1);

                myFunctions.LeftClick(retMid.x, retMid.y, winHandle);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Resetting the handle makes the next call start from "not found" whatever this
                // one did.
                winHandle = IntPtr.Zero;
            }
        }
        
        public void OK()
        {
            DoAction("OK");
        }
        public void Cancel()
        {
            DoAction("Cancel");
        }
        public void Yes()
        {
            // The & in these captions must match the button text exactly as Get_Dialog compares
            // it.
            DoAction("&Yes");
        }
        public void No()
        {
            DoAction("&No");
        }

      
    }
}
