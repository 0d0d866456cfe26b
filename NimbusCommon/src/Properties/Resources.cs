/*
 * Lazily builds one ResourceManager over the assembly's embedded Resources table and exposes five
 * images as static Bitmap properties. Each property looks up its key through that manager on every
 * read and casts the result.
 */
using System.Drawing;
using System.Resources;

namespace NimbusCommon.Properties
{
    /// <summary>
    /// The images the forms show, from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first access and kept in the static field, so every
                // later read reuses the same instance.
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("NimbusCommon.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// GetObject returns null for a key that is not in the table, and the cast passes that null
        /// on to the caller.
        /// </summary>
        internal static Bitmap Aike_logo { get { return (Bitmap)ResourceManager.GetObject("Aike_logo"); } }
        internal static Bitmap QS_logo { get { return (Bitmap)ResourceManager.GetObject("QS_logo"); } }
        internal static Bitmap swirl_ani { get { return (Bitmap)ResourceManager.GetObject("swirl_ani"); } }
        internal static Bitmap stop { get { return (Bitmap)ResourceManager.GetObject("stop"); } }
        internal static Bitmap check { get { return (Bitmap)ResourceManager.GetObject("check"); } }
    }
}
