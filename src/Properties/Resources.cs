using System.Resources;

namespace MpqViewer.Properties
{
    /// <summary>
    /// The program's resources, read from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager mManager = new ResourceManager("MpqViewer.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The built-in Lua script that LuaMode runs first.
        /// </summary>
        internal static string DefaultLua
        {
            get { return mManager.GetString("DefaultLua"); }
        }
    }
}
