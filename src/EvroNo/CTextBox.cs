using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvroNo
{
    /// <summary>
    /// A TextBox that shows placeholder text on a child Panel laid over it while empty. The
    /// placeholder is hidden by removing the panel, not by hiding it.
    /// </summary>
    public class CTextBox : TextBox
    {
        protected string _waterMarkText = "Default Watermark...";
        protected Color _waterMarkColor;
        protected Color _waterMarkActiveColor;

        private Panel waterMarkContainer;
        /// <summary>
        /// Copied from this.Font at construction, so a later change to the control's Font does not
        /// reach the placeholder unless WaterMarkFont is set as well.
        /// </summary>
        private Font waterMarkFont;
        private SolidBrush waterMarkBrush;

        // Set up the class with initial values
        public CTextBox()
        {
            // Set up initial properties
            Initialize();
        }

        // Set up initial properties
        private void Initialize()
        {
            // Default watermark (and normal unfocused) color
            _waterMarkColor = Color.LightGray;
            // Default active (focused) watermark color
            _waterMarkActiveColor = Color.Gray;
            // Default watermark font from control font
            waterMarkFont = this.Font;
            // The brush on the watermark based on the default of _waterMarkActiveColor
            waterMarkBrush = new SolidBrush(_waterMarkActiveColor);
            // No watermark panel yet
            waterMarkContainer = null;
            // Draw the watermark!
            DrawWaterMark();

            // Attach to events
            this.Enter += new System.EventHandler(ThisHasFocus);
            this.Leave += new System.EventHandler(ThisWasLeaved);
            // TextChanged keeps the panel in step with text set from code as well as typed text,
            // which Enter and Leave alone would miss.
            this.TextChanged += new System.EventHandler(ThisTextChanged);
        }

        // Removes the watermark
        private void RemoveWaterMark()
        {
            // Check there is an active watermark (prevents null exception)
            if (waterMarkContainer != null)
            {
                // Nulling the field lets DrawWaterMark build a fresh panel the next time the box
                // is empty.
                this.Controls.Remove(waterMarkContainer);
                waterMarkContainer.Dispose();
                waterMarkContainer = null;
            }
        }

        // Draws the watermark and assigns events
        private void DrawWaterMark()
        {
            // If there is already a water mark, don't draw another one
            // Also only draw watermark if there is no text
            if (waterMarkContainer == null && this.TextLength <= 0)
            {
                // A new panel is built each time the placeholder is shown, so the Paint and Click
                // handlers are attached once per panel.
                waterMarkContainer = new Panel();

                // Watermark draws itself using the paint event of the panel
                waterMarkContainer.Paint += new PaintEventHandler(waterMarkContainer_Paint);
                waterMarkContainer.Invalidate();

                // Set the control to get focus if user clicks on the watermark
                waterMarkContainer.Click += new System.EventHandler(waterMarkContainer_Click);

                // As a child covering the text area, the panel receives the mouse clicks meant for
                // the TextBox.
                this.Controls.Add(waterMarkContainer);
            }
        }

        // If the user clicks on the watermark, then focus on the textbox
        void waterMarkContainer_Click(object sender, EventArgs e)
        {
            // Clicks land on the panel, not the TextBox, so focus has to be moved here or the
            // caret would never appear.
            this.Focus();
        }

        // draws the watermark text 
        void waterMarkContainer_Paint(object sender, PaintEventArgs e)
        {
            // The panel that raised the paint, not the field, which RemoveWaterMark clears.
            Panel waterMarkContainer = (Panel)sender;
            // Set the size of the watermark to the control we have inherited to
            waterMarkContainer.Location = new Point(2, 0);
            // Size is reapplied on every paint so the panel follows the TextBox when it is
            // resized.
            waterMarkContainer.Height = this.Height;
            waterMarkContainer.Width = this.Width;
            // The panel sits 2 px in and the text is drawn at x = -2, so the text starts at the
            // TextBox's own left edge.
            waterMarkContainer.Anchor = (AnchorStyles.Left | AnchorStyles.Right);

            // Change the color of watermark depending on focus
            // Use the respective colors that we might have adjusted
            waterMarkBrush.Dispose();
            if (this.ContainsFocus)
                waterMarkBrush = new SolidBrush(_waterMarkActiveColor);
            else
                waterMarkBrush = new SolidBrush(_waterMarkColor);

            // Draw the text
            e.Graphics.DrawString(_waterMarkText, waterMarkFont, waterMarkBrush, new PointF(-2, 1));
        }

        // Called when this control has focus
        private void ThisHasFocus(object sender, EventArgs e)
        {
            // Change the watermark's string to the active color
            waterMarkBrush.Dispose();
            waterMarkBrush = new SolidBrush(_waterMarkActiveColor);

            // Only redraw if there is no text
            if (this.TextLength <= 0)
            {
                // Rebuilding the panel makes it repaint at once in the active colour.
                RemoveWaterMark();
                DrawWaterMark();
            }
        }

        // Called when this control leaves focus
        private void ThisWasLeaved(object sender, EventArgs e)
        {
            // Is there text? No? Then show the watermark!
            if (this.TextLength > 0)
                RemoveWaterMark();
            else
                this.Invalidate();              // Redraw the region
        }

        // called when this control text is changed
        private void ThisTextChanged(object sender, EventArgs e)
        {
            // Hide water mark when there is text!
            if (this.TextLength > 0)
                RemoveWaterMark();
            else
                DrawWaterMark();
        }

        // Called when the control is redrawn
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);            // Call up the base onpaint
            // DrawWaterMark does nothing while a panel exists or text is present, so calling it on
            // every paint adds no duplicate panels.
            DrawWaterMark();            // Redraw the watermark
        }

        // Redraw the watermark on a complete redraw of the control
        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            // Invalidate on the TextBox does not repaint child controls, so the panel is
            // invalidated here. This is how the setters below get a new text, colour or font on
            // screen.
            if (waterMarkContainer != null)
                waterMarkContainer.Invalidate();
        }

        // Watermark text property you can use in the designer!
        [Category("Watermark attribtues"), Description("Sets the text of the watermark")]
        public string WaterMark
        {
            set
            {
                _waterMarkText = value;
                this.Invalidate();
            }
            get
            {
                return _waterMarkText;
            }
        }

        // Watermark active color (focus) property you can use in the designer!
        [Category("Watermark attribtues"), Description("When the control gaines focus, this color will be used as the watermark's forecolor")]
        public Color WaterMarkActiveForeColor
        {
            set
            {
                _waterMarkActiveColor = value;
                this.Invalidate();
            }
            get
            {
                return _waterMarkActiveColor;
            }
        }

        // Watermark color (normal) property you can use in the designer!
        [Category("Watermark attribtues"), Description("When the control looses focus, this color will be used as the watermark's forecolor")]
        public Color WaterMarkForeColor
        {
            set
            {
                _waterMarkColor = value;
                this.Invalidate();
            }
            get
            {
                return _waterMarkColor;
            }
        }

        // Watermark font property you can use in the designer!
        [Category("Watermark attribtues"), Description("The font used on the watermark. Default is the same as the control")]
        public Font WaterMarkFont
        {
            set
            {
                waterMarkFont = value;
                this.Invalidate();
            }
            get
            {
                return waterMarkFont;
            }
        }
    }
}
