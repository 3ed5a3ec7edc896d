namespace MpqViewer.view
{
    /// <summary>
    /// Base for viewers picked by source extension; a subclass shows the stream's content.
    /// </summary>
    public abstract class BaseViewer
    {
        public abstract void ViewFile(System.IO.Stream srcStream, string name);
    }
}
