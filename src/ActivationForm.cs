/*
 * Shows a dialog that either activates a Pro license from a typed key or deactivates the current
 * one, depending on the license type passed to the constructor. The constructor fills the
 * read-only device ID box. In the Pro case it also locks the key box with the stored key and shows
 * the expiration date when one is set. The button handler calls the Licensing object and reports
 * the outcome through DialogResult, Yes on success and No on failure, then closes the form.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using System.Drawing;

namespace VeldaTor
{
    /// <summary>
    /// Window for activating and deactivating licenses
    /// </summary>
    public class ActivationForm : Form
    {
        private Licensing licensor;
        private LicenseTypes currLicense;

        private System.ComponentModel.IContainer components;
        private Label label1;
        private TextBox idText;
        private TextBox keyText;
        private Label label2;
        private Button actionButton;
        private Label licenseLabel;
        private Label editionLabel;
        private Label expirationDateLbl;

        public ActivationForm(Licensing lic, LicenseTypes currentLicense)
        {
            InitializeComponent();

            licensor = lic;
            currLicense = currentLicense;

            // The label stays hidden unless the license is Pro and the Licensing object holds a
            // non-empty expiration date.
            expirationDateLbl.Visible = false;

            if (currLicense == LicenseTypes.Pro)
            {
                // Assigning Text raises TextChanged, which was wired in InitializeComponent. That
                // enables the button, which starts disabled, whenever the stored key is non-empty.
                keyText.Text = licensor.licenseData.userKey;
                keyText.ReadOnly = true;

                this.Text = "Deactivate TalvaTixX Pro";
                actionButton.Text = "Deactivate";
                editionLabel.BackColor = Color.Red;

                // Check if a limited time license was supplied
                if (!string.IsNullOrEmpty(licensor.ExpirationDate))
                {
                    expirationDateLbl.Visible = true;

                    // The stored string must be exactly four-digit year, two-digit month and
                    // two-digit day joined by dashes. Anything else makes ParseExact throw, and
                    // the exception leaves the constructor.
                    DateTime expirationDate = DateTime.ParseExact(licensor.ExpirationDate,
                                                                  "yyyy-MM-dd",
                                                                  CultureInfo.InvariantCulture);

                    expirationDateLbl.Text = "(expiring " + expirationDate.ToString("MMM dd yyyy") + ")";
                }
            }
            else
            {
                editionLabel.BackColor = Color.Black;
            }

            editionLabel.Text = currentLicense.ToString();
            // The device ID shown is whatever CheckLicense or the database left in licenseData, so
            // the Licensing object must be loaded before this form is built.
            idText.Text = licensor.licenseData.deviceId;
        }

        private void actionButton_Click(object sender, EventArgs e)
        {
            if (currLicense == LicenseTypes.Pro)
            { // Deactivate Pro License
                if (licensor.DeactivateLicense())
                {
                    DialogResult = DialogResult.Yes;
                }
                else
                {
                    DialogResult = DialogResult.No;
                }
                Close();
                
            }
            else
            {
                // Activate Pro License
                string key = keyText.Text;
                // The button is disabled while the box is empty, so this guard only matters if the
                // click arrives anyway. In that case DialogResult stays unset and the form stays
                // open.
                if (!string.IsNullOrEmpty(key))
                {
                    if (licensor.ActivateLicense(key, LicenseTypes.Pro))
                    {
                        DialogResult = DialogResult.Yes;
                    }
                    else
                    {// failed to activate
                        DialogResult = DialogResult.No;
                    }
                    Close();
                }
            }
        }

        private void keyText_TextChanged(object sender, EventArgs e)
        {
            // Keeps the button usable only while a key is present. In Pro mode the box is
            // read-only, so the state set by the constructor remains.
            actionButton.Enabled = !string.IsNullOrEmpty(keyText.Text);
        }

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
            label1 = new Label();
            idText = new TextBox();
            keyText = new TextBox();
            label2 = new Label();
            actionButton = new Button();
            licenseLabel = new Label();
            editionLabel = new Label();
            expirationDateLbl = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.ForeColor = Color.White;
            label1.Location = new Point(47, 67);
            label1.Name = "label1";
            label1.Size = new Size(71, 13);
            label1.TabIndex = 0;
            label1.Text = "Activation ID:";
            // 
            // idText
            // 
            idText.Location = new Point(124, 63);
            idText.Name = "idText";
            idText.ReadOnly = true;
            idText.Size = new Size(215, 20);
            idText.TabIndex = 1;
            // 
            // keyText
            // 
            keyText.Location = new Point(124, 90);
            keyText.Name = "keyText";
            keyText.Size = new Size(215, 20);
            keyText.TabIndex = 3;
            keyText.TextChanged += new EventHandler(keyText_TextChanged);
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Cursor = Cursors.Default;
            label2.ForeColor = Color.White;
            label2.Location = new Point(40, 93);
            label2.Name = "label2";
            label2.Size = new Size(78, 13);
            label2.TabIndex = 2;
            label2.Text = "Activation Key:";
            // 
            // actionButton
            // 
            actionButton.BackColor = Color.SteelBlue;
            actionButton.Enabled = false;
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.Font = new Font("Arial", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            actionButton.ForeColor = Color.White;
            actionButton.Location = new Point(124, 125);
            actionButton.Name = "actionButton";
            actionButton.Size = new Size(103, 23);
            actionButton.TabIndex = 34;
            actionButton.Text = "Activate";
            actionButton.UseVisualStyleBackColor = false;
            actionButton.Click += new EventHandler(actionButton_Click);
            // 
            // licenseLabel
            // 
            licenseLabel.AutoSize = true;
            licenseLabel.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            licenseLabel.ForeColor = Color.White;
            licenseLabel.Location = new Point(12, 17);
            licenseLabel.Name = "licenseLabel";
            licenseLabel.Size = new Size(221, 17);
            licenseLabel.TabIndex = 35;
            licenseLabel.Text = "Current License: TalvaTixX";
            licenseLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // editionLabel
            // 
            editionLabel.AutoSize = true;
            editionLabel.Font = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            editionLabel.ForeColor = Color.White;
            editionLabel.Location = new Point(232, 17);
            editionLabel.Name = "editionLabel";
            editionLabel.Size = new Size(58, 17);
            editionLabel.TabIndex = 36;
            editionLabel.Text = "Edition";
            editionLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // expirationDateLbl
            // 
            expirationDateLbl.AutoSize = true;
            expirationDateLbl.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            expirationDateLbl.ForeColor = Color.White;
            expirationDateLbl.Location = new Point(137, 38);
            expirationDateLbl.Name = "expirationDateLbl";
            expirationDateLbl.Size = new Size(106, 15);
            expirationDateLbl.TabIndex = 37;
            expirationDateLbl.Text = "Expiration Date";
            expirationDateLbl.Visible = false;
            // 
            // ActivationForm
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Black;
            ClientSize = new Size(351, 160);
            this.Controls.Add(expirationDateLbl);
            this.Controls.Add(editionLabel);
            this.Controls.Add(licenseLabel);
            this.Controls.Add(actionButton);
            this.Controls.Add(keyText);
            this.Controls.Add(label2);
            this.Controls.Add(idText);
            this.Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            this.Name = "ActivationForm";
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Activate TalvaTixX Pro";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
