/*
 * Loads the settings XML file kept beside the executable when the form is created, and reaches the
 * children of its first AppSettings element. When the file is missing or cannot be read, a message
 * box warns the user. XmlSave then writes a new file holding only an empty AppSettings root,
 * replacing whatever was there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace WebAuto
{
    /// <summary>
    /// Description of frmOptions.
    /// </summary>
    public class frmOptions : Form
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Text = "frmOptions";
        }

        public frmOptions()
        {
            InitializeComponent();
            ReadXML();
        }
        private void ReadXML()
        {
            if (File.Exists(Application.StartupPath+"\\WebAutomation.settings.xml"))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    // A null resolver stops the load from fetching external resources such as
                    // DTDs.
                    document.XmlResolver = null;
                    document.Load(Application.StartupPath+"\\WebAutomation.settings.xml");
                    XmlNodeList appsettings = document.GetElementsByTagName("AppSettings");
                    // Indexing yields null when no AppSettings element exists; the following
                    // access then throws, and the catch rewrites the file.
                    XmlNodeList appchilds = appsettings[0].ChildNodes;
                    foreach (XmlNode item in appchilds)
                    {
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("The XML file was not correctly read. Default options will be set", "Warning");
                    // The default file replaces the unreadable one, so the next start finds a
                    // loadable file.
                    this.XmlSave();
                }
            }
            else
            {
                MessageBox.Show("There is no WebAutomation.settings.xml file found. It will be created with default settings", "Alert");
                this.XmlSave();
            }
        }
        /// <summary>
        /// The file holds only the root element; any existing file at that path is overwritten.
        /// </summary>
        private void XmlSave()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement newelem = doc.CreateElement("AppSettings");
            doc.AppendChild(newelem);

            doc.Save(Application.StartupPath + "\\WebAutomation.settings.xml");
        }
    }
}
