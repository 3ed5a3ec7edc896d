using System;
using System.Collections.Generic;

namespace MpqViewer.view
{
    /// <summary>
    /// Picks the viewer for a source extension; ".default" shows the file as text and serves
    /// every extension without a viewer of its own.
    /// </summary>
    public class ViewerFactory
    {
        private static Dictionary<string, BaseViewer> mViewers = new Dictionary<string, BaseViewer>(StringComparer.OrdinalIgnoreCase)
        {
            { ".default", new DefaultViewer() }
        };

        public static BaseViewer GetViewerByExtension(string ext)
        {
            BaseViewer viewer;
            return mViewers.TryGetValue(ext, out viewer) ? viewer : mViewers[".default"];
        }
    }
}
