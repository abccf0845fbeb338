/*
 * Reads four bitmaps from the assembly's embedded resources, fetching each afresh on every
 * property access.
 */
using System.Drawing;
using System.Resources;

namespace secRMMSafeCopy.Properties
{
    /// <summary>
    /// The images of Resources.resx.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// The base name must match the embedded resource's name, or every GetObject call throws
        /// MissingManifestResourceException.
        /// </summary>
        private static ResourceManager m_ResourceManager = new ResourceManager("secRMMSafeCopy.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap green_check { get { return (Bitmap)m_ResourceManager.GetObject("green_check"); } }
        internal static Bitmap yellow_check { get { return (Bitmap)m_ResourceManager.GetObject("yellow_check"); } }
        internal static Bitmap red_check { get { return (Bitmap)m_ResourceManager.GetObject("red_check"); } }
        internal static Bitmap help_tooltip { get { return (Bitmap)m_ResourceManager.GetObject("help_tooltip"); } }
    }
}
