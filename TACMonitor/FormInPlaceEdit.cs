/*
 * Shows a borderless window with no taskbar entry, holding one text box placed over a given screen
 * rectangle so a value can be edited in place. The caller passes the rectangle and the starting
 * text, which comes pre-selected and gets focus on load. Return stores the text in m_sText and
 * closes with DialogResult.OK, Escape closes with Cancel, and the caller reads m_sText once the
 * dialog has ended.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TACMonitor
{
    public class FormInPlaceEdit : Form
    {
        IContainer components;
        TextBox textBoxInPlace;
        /// <summary>
        /// Holds the edited text only after Return; it stays empty when the edit is cancelled.
        /// </summary>
        public string m_sText = "";

        public FormInPlaceEdit(Rectangle rectBound, string sText)
        {
            InitializeComponent();
            this.ClientSize = new Size(rectBound.Width, rectBound.Height);
            // Scaling is switched off and placement made manual so the form keeps the exact size
            // and screen position of rectBound.
            this.AutoScaleMode = AutoScaleMode.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(rectBound.Left, rectBound.Top);
            textBoxInPlace.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height);
            textBoxInPlace.Location = new Point(0, 0);
            textBoxInPlace.Text = sText;
            textBoxInPlace.SelectAll();
            // Cancel is the default, so any close other than Return reports no change.
            this.DialogResult = DialogResult.Cancel;
        }

        private void textBoxInPlace_Leave(object sender, EventArgs e)
        {
        }

        private void textBoxInPlace_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                this.DialogResult = DialogResult.OK;
                this.m_sText = textBoxInPlace.Text;
                this.Close();
                this.Dispose();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                this.Dispose();
            }
        }

        private void FormInPlaceEdit_Leave(object sender, EventArgs e)
        {
        }

        private void FormInPlaceEdit_Deactivate(object sender, EventArgs e)
        {
        }

        private void textBoxInPlace_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void FormInPlaceEdit_MouseLeave(object sender, EventArgs e)
        {
        }

        private void FormInPlaceEdit_Load(object sender, EventArgs e)
        {
            // Resizes the form to the client size the text box actually kept, because a
            // single-line text box may adjust its own height to its font.
            this.ClientSize = new Size(textBoxInPlace.ClientRectangle.Width, textBoxInPlace.ClientRectangle.Height);
            textBoxInPlace.Focus();
        }

        private void textBoxInPlace_MouseLeave(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        void InitializeComponent()
        {
            textBoxInPlace = new TextBox();
            SuspendLayout();
            // 
            // textBoxInPlace
            // 
            textBoxInPlace.BorderStyle = BorderStyle.FixedSingle;
            textBoxInPlace.Location = new Point(6, 3);
            textBoxInPlace.Margin = new Padding(9, 9, 9, 9);
            textBoxInPlace.Name = "textBoxInPlace";
            textBoxInPlace.Size = new Size(676, 44);
            textBoxInPlace.TabIndex = 0;
            textBoxInPlace.KeyUp += new KeyEventHandler(textBoxInPlace_KeyUp);
            textBoxInPlace.Leave += new EventHandler(textBoxInPlace_Leave);
            textBoxInPlace.MouseLeave += new EventHandler(textBoxInPlace_MouseLeave);
            textBoxInPlace.MouseMove += new MouseEventHandler(textBoxInPlace_MouseMove);
            // 
            // FormInPlaceEdit
            // 
            AutoScaleDimensions = new SizeF(19F, 37F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(665, 54);
            ControlBox = false;
            Controls.Add(textBoxInPlace);
            Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = FormBorderStyle.None;
            Margin = new Padding(9, 9, 9, 9);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormInPlaceEdit";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "FormInPlaceEdit";
            Deactivate += new EventHandler(FormInPlaceEdit_Deactivate);
            Load += new EventHandler(FormInPlaceEdit_Load);
            Leave += new EventHandler(FormInPlaceEdit_Leave);
            MouseLeave += new EventHandler(FormInPlaceEdit_MouseLeave);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
