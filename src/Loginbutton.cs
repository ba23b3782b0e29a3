/*
 * Draws a button as one of three images chosen by mouse state, with centred text on top. The mouse
 * overrides set the pressed and hover flags and call Invalidate, so the next OnPaint draws
 * whatever currentImage then returns. If the chosen image is null, a blue rectangle fills the
 * client area instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valmeza {
    public class Loginbutton : Control {

        public Image normalImage = null;
        public Image hoverImage = null;
        public Image pressedImage = null;

        private Boolean pressed = false;
        private Boolean hover = false;

        public Loginbutton() {
            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = System.Drawing.Color.Transparent;
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // ORs in 0x20, the WS_EX_TRANSPARENT extended window style, while keeping every
                // style the base class already set.
                cp.ExStyle |= 0x20;
                return cp;
            }
        }

        /// <summary>
        /// Pressed outranks hover, so when both flags are true the pressed image is returned.
        /// </summary>
        private Image currentImage {
            get {
                if (pressed)
                    return pressedImage;
                else if (hover)
                    return hoverImage;

                return normalImage;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            pressed = true;
            this.Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            pressed = false;
            this.Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Hover becomes true only once the hover event fires after the pointer rests, not on
        /// entry; leaving clears it.
        /// </summary>
        protected override void OnMouseHover(EventArgs ea) {
            hover = true;
            this.Invalidate();
            base.OnMouseHover(ea);
        }

        protected override void OnMouseLeave(EventArgs ea) {
            hover = false;
            this.Invalidate();
            base.OnMouseLeave(ea);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Image img = this.currentImage;
            if (img != null)
                e.Graphics.DrawImage(img, 0, 0, img.Width, img.Height);
            else {
                e.Graphics.FillRectangle(Brushes.Blue, 0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height);
            }

            if (this.Text.Length > 0) {
                SizeF size = e.Graphics.MeasureString(this.Text, this.Font);
                using (Brush textBrush = new SolidBrush(this.ForeColor))
                    e.Graphics.DrawString(this.Text, this.Font, textBrush, (this.ClientSize.Width - size.Width) / 2, (this.ClientSize.Height - size.Height) / 2);
            }
        }

    }
}
