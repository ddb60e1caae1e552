/*
 * Runs as a Windows service that, about every five seconds, scans the folders listed in an XML
 * settings file and extracts the ZIP and RAR archives it finds there, then may rename or delete
 * them. A thread timer calls Timer_Tick, which pauses the timer for the whole pass, reads settings
 * through getInfo each time it needs one, and passes each archive to Unzip. Unzip chooses the
 * destination folder and extracts ZIPs through ExtractZipTo and RARs through the shared Unrar
 * instance. Both extract only entries that ResolveEntryPath places inside that folder. Settings
 * are child elements of a root "settings" element, and any failure in a pass is appended to a log
 * file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Schematrix;

namespace OnTheFlyUnzipperService
{
    public class Service1 : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// programFiles is static, so it is set before this instance initializer runs, even though
        /// it is declared further down.
        /// </summary>
        string settingsPath = programFiles + @"\Windows Home Server\GALVATECOnTheFlyUnzipper_settings.xml";
        
        /// <summary>
        /// Holds the timer so that Timer_Tick can pause and restart it through the field.
        /// </summary>
        TimerStatus tStatus = new TimerStatus();

        FastZip zip = new FastZip();

        /// <summary>
        /// One Unrar instance serves every RAR archive in turn, so Timer_Tick closes it after a
        /// failure and after each pass, before the next archive opens it.
        /// </summary>
        Unrar rar = new Unrar();

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            TimerCallback timerDelegate = new TimerCallback(Timer_Tick);
            // The first pass starts only once the timer is stored, as each pass changes it.
            tStatus.TimerVariable = new Timer(timerDelegate, tStatus, Timeout.Infinite, 5000);
            // Passes cannot overlap, because each pass pauses the timer first and sets the next
            // due time only when it ends.
            tStatus.TimerVariable.Change(0, 5000);
        }

        protected override void OnStop()
        {

        }

        /// <summary>
        /// Writes a settings file with empty elements and then fills in the defaults through
        /// setInfo. An empty paths value means no folder is scanned until one is configured.
        /// </summary>
        public void createNewSettingsFile()
        {
            XmlTextWriter writer = new XmlTextWriter(settingsPath, System.Text.Encoding.UTF8);

            writer.Formatting = System.Xml.Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("settings");

            writer.WriteStartElement("Language");
            writer.WriteEndElement();

            writer.WriteStartElement("paths");
            writer.WriteEndElement();

            writer.WriteStartElement("UsePrefix");
            writer.WriteEndElement();

            writer.WriteStartElement("Rename");
            writer.WriteEndElement();

            writer.WriteStartElement("Delete");
            writer.WriteEndElement();

            writer.WriteStartElement("CreateDirectory");
            writer.WriteEndElement();

            writer.WriteEndElement();

            // The writer must be closed before the setInfo calls below, because each of them loads
            // and rewrites the same file.
            writer.Flush();
            writer.Close();

            setInfo("Language", "en-US");
            setInfo("paths", "");
            setInfo("UsePrefix", "1");
            setInfo("Rename", "1");
            setInfo("Delete", "0");
            setInfo("CreateDirectory", "1");
        }

        /// <summary>
        /// Reloads the file on every call, so edits made while the service runs take effect on the
        /// next read. Returns the inner text of the first direct child whose name matches exactly
        /// and case-sensitively, or "" when there is none.
        /// </summary>
        public String getInfo(String attributeName)
        {
            if (!File.Exists(settingsPath))
            {
                createNewSettingsFile();
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, loading fetches no external resources such as DTDs.
            doc.XmlResolver = null;
            doc.Load(settingsPath);

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.Name == attributeName)
                {
                    return node.InnerText;
                }
            }
            return "";
        }

        /// <summary>
        /// If no element has the given name, the file is rewritten unchanged. The value goes in
        /// through InnerXml, so it is parsed as XML content rather than stored as plain text.
        /// </summary>
        private void setInfo(String attributeName, String  attributeValue) 
        {
            if (!File.Exists(settingsPath))
            {
                createNewSettingsFile();
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(settingsPath);

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.Name == attributeName)
                {
                    node.InnerXml = attributeValue;

                    break;
                }
            }
            // Opening the path truncates the file, which is safe here because the document was
            // already read into memory.
            XmlTextWriter tw = new XmlTextWriter(settingsPath, System.Text.Encoding.UTF8);
            tw.Formatting = System.Xml.Formatting.Indented;
            doc.WriteTo(tw);
            tw.Flush();
            tw.Close();
        }

        private static string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Processes one pass: for each configured folder, all matching ZIP archives first, then
        /// all RAR archives.
        /// </summary>
        private void Timer_Tick(Object status)
        {
            // Pauses the timer so that a long pass is not re-entered by the next callback.
            tStatus.TimerVariable.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                // Folders are separated by ';'. For example, "C:\a;;D:\b;" gives "C:\a", "",
                // "D:\b" and "", and the empty items are skipped.
                string[] paths = getInfo("paths").Split(';');

                foreach (string path in paths)
                {
                    if (path == "")
                    {
                        continue;
                    }
                    DirectoryInfo d = new DirectoryInfo(path);
                    FileInfo[] files = null;

                    // With the prefix setting on, only names starting with "unzip_" match. Renamed
                    // "unzipped_" files do not match, because their sixth character is 'p' and not
                    // '_'.
                    if (getInfo("UsePrefix") == "1")
                    {
                        files = d.GetFiles("unzip_*.zip");
                    }
                    else
                    {
                        files = d.GetFiles("*.zip");
                    }
                    foreach (FileInfo f in files)
                    {
                        try
                        {
                            Unzip(f, false);
                        }
                        catch (Exception x)
                        {
                            // A failing archive, such as a broken one, is logged and passed over.
                            WriteLog(x);
                        }
                    }

                    if (getInfo("UsePrefix") == "1")
                    {
                        files = d.GetFiles("unzip_*.rar");
                    }
                    else
                    {
                        files = d.GetFiles("*.rar");
                    }
                    foreach (FileInfo f in files)
                    {
                        try
                        {
                            Unzip(f, true);
                        }
                        catch (Exception x)
                        {
                            // A failing archive, such as a broken one, is logged and passed over.
                            WriteLog(x);
                            // Closes the shared RAR reader after a failed archive, so the next
                            // archive can open it.
                            rar.Close();
                        }
                    }
                    files = null;
                    d = null;
                }
            }
            catch (Exception x)
            {
                // Any other failure, such as a missing folder, ends the whole pass, including paths
                // not yet visited; only the message is appended to the log.
                WriteLog(x);
            }
            finally
            {
                rar.Close();
            }
            // The next pass is due five seconds after this one ends, however long this one took.
            tStatus.TimerVariable.Change(5000, 5000);
        }

        private void WriteLog(Exception x)
        {
            try
            {
                // Opens the log in append mode. Each line holds the local date and time followed
                // only by the exception message.
                StreamWriter sw = new StreamWriter(programFiles + @"\Windows Home Server\GALVATECOnTheFlyUnzipper_debug.log", true);
                sw.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "   " + x.Message);
                sw.Flush();
                sw.Close();
            }
            catch (Exception)
            {
                // A log that can't be written, such as one locked by another program, must not end
                // the service.
            }
        }

        private void Unzip(FileInfo f, Boolean isRAR)
        {
            // Skips archives that were already processed and renamed. These can match "*.zip" when
            // the prefix setting is off.
            if (f.Name.Contains("unzipped_")) return;

            if (getInfo("CreateDirectory") == "1")
            {
                string directoryToUnzipTo = "";

                if (!isRAR)
                {
                    if (getInfo("UsePrefix") == "1")
                    {
                        // Replace removes every occurrence, not only the suffix, so
                        // "unzip_a.zip.b.zip" becomes folder "a.b".
                        directoryToUnzipTo = f.Directory.ToString() + @"\" + (f.Name.Replace(".zip", "")).Replace("unzip_", "");
                    }
                    else
                    {
                        directoryToUnzipTo = f.Directory.ToString() + @"\" + (f.Name.Replace(".zip", ""));
                    }

                    Directory.CreateDirectory(directoryToUnzipTo);
                    ExtractZipTo(f.FullName, directoryToUnzipTo);
                }
                else
                {
                    if (getInfo("UsePrefix") == "1")
                    {
                        directoryToUnzipTo = f.Directory.ToString() + @"\" + (f.Name.Replace(".rar", "")).Replace("unzip_", "");
                    }
                    else
                    {
                        directoryToUnzipTo = f.Directory.ToString() + @"\" + (f.Name.Replace(".rar", ""));
                    }

                    Directory.CreateDirectory(directoryToUnzipTo);
                    rar.ArchivePathName = f.FullName;
                    rar.DestinationPath = directoryToUnzipTo;
                    rar.Open();
                    // Each header that is read is followed by exactly one Extract or Skip, which
                    // moves the reader on to the next entry.
                    while (rar.ReadHeader())
                    {
                        if (ResolveEntryPath(directoryToUnzipTo, rar.CurrentFile.FileName) != null)
                        {
                            rar.Extract();
                        }
                        else
                        {
                            rar.Skip();
                        }
                    }
                    // Closed here, before the rename and delete steps below act on the archive
                    // file.
                    rar.Close();
                }
            }
            else
            {
                // With CreateDirectory off, entries are extracted next to the archive, into its
                // own folder.
                string directoryToUnzipTo = f.Directory.ToString();

                if (!isRAR)
                {
                    ExtractZipTo(f.FullName, directoryToUnzipTo);
                }
                else
                {
                    rar.ArchivePathName = f.FullName;
                    rar.DestinationPath = directoryToUnzipTo;
                    rar.Open();
                    while (rar.ReadHeader())
                    {
                        if (ResolveEntryPath(directoryToUnzipTo, rar.CurrentFile.FileName) != null)
                        {
                            rar.Extract();
                        }
                        else
                        {
                            rar.Skip();
                        }
                    }
                    rar.Close();
                }
            }

            if (getInfo("Rename") == "1")
            {
                if (getInfo("UsePrefix") == "1")
                {
                    // For example, "unzip_photos.zip" becomes "unzipped_photos.zip". Without the
                    // prefix setting, "photos.zip" also becomes "unzipped_photos.zip".
                    File.Move(f.FullName, f.Directory + @"\" + f.Name.Replace("unzip_", "unzipped_"));
                }
                else
                {
                    File.Move(f.FullName, f.Directory + @"\" + (f.Name.Insert(0, "unzipped_")));
                }
            }

            if (getInfo("Delete") == "1")
            {
                File.Delete(f.FullName);
            }

        }

        /// <summary>
        /// Returns the full path an entry would be written to, or null if that path lies outside
        /// the directory. For example, with "C:\out", the entry "..\x.txt" resolves to "C:\x.txt"
        /// and is rejected. An absolute entry name replaces the root in Path.Combine and is
        /// rejected unless it points inside.
        /// </summary>
        private static string ResolveEntryPath(string directory, string entryName)
        {
            string root = Path.GetFullPath(directory);
            // The trailing separator keeps "C:\out" from accepting a target such as
            // "C:\outside\x".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            // The comparison ignores case, as Windows paths do.
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? target : null;
        }

        /// <summary>
        /// Walks every ZIP entry, drops those that ResolveEntryPath rejects, creates directory
        /// entries, and writes file entries. The using blocks release the archive and streams even
        /// when an entry fails partway through.
        /// </summary>
        private static void ExtractZipTo(string archivePath, string directory)
        {
            using (ZipFile zipFile = new ZipFile(archivePath))
            {
                foreach (ZipEntry entry in zipFile)
                {
                    string target = ResolveEntryPath(directory, entry.Name);
                    if (target == null)
                    {
                        continue;
                    }
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    if (!entry.IsFile)
                    {
                        continue;
                    }
                    // Creates the parent folder first, because a file entry may come before any
                    // entry for its folder or have none at all.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream input = zipFile.GetInputStream(entry))
                    using (FileStream output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Passed to the timer as its state object, although Timer_Tick reads the timer through the
        /// tStatus field.
        /// </summary>
        private class TimerStatus
        {
            public Timer TimerVariable;
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "GALVATECOnTheFlyUnzipperService";
        }
    }
}
