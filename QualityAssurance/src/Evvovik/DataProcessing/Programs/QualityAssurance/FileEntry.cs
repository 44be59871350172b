/*
 * Describes one file as an XML element with a numeric type, name and destination; static helpers
 * resolve destinations against a base folder and pick the entries of one type.
 */
namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Class FileEntry.
    /// </summary>
    [XmlType("File")]
    public class FileEntry
    {
        [XmlAttribute]
        public int FileType { get; set; }
        [XmlAttribute]
        public string FileName { get; set; }
        [XmlAttribute]
        public string Dest { get; set; }

        /// <summary>
        /// Makes the absolute path.
        /// </summary>
        public static Func<string,string,string> MakeAbsolutePath = (basePath, relPath) =>
        {
            // A rooted relPath is appended as text because Path.Combine would discard basePath;
            // for example, "C:\data" and "\out\a.txt" give "C:\data\out\a.txt".
            return Path.GetFullPath(Path.IsPathRooted(relPath) ? basePath + relPath : Path.Combine(basePath, relPath));
        };

        /// <summary>
        /// Gets the files by type.
        /// </summary>
        public static Func<List<FileEntry>, int, string, string[]> GetFilesByType = (list, index, path) =>
        {
            // Resolves Dest, not FileName, and returns an empty array when no entry has that type.
            return list.Where(entry => entry.FileType == index).Select(entry => MakeAbsolutePath(path, entry.Dest)).ToArray();
        };

    }
}
