/*
 * Calls Program.Main in process. The test captures the no-argument listing by swapping
 * Console.Out, runs Demo_Yandex where no browser can start and reads the error from
 * frmExceptionHandler, and expects a non-zero exit code for an unknown name.
 */
using System;
using System.IO;
using System.Windows.Forms;
using myCompiledScripts;
using Xunit;

namespace WebAuto.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutArgumentsListsTheScripts()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new string[0]));
            }
            finally
            {
                // Restored in finally, so a failing Main cannot leave later tests writing into
                // this StringWriter.
                Console.SetOut(console);
            }
            Assert.Contains("Demo_Yandex\tNew belbefen claim", output.ToString());
        }

        [Fact]
        public void DemoYandexShowsTheBrowserStartErrorAndLeavesTheLogFolder()
        {
            string logs = "TestLogs" + Environment.MachineName;
            // Old log folders are removed first, so the count at the end shows that this run
            // created exactly one.
            foreach (string dir in Directory.GetDirectories(Application.StartupPath, logs))
                Directory.Delete(dir, true);
            string shown = null;
            Forms.OnForm(f => f is frmExceptionHandler, f =>
            {
                shown = f.Controls["txtMessage"].Text;
                f.Close();
            });

            Assert.Equal(0, Program.Main(new[] { "Demo_Yandex" }));

            // No browser is installed here, so RunTest fails to start it.
            Assert.Contains("Win32Exception", shown);
            Assert.Contains("WebAuto.WebElement.RunTest", shown);
            Assert.Single(Directory.GetDirectories(Application.StartupPath, logs));
        }

        [Fact]
        public void AnUnknownScriptFails()
        {
            Assert.NotEqual(0, Program.Main(new[] { "NoSuchScript" }));
        }
    }
}
