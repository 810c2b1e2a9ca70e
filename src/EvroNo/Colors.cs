using System.Drawing;

namespace EvroNo
{
    /// <summary>
    /// Shared palette. The fields are static readonly, so no code can reassign them.
    /// </summary>
    public class Colors
    {
        public static readonly Color ProjectBlue = Color.FromArgb(0, 120, 215);    //-- color blue for title and logo
        public static readonly Color ProjectBackgroundLightGray = Color.FromArgb(249, 249, 249);    //-- color for background
        public static readonly Color ProjectButtonGray = Color.FromArgb(210, 210, 210);    //-- color for button background
        public static readonly Color ProjectServiceInfoColor = Color.FromArgb(121, 121, 121);
    }
}
