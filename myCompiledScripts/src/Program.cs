/*
 * Command-line entry point. With no arguments it prints each public myScripts method marked
 * CompiledScript, tab-separated from its description. With "options" it runs the options window.
 * Otherwise it runs the named script on a new STA thread named after the script, passes the
 * remaining arguments as one string array, and waits for the thread to end. The exit code is 1 for
 * an unknown name and 0 otherwise.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebAuto;

namespace myCompiledScripts
{
    /// <summary>
    /// The start: lists the compiled scripts of myScripts, runs the one named, or opens the options.
    /// </summary>
    public class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                foreach (MethodInfo item in typeof(myScripts).GetMethods())
                {
                    CompiledScript script = (CompiledScript)Attribute.GetCustomAttribute(item, typeof(CompiledScript));
                    if (script != null)
                        Console.WriteLine(item.Name + "\t" + script.Description);
                }
                return 0;
            }
            if (args[0] == "options")
            {
                Application.Run(new frmOptions());
                return 0;
            }
            MethodInfo method = typeof(myScripts).GetMethod(args[0]);
            // GetMethod finds only public methods. IsDefined with false checks this method's own
            // attribute.
            if (method == null || !method.IsDefined(typeof(CompiledScript), false))
            {
                Console.Error.WriteLine(args[0] + " is not a compiled script");
                return 1;
            }
            string[] param = new string[args.Length - 1];
            Array.Copy(args, 1, param, 0, param.Length);
            // The test log is named after the thread that runs the script.
            Thread thread = new Thread(delegate() { method.Invoke(new myScripts(), new object[] { param }); });
            thread.Name = args[0];
            // Must be set before Start, because Main's STAThread attribute does not carry over to
            // new threads.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return 0;
        }
    }
}
