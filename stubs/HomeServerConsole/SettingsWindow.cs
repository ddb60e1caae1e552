// Stand-in for the Windows Home Server Console, which can't be had here: it creates the settings
// tab as the console does and shows it in a Settings window with OK, Cancel and Apply.
using System;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.HSBOnTheFlyUnzipper;

namespace HomeServerConsole
{
    public class SettingsWindow : Form, IConsoleServices
    {
        public ISettingsTab Tab;
        public Button Apply = new Button();

        public SettingsWindow()
        {
            Tab = new HomeServerSettingsExtender(520, 460, this);
            Text = "Settings";
            ClientSize = new System.Drawing.Size(690, 510);

            PictureBox image = new PictureBox();
            image.Image = Tab.TabImage;
            image.SetBounds(10, 10, 32, 32);
            Label text = new Label();
            text.Text = Tab.TabText;
            text.SetBounds(45, 18, 110, 20);
            Control page = Tab.TabControl;
            page.Left = 160;
            page.Top = 10;

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(440, 475, 75, 25);
            ok.Click += delegate { Tab.Commit(); Close(); };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(525, 475, 75, 25);
            cancel.Click += delegate { Close(); };
            Apply.Text = "Apply";
            Apply.SetBounds(610, 475, 75, 25);
            Apply.Enabled = false;
            Apply.Click += delegate { Tab.Commit(); Apply.Enabled = false; };

            Controls.AddRange(new Control[] { image, text, page, ok, cancel, Apply });
        }

        public void EnableSettingsApply()
        {
            Apply.Enabled = true;
        }

        public void OpenUrl(String url)
        {
            // No mail client runs here, so the URL is written out instead of opened.
            Console.WriteLine(url);
        }

        [STAThread]
        static void Main()
        {
            Application.Run(new SettingsWindow());
        }
    }
}
