/*
 * A small always-on-top window with two toggle buttons that flip shared settings in Common: a
 * focus-mode flag and the readout speed. Each click updates the button's caption and color (green
 * or red) and sets Common.FastSettingChanged. The two progress bars are laid out here but not
 * updated in this class.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.VALVORIX
{
    public class Focus : Form
    {
        public Button buttonFocus;
        public Label label2;
        public Label label4;
        public ProgressBar progressBarExpTime;
        public ProgressBar progressBarDownload;
        public Button buttonSpeed;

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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Focus));
            buttonFocus = new Button();
            buttonSpeed = new Button();
            label2 = new Label();
            label4 = new Label();
            progressBarExpTime = new ProgressBar();
            progressBarDownload = new ProgressBar();
            SuspendLayout();

            buttonFocus.BackColor = Color.FromArgb(128, 255, 128);
            buttonFocus.FlatStyle = FlatStyle.Flat;
            buttonFocus.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            buttonFocus.ForeColor = Color.Black;
            buttonFocus.Location = new Point(0, 1);
            buttonFocus.Margin = new Padding(0);
            buttonFocus.Name = "buttonFocus";
            buttonFocus.Size = new Size(136, 30);
            buttonFocus.TabIndex = 2;
            buttonFocus.Text = "Normal Mode";
            buttonFocus.UseVisualStyleBackColor = false;
            buttonFocus.Click += new EventHandler(buttonFocus_Click);

            buttonSpeed.BackColor = Color.FromArgb(128, 255, 128);
            buttonSpeed.FlatStyle = FlatStyle.Flat;
            buttonSpeed.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            buttonSpeed.ForeColor = Color.Black;
            buttonSpeed.Location = new Point(0, 32);
            buttonSpeed.Name = "buttonSpeed";
            buttonSpeed.Size = new Size(136, 30);
            buttonSpeed.TabIndex = 3;
            buttonSpeed.Text = "Normal Speed";
            buttonSpeed.UseVisualStyleBackColor = false;
            buttonSpeed.Click += new EventHandler(buttonSpeed_Click);

            label2.AutoSize = true;
            label2.Location = new Point(2, 94);
            label2.Name = "label2";
            label2.Size = new Size(41, 15);
            label2.TabIndex = 4;
            label2.Text = "label2";

            label4.AutoSize = true;
            label4.Location = new Point(72, 94);
            label4.Name = "label4";
            label4.Size = new Size(41, 15);
            label4.TabIndex = 6;
            label4.Text = "label4";

            progressBarExpTime.Location = new Point(0, 63);
            progressBarExpTime.Name = "progressBarExpTime";
            progressBarExpTime.Size = new Size(136, 10);
            progressBarExpTime.Style = ProgressBarStyle.Continuous;
            progressBarExpTime.TabIndex = 7;
            progressBarExpTime.Click += new EventHandler(progressBarExpTime_Click);

            progressBarDownload.Location = new Point(0, 74);
            progressBarDownload.Name = "progressBarDownload";
            progressBarDownload.Size = new Size(136, 10);
            progressBarDownload.Style = ProgressBarStyle.Continuous;
            progressBarDownload.TabIndex = 8;

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.AliceBlue;
            ClientSize = new Size(136, 85);
            Controls.Add(progressBarDownload);
            Controls.Add(progressBarExpTime);
            Controls.Add(label4);
            Controls.Add(label2);
            Controls.Add(buttonSpeed);
            Controls.Add(buttonFocus);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Focus";
            ShowIcon = false;
            Text = "FastSetting";
            TopMost = true;
            Load += new EventHandler(Focus_Load);
            ResumeLayout(false);
            PerformLayout();
        }

        public Focus()
        {
            InitializeComponent();

            // Hides the labels after layout has given them placeholder text.
            label2.Visible = false;
            label4.Visible = false;
        }

        private void buttonFocus_Click(object sender, EventArgs e)
        {
            // The flag is flipped first, so the branch below shows the new state: off gives green
            // "Normal Mode", on gives red "Focus Mode".
            Common.isFocusMode = !Common.isFocusMode;
            if(!Common.isFocusMode)
            {
                buttonFocus.Text = "Normal Mode";
                buttonFocus.BackColor = Color.FromArgb(128, 255, 128);
            }
            else
            {
                buttonFocus.Text = "Focus Mode";
                buttonFocus.BackColor = Color.FromArgb(255, 128, 128);
            }
            // Set on every click, whichever way the flag went.
            Common.FastSettingChanged = true;
        }

        private void buttonSpeed_Click(object sender, EventArgs e)
        {
            // Only a value of exactly 1 switches to 0 ("Low Speed"); any other value, such as 0 or
            // 2, switches to 1 ("High Speed").
            if(Common.C_ReadoutSpeed == 1)
            {
                Common.C_ReadoutSpeed = 0;
                buttonSpeed.Text = "Low Speed";
                buttonSpeed.BackColor = Color.FromArgb(128, 255, 128);
            }
            else
            {
                Common.C_ReadoutSpeed = 1;
                buttonSpeed.Text = "High Speed";
                buttonSpeed.BackColor = Color.FromArgb(255, 128, 128);
            }
            Common.FastSettingChanged = true;
        }

        private void Focus_Load(object sender, EventArgs e)
        {

        }

		private void progressBarExpTime_Click(object sender, EventArgs e)
		{

		}
	}
}
