using System.Drawing;

namespace EvroNo.Properties
{
    /// <summary>
    /// The extension's images, embedded in its assembly.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Gets the image of the menu item (a blank placeholder).
        /// </summary>
        internal static Bitmap PrivoLio_icon
        {
            get
            {
                return new Bitmap(typeof(Resources), "PrivoLio_icon.png");
            }
        }
    }
}
