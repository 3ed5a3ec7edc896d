using System;
using System.IO;
using wow.archive;
using wow.archive.filter;
using MpqViewer.view;
using MpqViewer.export;

namespace MpqViewer
{
    /// <summary>
    /// High-Level Interfaces
    /// </summary>
    public class Viewer
    {
        private Viewer() { }

        /// <summary>
        /// One shared archive set for the whole process, used by both the form and Lua scripts.
        /// </summary>
        private static MpqDirectory mMpq;

        /// <summary>
        /// Check existance of the instance of MpqDirectory class
        /// </summary>
        public static bool IsOpen
        {
            get { return (mMpq != null); }
        }

        /// <summary>
        /// Initialize MpqDirectory instance with files sorted by ascending dates
        /// </summary>
        public static void OpenArchive(string[] files)
        {
            // Disposes the previous set first so only one set of archives is open at a time.
            CloseArchive();

            Comparison<string> ByDate = delegate(string left, string right)
            {
                return File.GetLastWriteTime(left).CompareTo(File.GetLastWriteTime(right));
            };

            // Sorts the caller's array in place, oldest last write first, so the directory sees
            // archives in date order.
            Array.Sort(files, ByDate);
            mMpq = new MpqDirectory(files);
        }

        /// <summary>
        /// Close MpqDirectory instance
        /// </summary>
        public static void CloseArchive()
        {
            if (mMpq != null)
            {
                mMpq.Dispose();
                mMpq = null;
            }
        }

        /// <summary>
        /// Open individual file as Stream.
        /// Exported to Lua as mpq.OpenFile; it assumes an archive set is already open.
        /// </summary>
        [LuaExport(Table = "mpq")]
        public static Stream OpenFile(string srcFile)
        {
            return mMpq[srcFile];
        }

        /// <summary>
        /// Open individual file with its apropiate viewer
        /// </summary>
        public static void ViewFile(string srcFile)
        {
            string srcExt = Path.GetExtension(srcFile);
            // The viewer is chosen from the source extension, so names without an extension still
            // get a lookup.
            ViewerFactory.GetViewerByExtension(srcExt).ViewFile(OpenFile(srcFile), srcFile);
        }

        /// <summary>
        /// Export individual file
        /// </summary>
        [LuaExport(Table = "mpq")]
        public static bool ExportFile(string srcFile, string dstFile)
        {
            return ExportFile(srcFile, dstFile, false);
        }

        /// <summary>
        /// Export individual file, using default exporter when true.
        /// With raw_export set, the ".default" key picks the exporter that copies bytes unchanged,
        /// whatever the destination extension.
        /// </summary>
        [LuaExport(Table = "mpq")]
        public static bool ExportFile(string srcFile, string dstFile, bool raw_export)
        {
            string dstExt;
            bool result = true;

            Stream srcData = OpenFile(srcFile);

            // A name not found in the archives yields false without creating any directory.
            if (srcData == null)
                return false;

            if (!raw_export)
                dstExt = Path.GetExtension(dstFile);
            else
                dstExt = ".default";

            // Directory.CreateDirectory also creates any missing parent folders.
            string dstDir = Path.GetDirectoryName(Path.GetFullPath(dstFile));
            if (!Directory.Exists(dstDir))
                Directory.CreateDirectory(dstDir);

            BaseExporter exporter = ExporterFactory.GetExporterByExtension(dstExt);

            // The exporter reads from the current position, so rewinding guards against a stream
            // already read.
            srcData.Position = 0;
            try
            {
                exporter.ExportFile(srcData, dstFile);
            }
            catch (System.IO.IOException)
            {
                result = false;
            }
            finally
            {
                // The source stream is closed here whether or not the export worked.
                srcData.Close();
            }
            return result;
        }

        /// <summary>
        /// Returns array of files tested with given filter pattern
        /// </summary>
        [LuaExport(Table = "mpq")]
        public static MpqArchive.FileInfo[] FilterFileList(string FilterPattern)
        {
            // Like the other filter calls, this throws if no archive has been opened.
            return mMpq.FilterFileList(FilterPattern);
        }

        /// <summary>
        /// Returns array of files tested with given regex filter pattern
        /// </summary>
        [LuaExport(Table = "mpq")]
        public static MpqArchive.FileInfo[] RegexFilterFileList(string FilterPattern)
        {
            // Same listing, but the pattern is read as a regular expression.
            return mMpq.FilterFileList(FilterPattern, new RegexListFilter());
        }
    }
}
