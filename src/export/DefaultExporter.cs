using System.IO;

namespace MpqViewer.export
{
    public class DefaultExporter : BaseExporter
    {
        /// <summary>
        /// Writes the whole stream to path, creating or truncating the file; an empty source still
        /// leaves an empty file.
        /// </summary>
        public override void ExportFile(Stream srcStream, string path)
        {
            using (FileStream dstStream = new FileStream(path, FileMode.Create))
            {
                if (srcStream.Length > 0)
                {
                    // The buffer is sized from Length, so the stream must be seekable and positioned
                    // at the start before this call.
                    byte[] buffer = new byte[srcStream.Length];
                    int read, total = 0;
                    // A read may return fewer bytes than asked, so it is repeated until the end.
                    while (total < buffer.Length && (read = srcStream.Read(buffer, total, buffer.Length - total)) > 0)
                        total += read;
                    dstStream.Write(buffer, 0, total);
                }

                dstStream.Flush();
            }
        }
    }
}
