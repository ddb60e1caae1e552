/*
 * Drives the settings tab through the window that hosts it. A test opens the window, which builds
 * the tab from the settings file, finds the tab's controls by name, changes them, presses Apply
 * and reads the file back through Settings. Folder browsers and message boxes are modal and would
 * hold the test thread, so a timer answers them on the UI thread with a chosen result. The
 * settings file sits beside the running program and is deleted before and after each test, so each
 * test starts from the defaults unless it writes its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HomeServerConsole;
using Xunit;

namespace OnTheFlyUnzipper.Tests
{
    /// <summary>
    /// The settings tab as the stand-in console creates and shows it.
    /// </summary>
    public class SettingsTabTests : IDisposable
    {
        // The tab keeps its settings beside the program that loads it.
        static readonly String settingsFile = Application.StartupPath + "\\GALVATECOnTheFlyUnzipper_settings.xml";
        /// <summary>
        /// Listed in the order the settings file stores them, matching its last four fields.
        /// </summary>
        static readonly String[] preferences = { "chkUsePrefix", "chkRename", "chkDelete", "chkCreateDirectory" };
        /// <summary>
        /// A WinForms timer, so its ticks run on the UI thread even while a modal dialog pumps
        /// messages and the test waits inside it.
        /// </summary>
        Timer answer = new Timer();
        /// <summary>
        /// The dialog the timer last answered; it stays null when none was shown, which tests use
        /// to tell whether the tab asked anything.
        /// </summary>
        Form dialog;

        public SettingsTabTests()
        {
            // Without a settings file, opening the tab writes the defaults.
            File.Delete(settingsFile);
            // A dialog that a test does not expect is answered too, so that the test ends.
            Answer(DialogResult.No);
        }

        public void Dispose()
        {
            answer.Dispose();
            File.Delete(settingsFile);
        }

        static SettingsWindow Open()
        {
            // Show rather than ShowDialog, so the test keeps control; the tab is created, and
            // reads the settings file, inside the window's constructor.
            SettingsWindow console = new SettingsWindow();
            console.Show();
            return console;
        }

        static T Find<T>(SettingsWindow console, String name) where T : Control
        {
            // Looks by Name only among the direct children of the tab's control; an unknown name
            // gives null.
            return (T)console.Tab.TabControl.Controls[name];
        }

        /// <summary>
        /// The four checkboxes as the settings file holds them, such as "1101".
        /// </summary>
        static String Preferences(SettingsWindow console)
        {
            return String.Concat(preferences.Select(name => Find<CheckBox>(console, name).Checked ? "1" : "0"));
        }

        /// <summary>
        /// Answers the next modal dialog, the folder browser or a message box, from a timer.
        /// </summary>
        void Answer(DialogResult result)
        {
            // Only one timer answers at a time; the previous one is dropped along with the answer
            // it held.
            answer.Dispose();
            answer = new Timer();
            answer.Interval = 100;
            answer.Tick += delegate
            {
                // Until a form other than the settings window is open, the tick does nothing and
                // the timer keeps running.
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is SettingsWindow));
                if (dialog == null) return;
                answer.Stop();
                // Setting DialogResult on a modal form closes it and makes ShowDialog return this
                // result.
                dialog.DialogResult = result;
            };
            answer.Start();
        }

        [Fact]
        public void OpeningWithoutSettingsWritesTheDefaultsAndShowsThem()
        {
            using (SettingsWindow console = Open())
            {
                // The file is written as soon as the tab opens; Apply stays off because nothing
                // has changed yet.
                Assert.Equal("en-US||1|1|0|1", Settings.Read(settingsFile));
                Assert.Equal("OnTheFlyUnzipper", console.Tab.TabText);
                Assert.NotNull(console.Tab.TabImage);
                Assert.Empty(Find<ListView>(console, "lstPaths").Items);
                Assert.Equal("1101", Preferences(console));
                Assert.Equal(0, Find<ComboBox>(console, "cmbLanguage").SelectedIndex);
                Assert.Equal("Add...", Find<Button>(console, "btnAdd").Text);
                Assert.False(console.Apply.Enabled);
            }
        }

        [Fact]
        public void OpeningShowsTheStoredFoldersSortedAndTheStoredPreferencesInTheStoredLanguage()
        {
            Settings.Write(settingsFile, "de-DE", @"\\srv\Music & Video;\\srv\a;", "0", "0", "1", "0");
            using (SettingsWindow console = Open())
            {
                // The order ignores case: an ordinal order would put Music first, since 'M' comes
                // before 'a'.
                Assert.Equal(new[] { @"\\srv\a", @"\\srv\Music & Video" },
                    Find<ListView>(console, "lstPaths").Items.Cast<ListViewItem>().Select(item => item.Text));
                Assert.Equal("0010", Preferences(console));
                // Index 1 is German, and the tab's texts follow it.
                Assert.Equal(1, Find<ComboBox>(console, "cmbLanguage").SelectedIndex);
                Assert.Equal("Hinzufügen...", Find<Button>(console, "btnAdd").Text);
            }
        }

        [Fact]
        public void AddAddsTheChosenFolderOnOkAndNothingOnCancel()
        {
            using (SettingsWindow console = Open())
            {
                // Cancel in the folder browser adds nothing and leaves Apply off; OK adds one
                // folder and has the console enable Apply.
                Answer(DialogResult.Cancel);
                Find<Button>(console, "btnAdd").PerformClick();
                Assert.Empty(Find<ListView>(console, "lstPaths").Items);
                Assert.False(console.Apply.Enabled);

                Answer(DialogResult.OK);
                Find<Button>(console, "btnAdd").PerformClick();
                Assert.Single(Find<ListView>(console, "lstPaths").Items);
                Assert.True(console.Apply.Enabled);
            }
        }

        [Fact]
        public void RemoveIsEnabledOnlyWithASelectionAndRemovesIt()
        {
            Settings.Write(settingsFile, "en-US", @"\\srv\a;\\srv\b;", "1", "1", "0", "1");
            using (SettingsWindow console = Open())
            {
                ListView paths = Find<ListView>(console, "lstPaths");
                Button remove = Find<Button>(console, "btnRemove");
                Assert.False(remove.Enabled);
                paths.Items[0].Selected = true;
                Assert.True(remove.Enabled);
                remove.PerformClick();
                Assert.Equal(@"\\srv\b", paths.Items.Cast<ListViewItem>().Single().Text);
                Assert.True(console.Apply.Enabled);
                // Selecting and then deselecting shows that the button follows the selection both
                // ways.
                paths.Items[0].Selected = true;
                paths.Items[0].Selected = false;
                Assert.False(remove.Enabled);
            }
        }

        [Fact]
        public void EachPreferenceEnablesApplyAndRenameAndDeleteStayOpposite()
        {
            using (SettingsWindow console = Open())
            {
                foreach (String name in preferences)
                {
                    // Apply is reset before each box so that each box is shown to enable it on its
                    // own.
                    console.Apply.Enabled = false;
                    Find<CheckBox>(console, name).Checked ^= true;
                    Assert.True(console.Apply.Enabled, name);
                }
                CheckBox rename = Find<CheckBox>(console, "chkRename");
                CheckBox delete = Find<CheckBox>(console, "chkDelete");
                // Delete and rename exclude each other: checking one clears the other, and
                // clearing one checks the other.
                delete.Checked = true;
                Assert.False(rename.Checked);
                delete.Checked = false;
                Assert.True(rename.Checked);
                rename.Checked = false;
                Assert.True(delete.Checked);
            }
        }

        [Fact]
        public void ApplyWritesWhatTheTabShowsWhenOpenedAgain()
        {
            Settings.Write(settingsFile, "en-US", @"\\srv\a;", "1", "1", "0", "1");
            using (SettingsWindow console = Open())
            {
                Find<ListView>(console, "lstPaths").Items.Add(@"\\srv\b");
                Find<CheckBox>(console, "chkUsePrefix").Checked = false;
                Find<CheckBox>(console, "chkDelete").Checked = true;
                Find<CheckBox>(console, "chkCreateDirectory").Checked = false;
                console.Apply.PerformClick();
            }
            // Each folder is followed by ';', and rename is 0 because checking delete cleared it.
            Assert.Equal(@"en-US|\\srv\a;\\srv\b;|0|0|1|0", Settings.Read(settingsFile));
            using (SettingsWindow console = Open())
            {
                Assert.Equal(2, Find<ListView>(console, "lstPaths").Items.Count);
                Assert.Equal("0010", Preferences(console));
            }
        }

        [Fact]
        public void ChoosingGermanStoresItAsksToCloseTheConsoleAndShowsGermanWhenOpenedAgain()
        {
            using (SettingsWindow console = Open())
            {
                Find<ComboBox>(console, "cmbLanguage").SelectedIndex = 1;
                // Answering No to closing the console keeps it open, yet the new language is still
                // stored.
                Answer(DialogResult.No);
                console.Apply.PerformClick();
                Assert.NotNull(dialog);
                Assert.True(console.Visible);
            }
            Assert.StartsWith("de-DE|", Settings.Read(settingsFile));
            using (SettingsWindow console = Open())
            {
                Assert.Equal("Hinzufügen...", Find<Button>(console, "btnAdd").Text);
                Find<ComboBox>(console, "cmbLanguage").SelectedIndex = 0;
                // Answering Yes closes the window.
                Answer(DialogResult.Yes);
                console.Apply.PerformClick();
                Assert.False(console.Visible);
            }
            Assert.StartsWith("en-US|", Settings.Read(settingsFile));
        }

        [Fact]
        public void AnUntouchedLanguageIsNeitherWrittenNorAskedAbout()
        {
            Settings.Write(settingsFile, "de-DE", "", "1", "1", "0", "1");
            using (SettingsWindow console = Open())
            {
                Find<CheckBox>(console, "chkUsePrefix").Checked = false;
                console.Apply.PerformClick();
                // A language that was only loaded, not chosen, raises no question and is written
                // back unchanged.
                Assert.Null(dialog);
            }
            Assert.Equal("de-DE||0|1|0|1", Settings.Read(settingsFile));
        }

        [Fact]
        public void ContactAsksTheConsoleToOpenTheMailUrl()
        {
            StringWriter output = new StringWriter();
            TextWriter standardOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                using (SettingsWindow console = Open())
                {
                    LinkLabel contact = console.Tab.TabControl.Controls.OfType<LinkLabel>().Single();
                    // LinkLabel offers no public way to raise a click, so its protected
                    // OnLinkClicked is called by reflection; the tab passes the mail URL to the
                    // console's OpenUrl, which writes it to standard output.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(contact, new object[] { new LinkLabelLinkClickedEventArgs(contact.Links[0]) });
                }
            }
            finally
            {
                // Standard output is restored even when the test fails, so later tests write to
                // the original writer.
                Console.SetOut(standardOutput);
            }
            Assert.Contains("mailto:developer@contact.example?Subject=WHS Addin: OnTheFlyUnzipper", output.ToString());
        }
    }
}
