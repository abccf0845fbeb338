/*
 * Opens the zip archive named by the first argument, finds the first entry whose name, with double
 * quotes removed, is Info.plist, and prints its bundle identifier and version. Main locates the
 * entry and hands it to Process, which scans the entry's text line by line and takes each key's
 * value from the line after the key. Output appears only when both values are found and non-empty.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ListAppleAppProperties
{
    class Program
    {
        private static void Process(ZipArchiveEntry ZipArchiveEntry_in)
        {
            Stream ZipArchiveEntry_Stream = ZipArchiveEntry_in.Open();
            using (StreamReader ZipArchiveEntry_StreamReader = new StreamReader(ZipArchiveEntry_Stream))
            {
                // Splitting on '\n' alone leaves '\r' on CRLF lines; the Trim calls remove it, so
                // the key comparisons still match.
                string[] Lines = ZipArchiveEntry_StreamReader.ReadToEnd().Split(new[] { '\n' });
                string VersionKey = "<key>CFBundleVersion</key>";
                string IdentifierKey = "<key>CFBundleIdentifier</key>";
                string VersionKeyValue = null, IdentifierValue = null;
                for (int i = 0; i < Lines.Length; ++i)
                {
                    string LineTrimmed = Lines[i].Trim();
                    if (LineTrimmed == VersionKey)
                    {
                        // A later occurrence of the same key overwrites an earlier value.
                        VersionKeyValue = Lines[i + 1].Trim();
                    }
                    else if (LineTrimmed == IdentifierKey)
                    {
                        IdentifierValue = Lines[i + 1].Trim();
                    }
                }
                string VersionLeftStringTag = "<string>", VersionRightStringTag = "</string>";
                // For example, "<string>1.2</string>" becomes "1.2"; both tags are removed
                // wherever they appear in the line.
                if ( !String.IsNullOrEmpty(VersionKeyValue) ) {  VersionKeyValue = VersionKeyValue.Replace(VersionLeftStringTag, "").Replace(VersionRightStringTag, ""); }
                if (!String.IsNullOrEmpty(IdentifierValue)) { IdentifierValue = IdentifierValue.Replace(VersionLeftStringTag, "").Replace(VersionRightStringTag, ""); }
                if (!String.IsNullOrEmpty(VersionKeyValue) && !String.IsNullOrEmpty(IdentifierValue))
                    Console.WriteLine(String.Format("package: name='{0}' versionName='{1}'", IdentifierValue, VersionKeyValue));
            }
            ZipArchiveEntry_Stream.Close();
        }
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                string FileIn = args[0];
                if ( File.Exists(FileIn) )
                {
                    string PlistIn = @"Info.plist";
                    // FileShare.ReadWrite allows the file to be opened even while another process
                    // holds it open for writing.
                    using (var InputFile = new FileStream(FileIn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var Archive = new ZipArchive(InputFile))
                        foreach (var Entry in Archive.Entries)
                            if ( Entry.Name.Replace("\"", "") == PlistIn ) { Process(Entry); break; }
                }
                else Console.WriteLine("Error: File {0} does not exist.", FileIn);
            }
            else Console.WriteLine("Error: ipa file not passed in.");
        }
    }
}
