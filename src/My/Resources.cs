// The art is missing: each image is a blank placeholder PNG of its control's size, embedded in
// JLC.exe from src/Resources.
using System.Drawing;

namespace WindowsApplication1.My.Resources
{
    /// <summary>
    /// The images of the language buttons and the logo.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap flagDE
        {
            get { return Load("flagDE.png"); }
        }

        internal static Bitmap flagEN
        {
            get { return Load("flagEN.png"); }
        }

        internal static Bitmap JLog_basiclogo_smaller
        {
            get { return Load("JLog_basiclogo_smaller.png"); }
        }

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(name));
        }
    }
}
