using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests open windows and share the files under Application.StartupPath.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebAuto.Tests
{
    static class Forms
    {
        /// <summary>
        /// Waits on another thread for an open form that fits, and runs action on the form's own
        /// thread, as a user at that window would.
        /// </summary>
        public static Thread OnForm(Func<Form, bool> fits, Action<Form> action)
        {
            Thread watcher = new Thread(delegate()
            {
                DateTime end = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < end)
                {
                    Form form = null;
                    try
                    {
                        form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && fits(f));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    if (form != null)
                    {
                        form.Invoke(action, form);
                        return;
                    }
                    Thread.Sleep(100);
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
            return watcher;
        }
    }
}
