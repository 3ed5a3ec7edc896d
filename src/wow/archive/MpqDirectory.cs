using System;
using System.Collections.Generic;
using System.IO;
using wow.archive.filter;

namespace wow.archive
{
    /// <summary>
    /// A set of archives read as one: a file held by several of them is taken from the one given last.
    /// </summary>
    public class MpqDirectory : IDisposable
    {
        /// <summary>
        /// The open archives, newest first.
        /// </summary>
        private List<MpqArchive> mArchives = new List<MpqArchive>();

        /// <summary>
        /// Opens the archives, given oldest first, so that patch archives override the base ones.
        /// </summary>
        public MpqDirectory(string[] files)
        {
            foreach (string file in files)
                mArchives.Insert(0, new MpqArchive(file));
        }

        /// <summary>
        /// The whole content of a file, from the newest archive holding it; null when none does.
        /// </summary>
        public Stream this[string name]
        {
            get
            {
                foreach (MpqArchive archive in mArchives)
                {
                    Stream stream = archive.OpenFile(name);
                    if (stream != null)
                        return stream;
                }
                return null;
            }
        }

        /// <summary>
        /// Files whose names match a wildcard pattern ('*' and '?'); an empty pattern matches all.
        /// </summary>
        public MpqArchive.FileInfo[] FilterFileList(string pattern)
        {
            return FilterFileList(pattern, new WildcardListFilter());
        }

        /// <summary>
        /// Every name of the set that the filter passes, once, with the info of the archive it is read from.
        /// </summary>
        public MpqArchive.FileInfo[] FilterFileList(string pattern, ListFilter filter)
        {
            Dictionary<string, MpqArchive.FileInfo> files = new Dictionary<string, MpqArchive.FileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MpqArchive archive in mArchives)
            {
                foreach (MpqArchive.FileInfo info in archive.Files)
                {
                    if (!files.ContainsKey(info.Name) && filter.Match(info.Name, pattern))
                        files.Add(info.Name, info);
                }
            }
            return new List<MpqArchive.FileInfo>(files.Values).ToArray();
        }

        public void Dispose()
        {
            foreach (MpqArchive archive in mArchives)
                archive.Dispose();
        }
    }
}
