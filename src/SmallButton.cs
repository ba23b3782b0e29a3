/*
 * A Button that draws its image as a zoomed background. It switches to MouseoverImage while the
 * pointer is over it and back to DefaultImage when the pointer leaves. Focus cues appear only when
 * DisplayFocusCues is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valmeza
{
    /// <summary>
    /// A flat image button that shows MouseoverImage while the pointer is over it.
    /// </summary>
    public class SmallButton : Button
    {
        private Image defaultImage = null;

        public SmallButton()
        {
            BackgroundImageLayout = ImageLayout.Zoom;
        }

        public Image DefaultImage
        {
            get { return defaultImage; }
            // Setting the default image also shows it at once, without waiting for a mouse event.
            set { defaultImage = value; BackgroundImage = value; }
        }

        public Image MouseoverImage { get; set; }

        public bool DisplayFocusCues { get; set; }

        protected override bool ShowFocusCues
        {
            get { return DisplayFocusCues; }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Without a hover image, the current image stays while the pointer is over the button.
            if (MouseoverImage != null)
                BackgroundImage = MouseoverImage;
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving always restores defaultImage, even when it is null.
            BackgroundImage = defaultImage;
            base.OnMouseLeave(e);
        }
    }
}
