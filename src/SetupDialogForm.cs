/*
 * Builds a fixed-size dialog in code: two 0–255 track bars with number labels, six check boxes,
 * three readout-speed radio buttons, a text label, and OK and Cancel buttons. Every control is a
 * public field, so the caller sets and reads them directly. The buttons carry DialogResult values,
 * so clicking either one ends a modal ShowDialog with that result, and Enter and Esc act as those
 * buttons.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.VALVORIX
{
    /// <summary>
    /// Setup dialog. Camera.SetupDialog fills the controls from the profile before showing it and
    /// saves them after it closes.
    /// </summary>
    public class SetupDialogForm : Form
    {
        public TrackBar trackBarGain;
        public TrackBar trackBarOffset;
        public Label labelGain;
        public Label labelOffset;
        public Label labelGainNum;
        public Label labelOffsetNum;
        public CheckBox checkBoxTEC;
        public CheckBox checkBoxClamp;
        public CheckBox checkBoxOnly;
        public CheckBox checkShowBar;
        public CheckBox checkLimitBIN;
        public CheckBox checkSubFrameToFocusMode;
        /// <summary>
        /// The three radio buttons share the form as parent, so checking one clears the others.
        /// </summary>
        public RadioButton radioButtonHighSpeed;
        public RadioButton radioButtonNormalSpeed;
        public RadioButton radioButtonSlowSpeed;
        public Label label1;
        public Button buttonOK;
        public Button buttonCancel;

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            trackBarGain = new TrackBar();
            trackBarOffset = new TrackBar();
            labelGain = new Label();
            labelOffset = new Label();
            labelGainNum = new Label();
            labelOffsetNum = new Label();
            checkBoxTEC = new CheckBox();
            checkBoxClamp = new CheckBox();
            checkBoxOnly = new CheckBox();
            checkShowBar = new CheckBox();
            checkLimitBIN = new CheckBox();
            checkSubFrameToFocusMode = new CheckBox();
            radioButtonHighSpeed = new RadioButton();
            radioButtonNormalSpeed = new RadioButton();
            radioButtonSlowSpeed = new RadioButton();
            label1 = new Label();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();

            labelGain.Location = new Point(8, 12);
            labelGain.Size = new Size(50, 20);
            labelGain.Text = "Gain";

            // Gain and offset go into byte register fields, so the bars stop at 255.
            trackBarGain.Location = new Point(60, 8);
            trackBarGain.Maximum = 255;
            trackBarGain.Name = "trackBarGain";
            trackBarGain.Size = new Size(220, 45);
            trackBarGain.TickFrequency = 16;
            trackBarGain.ValueChanged += new EventHandler(trackBarGain_ValueChanged);

            labelGainNum.Location = new Point(286, 12);
            labelGainNum.Name = "labelGainNum";
            labelGainNum.Size = new Size(40, 20);
            labelGainNum.Text = "0";

            labelOffset.Location = new Point(8, 62);
            labelOffset.Size = new Size(50, 20);
            labelOffset.Text = "Offset";

            trackBarOffset.Location = new Point(60, 58);
            trackBarOffset.Maximum = 255;
            trackBarOffset.Name = "trackBarOffset";
            trackBarOffset.Size = new Size(220, 45);
            trackBarOffset.TickFrequency = 16;
            trackBarOffset.ValueChanged += new EventHandler(trackBarOffset_ValueChanged);

            labelOffsetNum.Location = new Point(286, 62);
            labelOffsetNum.Name = "labelOffsetNum";
            labelOffsetNum.Size = new Size(40, 20);
            labelOffsetNum.Text = "0";

            checkBoxTEC.Location = new Point(8, 110);
            checkBoxTEC.Name = "checkBoxTEC";
            checkBoxTEC.Size = new Size(320, 20);
            checkBoxTEC.Text = "TEC protect (limit cooler power)";

            checkBoxClamp.Location = new Point(8, 132);
            checkBoxClamp.Name = "checkBoxClamp";
            checkBoxClamp.Size = new Size(320, 20);
            checkBoxClamp.Text = "CLAMP";

            checkBoxOnly.Location = new Point(8, 154);
            checkBoxOnly.Name = "checkBoxOnly";
            checkBoxOnly.Size = new Size(320, 20);
            checkBoxOnly.Text = "Effective area only";

            checkShowBar.Location = new Point(8, 176);
            checkShowBar.Name = "checkShowBar";
            checkShowBar.Size = new Size(320, 20);
            checkShowBar.Text = "Show progress bars";

            checkLimitBIN.Location = new Point(8, 198);
            checkLimitBIN.Name = "checkLimitBIN";
            checkLimitBIN.Size = new Size(320, 20);
            checkLimitBIN.Text = "Limit binning to 2x2";

            checkSubFrameToFocusMode.Location = new Point(8, 220);
            checkSubFrameToFocusMode.Name = "checkSubFrameToFocusMode";
            checkSubFrameToFocusMode.Size = new Size(320, 20);
            checkSubFrameToFocusMode.Text = "Subframe switches to focus mode";

            radioButtonHighSpeed.Location = new Point(8, 248);
            radioButtonHighSpeed.Name = "radioButtonHighSpeed";
            radioButtonHighSpeed.Size = new Size(104, 20);
            radioButtonHighSpeed.Text = "High speed";

            radioButtonNormalSpeed.Location = new Point(112, 248);
            radioButtonNormalSpeed.Name = "radioButtonNormalSpeed";
            radioButtonNormalSpeed.Size = new Size(112, 20);
            radioButtonNormalSpeed.Text = "Normal speed";

            radioButtonSlowSpeed.Location = new Point(224, 248);
            radioButtonSlowSpeed.Name = "radioButtonSlowSpeed";
            radioButtonSlowSpeed.Size = new Size(104, 20);
            radioButtonSlowSpeed.Text = "Slow speed";

            label1.Location = new Point(8, 282);
            label1.Name = "label1";
            label1.Size = new Size(160, 20);
            label1.Text = "label1";

            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(176, 278);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(72, 26);
            buttonOK.Text = "OK";

            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(256, 278);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(72, 26);
            buttonCancel.Text = "Cancel";

            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(336, 312);
            Controls.Add(trackBarGain);
            Controls.Add(trackBarOffset);
            Controls.Add(labelGain);
            Controls.Add(labelOffset);
            Controls.Add(labelGainNum);
            Controls.Add(labelOffsetNum);
            Controls.Add(checkBoxTEC);
            Controls.Add(checkBoxClamp);
            Controls.Add(checkBoxOnly);
            Controls.Add(checkShowBar);
            Controls.Add(checkLimitBIN);
            Controls.Add(checkSubFrameToFocusMode);
            Controls.Add(radioButtonHighSpeed);
            Controls.Add(radioButtonNormalSpeed);
            Controls.Add(radioButtonSlowSpeed);
            Controls.Add(label1);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SetupDialogForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "VALVORIX Setup";
            ResumeLayout(false);
            PerformLayout();
        }

        public SetupDialogForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ValueChanged also fires when the caller sets Value in code, so the label follows a value
        /// loaded before the dialog shows.
        /// </summary>
        private void trackBarGain_ValueChanged(object sender, EventArgs e)
        {
            labelGainNum.Text = trackBarGain.Value.ToString();
        }

        private void trackBarOffset_ValueChanged(object sender, EventArgs e)
        {
            labelOffsetNum.Text = trackBarOffset.Value.ToString();
        }
    }
}
