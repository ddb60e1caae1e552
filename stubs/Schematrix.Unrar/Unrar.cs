// Stand-in for Schematrix.Unrar, the C# wrapper around RARLAB's unrar.dll, neither of which can be
// had here: the members that the service calls, reading the archive through SharpCompress.
using System;
using System.IO;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Rar;

namespace Schematrix
{
    public class Unrar
    {
        private Stream stream;
        private RarReader reader;

        public String ArchivePathName;
        public String DestinationPath;
        public RARFileInfo CurrentFile;

        public void Open()
        {
            stream = File.OpenRead(ArchivePathName);
            reader = RarReader.Open(stream);
        }

        /// <summary>
        /// Moves to the next entry; false when there is none.
        /// </summary>
        public bool ReadHeader()
        {
            if (!reader.MoveToNextEntry())
            {
                return false;
            }
            CurrentFile = new RARFileInfo();
            CurrentFile.FileName = reader.Entry.Key;
            return true;
        }

        public void Extract()
        {
            ExtractionOptions options = new ExtractionOptions();
            options.ExtractFullPath = true;
            options.Overwrite = true;
            reader.WriteEntryToDirectory(DestinationPath, options);
        }

        public void Skip()
        {
            // The next ReadHeader passes over an entry that was not extracted.
        }

        public void Close()
        {
            if (reader != null)
            {
                reader.Dispose();
                stream.Dispose();
                reader = null;
            }
        }
    }

    public class RARFileInfo
    {
        public String FileName;
    }
}
