/*
 * Runs the unpacking service end to end. Each test writes the settings file that the service reads
 * and puts archives in a fresh temporary folder. It then starts the service in an application
 * domain of its own and polls the file system until an extraction, rename, deletion or log line
 * appears. Settings and archives are mostly in place before Start, so the first pass already sees
 * them. Dispose stops the service, unloads its domain and deletes the watched folder, the settings
 * file and the log.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using OnTheFlyUnzipperService;
using Xunit;

namespace OnTheFlyUnzipper.Tests
{
    /// <summary>
    /// The service started as its host starts it, each time in an application domain of its own,
    /// which ends with the test as the service's process would.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        // Program Files is "" under Mono, so MONO_IOMAP=all puts these under /Windows Home Server.
        const String home = @"\Windows Home Server";
        /// <summary>
        /// The service reads its folders and options from this file and writes errors to the log;
        /// the constructor and Dispose delete both, so each test begins with neither.
        /// </summary>
        const String settingsFile = home + @"\GALVATECOnTheFlyUnzipper_settings.xml";
        const String logFile = home + @"\GALVATECOnTheFlyUnzipper_debug.log";
        // The & is written as &amp; in the settings file and must come back as &.
        readonly String watched = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + " & Co");
        /// <summary>
        /// Stays null until Start runs; Dispose checks it to tell whether a service must be stopped
        /// and a domain unloaded.
        /// </summary>
        AppDomain domain;
        RunningService service;

        /// <summary>
        /// Makes the service's protected OnStart and OnStop callable from the test, which passes no
        /// arguments.
        /// </summary>
        public class RunningService : Service1
        {
            public void Begin()
            {
                OnStart(new String[0]);
            }

            public void End()
            {
                OnStop();
            }
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(watched);
            File.Delete(settingsFile);
            File.Delete(logFile);
        }

        /// <summary>
        /// End comes before Unload so that the service's stop code runs while its domain still
        /// exists; the shared home folder is removed only once nothing else is left in it.
        /// </summary>
        public void Dispose()
        {
            if (domain != null)
            {
                service.End();
                AppDomain.Unload(domain);
            }
            Directory.Delete(watched, true);
            File.Delete(settingsFile);
            File.Delete(logFile);
            if (!Directory.EnumerateFileSystemEntries(home).Any()) Directory.Delete(home);
        }

        void Start()
        {
            domain = AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation);
            service = (RunningService)domain.CreateInstanceAndUnwrap(typeof(RunningService).Assembly.FullName, typeof(RunningService).FullName);
            service.Begin();
        }

        /// <summary>
        /// Checks done every 100 ms and returns true as soon as it holds, or false once the
        /// deadline has passed; the default of 15 seconds allows roughly 150 checks.
        /// </summary>
        static bool WaitFor(Func<bool> done, int seconds = 15)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
            {
                if (DateTime.Now > end) return false;
            }
            return true;
        }

        /// <summary>
        /// A zip whose entries hold their own names.
        /// </summary>
        String Zip(String name, params String[] entries)
        {
            String path = Path.Combine(watched, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (String entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
                }
            }
            return path;
        }

        String In(params String[] parts)
        {
            // For example, In("photos", "x.txt") gives x.txt inside the photos folder under
            // watched.
            return Path.Combine(new[] { watched }.Concat(parts).ToArray());
        }

        [Fact]
        public void StartRunsAPassAtOnceOnTheDefaultsAndThenPassAfterPass()
        {
            Start();
            // With no settings file, the first pass must come at once and write the defaults:
            // English, no folders, and prefix, rename and create directory on, with delete off.
            Assert.True(WaitFor(() => File.Exists(settingsFile), 3));
            // The pass writes the defaults one by one; reading the file meanwhile would block a write.
            Thread.Sleep(1000);
            Assert.Equal("en-US||1|1|0|1", Settings.Read(settingsFile));

            // Rewriting the settings while the service runs shows that a later pass reads them
            // again; unzip_late.zip goes into the folder late, its name without the prefix.
            Settings.Write(settingsFile, "en-US", watched + ";", "1", "1", "0", "1");
            Zip("unzip_late.zip", "x.txt");
            Assert.True(WaitFor(() => File.Exists(In("late", "x.txt"))));
        }

        [Fact]
        public void ZipWithPrefixIsExtractedIntoItsFolderWithoutEntriesThatLeaveItAndRenamed()
        {
            Settings.Write(settingsFile, "en-US", watched + ";", "1", "1", "0", "1");
            // With the prefix option on, only unzip_photos.zip qualifies: its entries go to
            // photos, ../evil.txt must not land beside that folder, and other.zip is left alone.
            Zip("unzip_photos.zip", "x.txt", "sub/y.txt", "../evil.txt");
            Zip("other.zip", "x.txt");
            Start();
            Assert.True(WaitFor(() => File.Exists(In("unzipped_photos.zip"))));
            Assert.Equal("x.txt", File.ReadAllText(In("photos", "x.txt")));
            Assert.Equal("sub/y.txt", File.ReadAllText(In("photos", "sub", "y.txt")));
            Assert.False(File.Exists(In("evil.txt")));
            Assert.False(File.Exists(In("unzip_photos.zip")));
            Assert.True(File.Exists(In("other.zip")));
            Assert.False(Directory.Exists(In("other")));
        }

        [Fact]
        public void RarWithPrefixIsExtractedIntoItsFolderWithoutEntriesThatLeaveItAndRenamed()
        {
            Settings.Write(settingsFile, "en-US", watched + ";", "1", "1", "0", "1");
            // A RAR 4 archive with stored entries a.txt, sub\b.txt and ..\evil.txt, written by hand.
            File.Copy(Path.Combine("data", "test.rar"), In("unzip_music.rar"));
            Start();
            Assert.True(WaitFor(() => File.Exists(In("unzipped_music.rar"))));
            Assert.Equal("rar a\n", File.ReadAllText(In("music", "a.txt")));
            Assert.Equal("rar b\n", File.ReadAllText(In("music", "sub", "b.txt")));
            Assert.False(File.Exists(In("evil.txt")));
        }

        [Fact]
        public void WithoutPrefixAndDirectoryAnArchiveIsExtractedInPlaceAndAnUnzippedOneIsLeft()
        {
            // With prefix and create directory off, a.zip is extracted into the watched folder
            // itself, while unzipped_b.zip, already named as renamed, is not extracted.
            Settings.Write(settingsFile, "en-US", watched + ";", "0", "1", "0", "0");
            Zip("a.zip", "x.txt");
            Zip("unzipped_b.zip", "y.txt");
            Start();
            Assert.True(WaitFor(() => File.Exists(In("unzipped_a.zip"))));
            Assert.Equal("x.txt", File.ReadAllText(In("x.txt")));
            Assert.False(File.Exists(In("y.txt")));
            Assert.True(File.Exists(In("unzipped_b.zip")));
        }

        [Fact]
        public void DeleteRemovesTheArchiveAfterExtraction()
        {
            // With rename off and delete on, the archive disappears instead of being renamed.
            Settings.Write(settingsFile, "en-US", watched + ";", "1", "0", "1", "1");
            String archive = Zip("unzip_d.zip", "x.txt");
            Start();
            Assert.True(WaitFor(() => !File.Exists(archive)));
            Assert.True(File.Exists(In("d", "x.txt")));
            Assert.False(File.Exists(In("unzipped_d.zip")));
        }

        [Fact]
        public void AMissingFolderEndsThePassABrokenArchiveOnlyItselfEachWithADatedLogLine()
        {
            String missing = In("missing");
            // The missing folder comes first in the list, so the pass stops there before reaching
            // watched and logs a line that names it, starting with the short date.
            Settings.Write(settingsFile, "en-US", missing + ";" + watched + ";", "1", "1", "0", "1");
            Zip("unzip_e.zip", "x.txt");
            // Zips go before rars, so the rar shows that the pass goes on after the broken zip.
            File.WriteAllText(In("unzip_broken.zip"), "not a zip");
            File.Copy(Path.Combine("data", "test.rar"), In("unzip_music.rar"));
            Start();
            Assert.True(WaitFor(() => File.Exists(logFile)));
            Thread.Sleep(1000);
            String line = File.ReadAllLines(logFile).First();
            Assert.StartsWith(DateTime.Now.ToShortDateString() + " ", line);
            Assert.Contains(missing, line);
            Assert.True(File.Exists(In("unzip_e.zip")));

            // Once the folder exists, the next pass reaches watched: e is extracted, the broken
            // zip is left as it is while the rar after it is still extracted, and the newest log
            // line no longer names the folder.
            Directory.CreateDirectory(missing);
            Assert.True(WaitFor(() => File.Exists(In("e", "x.txt")) && File.Exists(In("unzipped_music.rar"))));
            Assert.True(File.Exists(In("music", "a.txt")));
            Assert.True(File.Exists(In("unzip_broken.zip")));
            Assert.DoesNotContain(missing, File.ReadAllLines(logFile).Last());
        }
    }
}
