/*
 * Opens one MPQ archive read-only through StormLib's native functions and, in the constructor,
 * lists every file it holds by walking StormLib's find calls over all names. The native archive
 * handle is kept from the constructor until Dispose, and OpenFile depends on it. OpenFile reads
 * one named file whole into a MemoryStream. It turns the listing's platform separators back into
 * the backslashes the archive uses, so any name taken from Files can be opened again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace wow.archive
{
    /// <summary>
    /// One MPQ archive opened read-only through StormLib, with the list of the files it holds.
    /// </summary>
    public class MpqArchive : IDisposable
    {
        /// <summary>
        /// A file of the archive; the name uses Path.DirectorySeparatorChar as separator.
        /// </summary>
        public class FileInfo
        {
            public string Name;
            public uint CompressedSize;
            public uint UncompressedSize;
        }

        private IntPtr mHandle;
        private List<FileInfo> mFiles = new List<FileInfo>();

        public MpqArchive(string file)
        {
            // A failed open throws, so no instance is returned without a valid handle.
            if (!SFileOpenArchive(file, 0, MPQ_OPEN_READ_ONLY, out mHandle))
                throw new IOException("Cannot open archive " + file);

            SFILE_FIND_DATA data;
            // The mask "*" asks for every name; null passes no external list file.
            IntPtr find = SFileFindFirstFile(mHandle, "*", out data, null);
            // With no first match the list stays empty while the archive stays open, and there is
            // no find handle to close.
            if (find == IntPtr.Zero)
                return;
            do
            {
                FileInfo info = new FileInfo();
                // Stored names use backslashes. They become the platform separator here and turn
                // back in OpenFile.
                info.Name = data.cFileName.Replace('\\', Path.DirectorySeparatorChar);
                info.CompressedSize = data.dwCompSize;
                info.UncompressedSize = data.dwFileSize;
                mFiles.Add(info);
            } while (SFileFindNextFile(find, out data));
            SFileFindClose(find);
        }

        public List<FileInfo> Files
        {
            get { return mFiles; }
        }

        /// <summary>
        /// Reads the whole file into memory; null when the archive does not hold it.
        /// </summary>
        public Stream OpenFile(string name)
        {
            IntPtr file;
            // A name given with '/' is turned back to backslashes. A name that cannot be found or
            // opened gives null rather than an exception.
            if (!SFileOpenFileEx(mHandle, name.Replace('/', '\\'), SFILE_OPEN_FROM_MPQ, out file))
                return null;

            uint high, read;
            // The buffer is as long as the file, so one read takes all of it.
            byte[] buffer = new byte[SFileGetFileSize(file, out high)];
            bool ok = SFileReadFile(file, buffer, (uint)buffer.Length, out read, IntPtr.Zero);
            // The file handle is closed before ok is checked, so a failed read throws without
            // leaving the handle open.
            SFileCloseFile(file);
            if (!ok)
                throw new IOException("Cannot read " + name);
            return new MemoryStream(buffer);
        }

        public void Dispose()
        {
            if (mHandle != IntPtr.Zero)
                SFileCloseArchive(mHandle);
            // Zeroing the handle makes a second Dispose do nothing.
            mHandle = IntPtr.Zero;
        }

        // StormLib as Debian ships it (libstorm9); StormLib.h declares these with MAX_PATH 1024.
        private const string StormLib = "libstorm.so.9";
        private const uint MPQ_OPEN_READ_ONLY = 0x100;
        private const uint SFILE_OPEN_FROM_MPQ = 0;

        /// <summary>
        /// With sequential layout and ANSI strings, the fields must keep the native struct's order
        /// and sizes. cFileName is a fixed block of 1024 characters held inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SFILE_FIND_DATA
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string cFileName;
            public IntPtr szPlainName;
            public uint dwHashIndex;
            public uint dwBlockIndex;
            public uint dwFileSize;
            public uint dwFileFlags;
            public uint dwCompSize;
            public uint dwFileTimeLo;
            public uint dwFileTimeHi;
            public uint lcLocale;
        }

        /// <summary>
        /// Each bool import marshals its return as one byte (I1) rather than the default four-byte
        /// value.
        /// </summary>
        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenArchive(string szMpqName, uint dwPriority, uint dwFlags, out IntPtr phMpq);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseArchive(IntPtr hMpq);

        [DllImport(StormLib)]
        private static extern IntPtr SFileFindFirstFile(IntPtr hMpq, string szMask, out SFILE_FIND_DATA lpFindFileData, string szListFile);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileFindNextFile(IntPtr hFind, out SFILE_FIND_DATA lpFindFileData);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileFindClose(IntPtr hFind);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenFileEx(IntPtr hMpq, string szFileName, uint dwSearchScope, out IntPtr phFile);

        [DllImport(StormLib)]
        private static extern uint SFileGetFileSize(IntPtr hFile, out uint pdwFileSizeHigh);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileReadFile(IntPtr hFile, byte[] lpBuffer, uint dwToRead, out uint pdwRead, IntPtr lpOverlapped);

        [DllImport(StormLib)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseFile(IntPtr hFile);
    }
}
