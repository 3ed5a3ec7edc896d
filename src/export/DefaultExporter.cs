using System.IO;

namespace MpqViewer.export
{
    public class DefaultExporter : BaseExporter
    {
        /// <summary>
        /// Writes the whole stream to path in one read, creating or truncating the file; an empty
        /// source still leaves an empty file.
        /// </summary>
        public override void ExportFile(Stream srcStream, string path)
        {
            FileStream dstStream = new FileStream(path, FileMode.Create);

            if (srcStream.Length > 0)
            {
                // The buffer is sized from Length, so the stream must be seekable and positioned
                // at the start before this call.
                byte[] buffer = new byte[srcStream.Length];
                srcStream.Read(buffer, 0, buffer.Length);
                dstStream.Write(buffer, 0, buffer.Length);
            }

            dstStream.Flush();
            dstStream.Close();
        }
    }
}
