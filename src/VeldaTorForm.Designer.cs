namespace VeldaTor {
    partial class VeldaTorForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VeldaTorForm));
            this.buttonLoadAircraft = new System.Windows.Forms.Button();
            this.listBoxSimulator = new System.Windows.Forms.ListBox();
            this.buttonSim = new System.Windows.Forms.Button();
            this.richTextBoxOutput = new System.Windows.Forms.RichTextBox();
            this.checkBoxConnect = new System.Windows.Forms.CheckBox();
            this.checkBoxLaunch = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.logGroupBox = new System.Windows.Forms.GroupBox();
            this.updateStatusLabel = new System.Windows.Forms.Label();
            this.updateDownloadLink = new System.Windows.Forms.LinkLabel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.checkBoxForeFlight = new System.Windows.Forms.CheckBox();
            this.activationButton = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.logGroupBox.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonLoadAircraft
            // 
            this.buttonLoadAircraft.BackColor = System.Drawing.Color.SteelBlue;
            this.buttonLoadAircraft.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonLoadAircraft.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonLoadAircraft.ForeColor = System.Drawing.Color.White;
            this.buttonLoadAircraft.Location = new System.Drawing.Point(155, 192);
            this.buttonLoadAircraft.Name = "buttonLoadAircraft";
            this.buttonLoadAircraft.Size = new System.Drawing.Size(103, 23);
            this.buttonLoadAircraft.TabIndex = 5;
            this.buttonLoadAircraft.Text = "Reload Aircraft";
            this.buttonLoadAircraft.UseVisualStyleBackColor = false;
            this.buttonLoadAircraft.Visible = false;
            this.buttonLoadAircraft.Click += new System.EventHandler(this.buttonLoadAircraft_Click);
            // 
            // listBoxSimulator
            // 
            this.listBoxSimulator.BackColor = System.Drawing.Color.White;
            this.listBoxSimulator.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBoxSimulator.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listBoxSimulator.FormattingEnabled = true;
            this.listBoxSimulator.ItemHeight = 15;
            this.listBoxSimulator.Items.AddRange(new object[] {
            "Prepar3D v5",
            "Prepar3D v4",
            "Prepar3D v3",
            "X-Plane 11",
            "X-Plane 10",
            "ELITE"});
            this.listBoxSimulator.Location = new System.Drawing.Point(3, 16);
            this.listBoxSimulator.Name = "listBoxSimulator";
            this.listBoxSimulator.Size = new System.Drawing.Size(240, 126);
            this.listBoxSimulator.TabIndex = 2;
            // 
            // buttonSim
            // 
            this.buttonSim.BackColor = System.Drawing.Color.SteelBlue;
            this.buttonSim.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonSim.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonSim.ForeColor = System.Drawing.Color.White;
            this.buttonSim.Location = new System.Drawing.Point(11, 192);
            this.buttonSim.Name = "buttonSim";
            this.buttonSim.Size = new System.Drawing.Size(137, 45);
            this.buttonSim.TabIndex = 1;
            this.buttonSim.Text = "Connect To Simulator";
            this.buttonSim.UseVisualStyleBackColor = false;
            this.buttonSim.Click += new System.EventHandler(this.buttonSim_Click);
            // 
            // richTextBoxOutput
            // 
            this.richTextBoxOutput.BackColor = System.Drawing.Color.White;
            this.richTextBoxOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxOutput.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBoxOutput.Location = new System.Drawing.Point(3, 16);
            this.richTextBoxOutput.Name = "richTextBoxOutput";
            this.richTextBoxOutput.ReadOnly = true;
            this.richTextBoxOutput.Size = new System.Drawing.Size(307, 253);
            this.richTextBoxOutput.TabIndex = 20;
            this.richTextBoxOutput.TabStop = false;
            this.richTextBoxOutput.Text = "";
            // 
            // checkBoxConnect
            // 
            this.checkBoxConnect.AutoSize = true;
            this.checkBoxConnect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.checkBoxConnect.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxConnect.ForeColor = System.Drawing.Color.White;
            this.checkBoxConnect.Location = new System.Drawing.Point(11, 249);
            this.checkBoxConnect.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxConnect.Name = "checkBoxConnect";
            this.checkBoxConnect.Size = new System.Drawing.Size(129, 18);
            this.checkBoxConnect.TabIndex = 3;
            this.checkBoxConnect.Text = "Connect Automatically";
            this.checkBoxConnect.UseVisualStyleBackColor = true;
            this.checkBoxConnect.Visible = false;
            // 
            // checkBoxLaunch
            // 
            this.checkBoxLaunch.AutoSize = true;
            this.checkBoxLaunch.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.checkBoxLaunch.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxLaunch.ForeColor = System.Drawing.Color.White;
            this.checkBoxLaunch.Location = new System.Drawing.Point(11, 272);
            this.checkBoxLaunch.Name = "checkBoxLaunch";
            this.checkBoxLaunch.Size = new System.Drawing.Size(130, 18);
            this.checkBoxLaunch.TabIndex = 4;
            this.checkBoxLaunch.Text = "Launch with Simulator";
            this.checkBoxLaunch.UseVisualStyleBackColor = true;
            this.checkBoxLaunch.Visible = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listBoxSimulator);
            this.groupBox1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.ForeColor = System.Drawing.Color.White;
            this.groupBox1.Location = new System.Drawing.Point(12, 41);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(246, 145);
            this.groupBox1.TabIndex = 27;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Simulator";
            // 
            // logGroupBox
            // 
            this.logGroupBox.Controls.Add(this.richTextBoxOutput);
            this.logGroupBox.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.logGroupBox.ForeColor = System.Drawing.Color.White;
            this.logGroupBox.Location = new System.Drawing.Point(264, 41);
            this.logGroupBox.Name = "logGroupBox";
            this.logGroupBox.Size = new System.Drawing.Size(313, 272);
            this.logGroupBox.TabIndex = 28;
            this.logGroupBox.TabStop = false;
            this.logGroupBox.Text = "Server Log";
            // 
            // updateStatusLabel
            // 
            this.updateStatusLabel.Dock = System.Windows.Forms.DockStyle.Left;
            this.updateStatusLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.updateStatusLabel.ForeColor = System.Drawing.Color.White;
            this.updateStatusLabel.Location = new System.Drawing.Point(0, 0);
            this.updateStatusLabel.Name = "updateStatusLabel";
            this.updateStatusLabel.Size = new System.Drawing.Size(367, 31);
            this.updateStatusLabel.TabIndex = 29;
            this.updateStatusLabel.Text = "TalvaTixX Server is up to date";
            this.updateStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // updateDownloadLink
            // 
            this.updateDownloadLink.ActiveLinkColor = System.Drawing.Color.White;
            this.updateDownloadLink.Dock = System.Windows.Forms.DockStyle.Right;
            this.updateDownloadLink.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.updateDownloadLink.Location = new System.Drawing.Point(373, 0);
            this.updateDownloadLink.Name = "updateDownloadLink";
            this.updateDownloadLink.Size = new System.Drawing.Size(61, 31);
            this.updateDownloadLink.TabIndex = 30;
            this.updateDownloadLink.TabStop = true;
            this.updateDownloadLink.Text = "Download";
            this.updateDownloadLink.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.updateDownloadLink.Visible = false;
            this.updateDownloadLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.updateDownloadLink_LinkClicked);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.updateStatusLabel);
            this.panel1.Controls.Add(this.updateDownloadLink);
            this.panel1.Location = new System.Drawing.Point(11, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(434, 31);
            this.panel1.TabIndex = 31;
            // 
            // checkBoxForeFlight
            // 
            this.checkBoxForeFlight.AutoSize = true;
            this.checkBoxForeFlight.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.checkBoxForeFlight.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxForeFlight.ForeColor = System.Drawing.Color.White;
            this.checkBoxForeFlight.Location = new System.Drawing.Point(11, 295);
            this.checkBoxForeFlight.Margin = new System.Windows.Forms.Padding(2);
            this.checkBoxForeFlight.Name = "checkBoxForeFlight";
            this.checkBoxForeFlight.Size = new System.Drawing.Size(158, 18);
            this.checkBoxForeFlight.TabIndex = 32;
            this.checkBoxForeFlight.Text = "Enable ForeFlight Broadcast";
            this.checkBoxForeFlight.UseVisualStyleBackColor = true;
            this.checkBoxForeFlight.Visible = false;
            this.checkBoxForeFlight.CheckedChanged += new System.EventHandler(this.checkBoxForeFlight_CheckedChanged);
            // 
            // activationButton
            // 
            this.activationButton.BackColor = System.Drawing.Color.SteelBlue;
            this.activationButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.activationButton.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.activationButton.ForeColor = System.Drawing.Color.White;
            this.activationButton.Location = new System.Drawing.Point(495, 12);
            this.activationButton.Name = "activationButton";
            this.activationButton.Size = new System.Drawing.Size(82, 23);
            this.activationButton.TabIndex = 33;
            this.activationButton.Text = "Licenses..";
            this.activationButton.UseVisualStyleBackColor = false;
            this.activationButton.Click += new System.EventHandler(this.activationButton_Click);
            // 
            // VeldaTorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(589, 321);
            this.Controls.Add(this.activationButton);
            this.Controls.Add(this.checkBoxForeFlight);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.logGroupBox);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.checkBoxLaunch);
            this.Controls.Add(this.checkBoxConnect);
            this.Controls.Add(this.buttonLoadAircraft);
            this.Controls.Add(this.buttonSim);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "VeldaTorForm";
            this.Text = "TalvaTixX Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.VeldaTor_FormClosing);
            this.Load += new System.EventHandler(this.VeldaTorForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.logGroupBox.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button buttonLoadAircraft;
        private System.Windows.Forms.ListBox listBoxSimulator;
        private System.Windows.Forms.Button buttonSim;
        private System.Windows.Forms.RichTextBox richTextBoxOutput;
        private System.Windows.Forms.CheckBox checkBoxConnect;
        private System.Windows.Forms.CheckBox checkBoxLaunch;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox logGroupBox;
        private System.Windows.Forms.Label updateStatusLabel;
        private System.Windows.Forms.LinkLabel updateDownloadLink;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox checkBoxForeFlight;
        private System.Windows.Forms.Button activationButton;
    }
}
