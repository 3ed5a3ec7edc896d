using System;
using System.Collections.Generic;

namespace MpqViewer.export
{
    /// <summary>
    /// Picks the exporter for a destination extension; ".default" copies bytes unchanged and
    /// serves every extension without an exporter of its own.
    /// </summary>
    public class ExporterFactory
    {
        private static Dictionary<string, BaseExporter> mExporters = new Dictionary<string, BaseExporter>(StringComparer.OrdinalIgnoreCase)
        {
            { ".default", new DefaultExporter() }
        };

        public static BaseExporter GetExporterByExtension(string ext)
        {
            BaseExporter exporter;
            return mExporters.TryGetValue(ext, out exporter) ? exporter : mExporters[".default"];
        }
    }
}
