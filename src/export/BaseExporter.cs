/*
 * Base for exporters that write a source stream to a path.
 */
namespace MpqViewer.export
{
    public abstract class BaseExporter
    {
        public abstract void ExportFile(System.IO.Stream srcStream, string path);
    }
}
