/*
 * Builds a console settings tab whose choices are kept in an XML file in the application's startup
 * folder. The constructor reads each stored value through getInfo and uses it to lay out and
 * prefill a folder list, four checkboxes and a language combo box. Every user edit calls the
 * console services to enable Apply. Commit writes the list and checkbox states back through
 * setInfo, and writes the language only when it was changed. getInfo and setInfo each reopen the
 * whole file on every call, and first create it with defaults if it is missing.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Net;
using System.Xml;

using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.Controls;
using OnTheFlyUnzipper.Properties;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HSBOnTheFlyUnzipper
{
    public class HomeServerSettingsExtender : ISettingsTab, IConsoleTab
    {
        private FancyListView lstPaths = new FancyListView();
        private QButton btnRemove = new QButton();
        private QButton btnAdd = new QButton();
        private PropertyPageCheckBox chkUsePrefix = new PropertyPageCheckBox();
        private PropertyPageCheckBox chkRename = new PropertyPageCheckBox();
        private PropertyPageCheckBox chkDelete = new PropertyPageCheckBox();
        private PropertyPageCheckBox chkCreateDirectory = new PropertyPageCheckBox();
        private WizardPageComboBox cmbLanguage = new WizardPageComboBox();
        /// <summary>
        /// Set when the language combo box changes, so that Commit writes the language and offers
        /// the exit prompt only for a real change. It is cleared at the end of the constructor and
        /// again in Commit.
        /// </summary>
        private bool langChanged = false;
        private int width;
        private int height;
        /// <summary>
        /// The settings file sits next to the running executable. getInfo and setInfo both load and
        /// rewrite it whole.
        /// </summary>
        private String settingsPath = Application.StartupPath + "\\GALVATECOnTheFlyUnzipper_settings.xml";
        /// <summary>
        /// Console host services, used to enable Apply and to open the mail link.
        /// </summary>
        private IConsoleServices services;
        private Control tabControl;

        public HomeServerSettingsExtender(int width, int height, IConsoleServices consoleServices)
        {
            // The UI culture is set before any resource text below is read, so labels come out in
            // the stored language. On first run, getInfo creates the settings file with defaults.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(getInfo("Language"));

            this.width = width;
            this.height = height;
            this.services = consoleServices;
            tabControl = new Panel();
            tabControl.Width = width;
            tabControl.Height = height;
            lstPaths.Dock = DockStyle.Bottom;
            lstPaths.Left = 0;
            lstPaths.Height = 200;
            lstPaths.Name = "lstPaths";
            lstPaths.View = View.Details;
            lstPaths.Sorting = SortOrder.Ascending;
            lstPaths.AllowColumnReorder = false;
            ColumnHeader lstPaths_column1 = new ColumnHeader();
            lstPaths_column1.Text = OnTheFlyUnzipper.Properties.Resources.Paths_Text;
            lstPaths.Columns.Add(lstPaths_column1);
            lstPaths.SelectedIndexChanged += new EventHandler(lstPaths_SelectedIndexChanged);

            //fill lstPaths
            String[] pathList = getInfo("paths").Split(';');
            for(int i=0;i < pathList.Length; i++)
            {
                String x = pathList[i];
                if(x=="") continue;
                ListViewItem lvi = new ListViewItem();
                lvi.Text = x;
                lstPaths.Items.Add(lvi);
            }
            lstPaths.Sort();

            btnAdd.Name = "btnAdd";
            btnAdd.Text = OnTheFlyUnzipper.Properties.Resources.btnAdd_Text;
            btnAdd.AutoSize = true;
            // The buttons sit 5 pixels above the list docked at the bottom. With height 400, a
            // 200-pixel list and a 23-pixel button, Top is 400-200-23-5 = 172.
            btnAdd.Top = this.height - lstPaths.Height - btnAdd.Height - 5;
            btnAdd.Left = 0;
            btnAdd.Click += new EventHandler(btnAdd_Click);

            btnRemove.Name = "btnRemove";
            btnRemove.Text = OnTheFlyUnzipper.Properties.Resources.btnRemove_Text;
            btnRemove.AutoSize = true;
            btnRemove.Top = this.height - lstPaths.Height - btnRemove.Height - 5;
            btnRemove.Left = btnAdd.Left + btnAdd.Width + 10;
            btnRemove.Click += new EventHandler(btnRemove_Click);
            // Stays disabled until lstPaths_SelectedIndexChanged sees a selection.
            btnRemove.Enabled = false;

            chkUsePrefix.Name = "chkUsePrefix";
            chkUsePrefix.Text = OnTheFlyUnzipper.Properties.Resources.chkUsePrefix_Text;
            // Any stored value other than "0" checks the box, including the empty result for a
            // missing element.
            if (getInfo("UsePrefix") == "0")
                chkUsePrefix.Checked = false;
            else
                chkUsePrefix.Checked = true;
            chkUsePrefix.AutoSize = true;
            chkUsePrefix.Top = 25; //+20 because of LineBox at top
            chkUsePrefix.Left = 0;
            chkUsePrefix.CheckedChanged += new EventHandler(chkUsePrefix_CheckedChanged);

            chkRename.Name = "chkRename";
            chkRename.Text = OnTheFlyUnzipper.Properties.Resources.chkRename_Text;
            // Each CheckedChanged handler is attached only after its own box is prefilled. Loading
            // therefore neither triggers the Rename/Delete coupling nor enables Apply.
            if (getInfo("Rename") == "0")
                chkRename.Checked = false;
            else
                chkRename.Checked = true;
            chkRename.AutoSize = true;
            chkRename.Top = chkUsePrefix.Top + chkUsePrefix.Height + 3;
            chkRename.Left = 0;
            chkRename.CheckedChanged += new EventHandler(chkRename_CheckedChanged);


            chkDelete.Name = "chkDelete";
            chkDelete.Text = OnTheFlyUnzipper.Properties.Resources.chkDelete_Text;
            if (getInfo("Delete") == "0")
                chkDelete.Checked = false;
            else
                chkDelete.Checked = true;
            chkDelete.AutoSize = true;
            chkDelete.Top = chkRename.Top + chkRename.Height + 3;
            chkDelete.Left = 0;
            chkDelete.CheckedChanged += new EventHandler(chkDelete_CheckedChanged);

            chkCreateDirectory.Name = "chkCreateDirectory";
            chkCreateDirectory.Text = OnTheFlyUnzipper.Properties.Resources.chkCreateDirectory_Text;
            if (getInfo("CreateDirectory") == "0")
                chkCreateDirectory.Checked = false;
            else
                chkCreateDirectory.Checked = true;
            chkCreateDirectory.AutoSize = true;
            chkCreateDirectory.Top = chkDelete.Top + chkDelete.Height + 3;
            chkCreateDirectory.Left = 0;
            chkCreateDirectory.CheckedChanged += new EventHandler(chkCreateDirectory_CheckedChanged);

            LinkLabel lblMailDeveloper = new LinkLabel();
            lblMailDeveloper.AutoSize = true;
            lblMailDeveloper.Text = OnTheFlyUnzipper.Properties.Resources.lblMailDeveloper_Text;
            lblMailDeveloper.Top = chkCreateDirectory.Top + chkCreateDirectory.Height + 5;
            // Right-aligned with a 23-pixel margin, using the width that AutoSize gave the label
            // from its text.
            lblMailDeveloper.Left = this.width - lblMailDeveloper.Width-23;
            lblMailDeveloper.LinkClicked += new LinkLabelLinkClickedEventHandler(lblMailDeveloper_LinkClicked);
            // One link spans the whole text, so a click anywhere on it raises LinkClicked. The
            // handler ignores the link data.
            lblMailDeveloper.Links.Add(0, lblMailDeveloper.Text.Length, "");

            LineBox preferences = new LineBox(OnTheFlyUnzipper.Properties.Resources.lnPreferences_Title);
            preferences.Top = 0;
            preferences.Width = this.width;
            LineBox paths = new LineBox(OnTheFlyUnzipper.Properties.Resources.lnFolders_Title);
            // The folders header sits 25 pixels above the buttons.
            paths.Top = btnAdd.Top - 25;
            paths.Width = this.width;

            ToolTip tooltip = new ToolTip();
            tooltip.SetToolTip(this.chkUsePrefix, OnTheFlyUnzipper.Properties.Resources.chkUsePrefix_ToolTip);
            tooltip.SetToolTip(this.chkCreateDirectory, OnTheFlyUnzipper.Properties.Resources.chkCreateDirectory_ToolTip);
            tooltip.SetToolTip(paths, OnTheFlyUnzipper.Properties.Resources.lnFolders_ToolTip);
            tooltip.UseAnimation = false;
            tooltip.ReshowDelay = 0;

            Label lblLanguage = new Label();
            lblLanguage.Name = "lblLanguage";
            lblLanguage.Text = OnTheFlyUnzipper.Properties.Resources.lblLanguage_Text;
            lblLanguage.AutoSize = true;
            lblLanguage.Width = 50;
            lblLanguage.Top = lblMailDeveloper.Top;
            lblLanguage.Left = 0;
            // The switch below and Commit both treat index 0 as en-US and index 1 as de-DE, so the
            // resource list must be in that order.
            cmbLanguage.Items.AddRange(OnTheFlyUnzipper.Properties.Resources.Languages.Split(';'));
            cmbLanguage.Left = lblLanguage.Left + lblLanguage.Width + 10;
            cmbLanguage.Top = lblMailDeveloper.Top - 3;
            cmbLanguage.Name = "cmbLanguage";
            cmbLanguage.SelectedValueChanged += new EventHandler(cmbLanguage_SelectedValueChanged);
            // The handler is already attached at this point, so selecting the stored language
            // fires it, sets langChanged and enables Apply. Any other stored culture leaves
            // nothing selected.
            switch (getInfo("Language"))
            {
                case "en-US":
                    cmbLanguage.SelectedIndex = 0;
                    break;
                case "de-DE":
                    cmbLanguage.SelectedIndex = 1;
                    break;
            }


            tabControl.Controls.Add(lstPaths);
            tabControl.Controls.Add(btnAdd);
            tabControl.Controls.Add(btnRemove);
            tabControl.Controls.Add(chkUsePrefix);
            tabControl.Controls.Add(chkRename);
            tabControl.Controls.Add(chkDelete);
            tabControl.Controls.Add(chkCreateDirectory);
            tabControl.Controls.Add(lblMailDeveloper);
            tabControl.Controls.Add(paths);
            tabControl.Controls.Add(preferences);
            tabControl.Controls.Add(lblLanguage);
            tabControl.Controls.Add(cmbLanguage);

            // Once the list is docked in the panel, its single column is widened to the list's
            // full width.
            lstPaths.Columns[0].Width = lstPaths.Width;
            lstPaths.Refresh();

            // Clears the flag set by the SelectedIndex assignment above, so that merely building
            // the tab does not count as a language change.
            langChanged = false;
        }

        private void cmbLanguage_SelectedValueChanged(Object sender, EventArgs e)
        {
            langChanged = true;
            services.EnableSettingsApply();
        }
        private void chkCreateDirectory_CheckedChanged(Object sender, EventArgs e)
        {
            services.EnableSettingsApply();
        }
        private void lblMailDeveloper_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            services.OpenUrl("mailto:developer@contact.example?Subject=WHS Addin: OnTheFlyUnzipper");
        }
        /// <summary>
        /// Delete and Rename are kept opposite: checking one unchecks the other. Setting chkRename
        /// fires its handler, which sets chkDelete to the value it already has, so the chain stops
        /// after one hop.
        /// </summary>
        private void chkDelete_CheckedChanged(Object sender, EventArgs e)
        {
            if (chkDelete.Checked) chkRename.Checked = false; else chkRename.Checked = true;
            services.EnableSettingsApply();
        }
        /// <summary>
        /// This is the mirror of chkDelete_CheckedChanged. After either box is toggled, exactly one
        /// of the two stays checked.
        /// </summary>
        private void chkRename_CheckedChanged(Object sender, EventArgs e)
        {
            if (chkRename.Checked) chkDelete.Checked = false; else chkDelete.Checked = true;
            services.EnableSettingsApply();
        }
        private void chkUsePrefix_CheckedChanged(Object sender, EventArgs e)
        {
            services.EnableSettingsApply();
        }
        private void lstPaths_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Remove is usable only while at least one path is selected.
            if (lstPaths.SelectedItems.Count == 0) btnRemove.Enabled = false; else btnRemove.Enabled = true;
        }
        private void btnRemove_Click(Object sender, EventArgs e)
        {
            foreach (ListViewItem item in lstPaths.SelectedItems)
            {
                lstPaths.Items.Remove(item);
            }
            services.EnableSettingsApply();
        }
        private void btnAdd_Click(Object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            // Browsing starts at the UNC path of this machine's own host name, for example
            // \\NAME\.
            fbd.SelectedPath = "\\\\" + Dns.GetHostName() + "\\";
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                // Because Sorting is Ascending, the new item lands in order. A folder that is
                // already listed is added again as a second entry.
                lstPaths.Items.Add(fbd.SelectedPath);
                services.EnableSettingsApply();
            }
        }

        /// <summary>
        /// Saves every setting and returns true on every path. Each setInfo call reloads and
        /// rewrites the settings file, so the file is written five times, or six when the language
        /// changed.
        /// </summary>
        public bool Commit()
        {
            String paths = "";
            foreach (ListViewItem item in lstPaths.Items)
            {
                // Each path gets a trailing ";", so items A and B give "A;B;". An empty list
                // stores an empty string.
                paths = paths + item.Text + ";";
            }
            setInfo("paths", paths);

            if (chkUsePrefix.Checked) setInfo("UsePrefix", "1"); else setInfo("UsePrefix", "0");
            if (chkRename.Checked) setInfo("Rename", "1"); else setInfo("Rename", "0");
            if (chkDelete.Checked) setInfo("Delete", "1"); else setInfo("Delete", "0");
            if (chkCreateDirectory.Checked) setInfo("CreateDirectory", "1"); else setInfo("CreateDirectory", "0");
            // The language is written only when the combo box changed. An index other than 0 or 1
            // writes nothing but still shows the prompt.
            if (langChanged)
            {
                int index = cmbLanguage.SelectedIndex;
                if (index == 0)
                {
                    setInfo("Language", "en-US");
                }
                else if (index == 1)
                {
                    setInfo("Language", "de-DE");
                }
                
                langChanged = false;
                // Texts already set in the constructor keep the old language, so the user is
                // offered to exit the application now. Answering No keeps it running with the
                // current texts.
                if (MessageBox.Show(OnTheFlyUnzipper.Properties.Resources.MessageCloseConsoleToApplyLanguage, "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Application.Exit();
                }
            }
            return true;
        }
        /// <summary>
        /// Writes a root settings element with six empty children, then fills in the defaults
        /// through setInfo. setInfo now finds the file present, so it does not call back here. The
        /// defaults are en-US, no paths, prefix, rename and create-directory on, and delete off.
        /// </summary>
        public void createNewSettingsFile()
        {
            XmlTextWriter XMLtw = new XmlTextWriter(settingsPath, System.Text.Encoding.UTF8);
            XMLtw.Formatting = Formatting.Indented;

            XMLtw.WriteStartDocument();
            XMLtw.WriteStartElement("settings");

            XMLtw.WriteStartElement("Language");
            XMLtw.WriteEndElement();

            XMLtw.WriteStartElement("paths");
            XMLtw.WriteEndElement();

            XMLtw.WriteStartElement("UsePrefix");
            XMLtw.WriteEndElement();

            XMLtw.WriteStartElement("Rename");
            XMLtw.WriteEndElement();

            XMLtw.WriteStartElement("Delete");
            XMLtw.WriteEndElement();

            XMLtw.WriteStartElement("CreateDirectory");
            XMLtw.WriteEndElement();

            XMLtw.WriteEndElement();
            XMLtw.Flush();
            XMLtw.Close();

            setInfo("Language", "en-US");
            setInfo("paths", "");
            setInfo("UsePrefix", "1");
            setInfo("Rename", "1");
            setInfo("Delete", "0");
            setInfo("CreateDirectory", "1");
        }

        /// <summary>
        /// Reloads the file on every call and returns the inner text of the first root child whose
        /// name matches exactly, case included. An unknown name returns an empty string.
        /// </summary>
        public string getInfo(String attributeName)
        {
            if (!File.Exists(settingsPath))
            {
                createNewSettingsFile();
            }

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(settingsPath);

            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                if (node.Name == attributeName)
                {
                    return node.InnerText;
                }
            }
            return "";
        }
        /// <summary>
        /// Updates only the first matching child. If no child matches, the file is still rewritten
        /// unchanged, so this method never adds a new element.
        /// </summary>
        private void setInfo(String attributeName, String attributeValue)
        {
            if (!File.Exists(settingsPath))
            {
                createNewSettingsFile();
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(settingsPath);

            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                if (node.Name == attributeName)
                {
                    node.InnerText = attributeValue;
                    break;
                }
            }
            //Save XML to path
            XmlTextWriter XMLtw = new XmlTextWriter(settingsPath, System.Text.Encoding.UTF8);
            XMLtw.Formatting = Formatting.Indented;
            xmlDoc.WriteTo(XMLtw);
            XMLtw.Flush();
            XMLtw.Close();
        }

        public String TabText
        {
            get { return "OnTheFlyUnzipper"; }
        }

        public System.Drawing.Bitmap TabImage
        {
            get { return OnTheFlyUnzipper.Properties.Resources.ZIP; }
        }

        public Control TabControl
        {
            get
            {
                // Reapplies the stored culture to the calling thread each time the panel is
                // requested, at the cost of one file read.
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(getInfo("Language"));
                return tabControl;
            }
        }

        public Guid SettingsGuid
        {
            // A fixed GUID, identical on every call, identifies this settings tab.
            get { return new Guid("832B8F06-B723-4ce1-A22F-B8EAF7093821"); }
        }

        public bool GetHelp()
        {
            return false;
        }
    }
}
