/*
 * Checks that constructing frmOptions repairs the settings file next to the executable. A missing
 * file brings an Alert message and an unreadable one a Warning, and both cases leave a file whose
 * root element is AppSettings.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace WebAuto.Tests
{
    public class OptionsTests
    {
        private static readonly string settings = Path.Combine(Application.StartupPath, "WebAutomation.settings.xml");

        private static void OpenOptions(string messageCaption)
        {
            bool shown = false;
            Forms.OnForm(f => f.Text == messageCaption, f =>
            {
                shown = true;
                f.Close();
            });
            // The message shows while the form is constructed and holds construction until the
            // watcher closes it, so shown is set before the assertion.
            new frmOptions().Dispose();
            Assert.True(shown, "no " + messageCaption + " message");
            XmlDocument document = new XmlDocument();
            document.Load(settings);
            Assert.Equal("AppSettings", document.DocumentElement.Name);
        }

        [Fact]
        public void AMissingSettingsFileIsWrittenWithDefaults()
        {
            File.Delete(settings);
            OpenOptions("Alert");
        }

        [Fact]
        public void AnUnreadableSettingsFileIsReplacedByTheDefault()
        {
            File.WriteAllText(settings, "not xml");
            OpenOptions("Warning");
        }
    }
}
