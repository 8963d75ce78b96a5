/*
 * Shows a fixed dialog that asks the user to restart the host, and on the button click starts the
 * given batch file elevated through the shell's runas verb, with the file's own folder as working
 * directory. Only after that start succeeds does it run the caller's callback and close with
 * DialogResult.OK. A missing file, or a start that is refused or fails, leaves the dialog open and
 * the callback unrun.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace AddInManager.Forms
{
    /// <summary>
    /// Fragt den Benutzer, ob ProjectCenter zum Abschluss einer Schreibaktion neu
    /// gestartet werden soll.
    /// </summary>
    public class frmRestartRequired : Form
    {
        private IContainer components;
        private Label lblTitle;
        private Label lblHint;
        private SimpleButton btnRestart;

        private readonly string _batFilePath;
        /// <summary>
        /// Optional callback. It runs only after the script has started, so nothing is persisted
        /// when elevation is refused.
        /// </summary>
        private readonly Action _persistAction;

        public frmRestartRequired(string batFilePath, Action persistAction)
        {
            _batFilePath     = batFilePath;
            _persistAction   = persistAction;
            InitializeComponent();
        }

        private void btnRestart_Click(object sender, EventArgs e)
        {
            // A blank or nonexistent path shows an error and returns. The dialog stays open.
            if (string.IsNullOrWhiteSpace(_batFilePath) || !File.Exists(_batFilePath))
            {
                MessageBox.Show(this, "Die Neustart-Datei wurde nicht gefunden.",
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The runas verb only takes effect with UseShellExecute set to true. The shell then
            // starts the file and shows the elevation prompt.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName         = _batFilePath,
                UseShellExecute  = true,
                Verb             = "runas",
                WindowStyle      = ProcessWindowStyle.Normal,
                WorkingDirectory = Path.GetDirectoryName(_batFilePath)
            };

            try
            {
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Start fehlgeschlagen (z. B. Rechteerhebung abgelehnt) → im Dialog bleiben.
                return;
            }

            if (_persistAction != null)
                _persistAction();

            // DialogResult is set before Close so that the caller's ShowDialog returns OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblHint = new Label();
            this.btnRestart = new SimpleButton();
            this.SuspendLayout();

            this.lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.lblTitle.Location = new Point(24, 24);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(430, 32);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "ProjectCenter muss neu gestartet werden.";

            this.lblHint.Font = new Font("Segoe UI", 9F);
            this.lblHint.Location = new Point(24, 64);
            this.lblHint.Name = "lblHint";
            this.lblHint.Size = new Size(430, 84);
            this.lblHint.TabIndex = 1;
            this.lblHint.Text = "Für Installation, Aktualisierung und Deinstallation sind Administratorrechte erforderlich.\r\n" +
                                "ProjectCenter wird beendet und nach der Durchführung automatisch neu gestartet. Der Fortschritt wird in einem Konsolenfenster angezeigt.";

            this.btnRestart.Appearance.BackColor = Color.FromArgb(0, 120, 212);
            this.btnRestart.Appearance.ForeColor = Color.White;
            this.btnRestart.Appearance.Options.UseBackColor = true;
            this.btnRestart.Appearance.Options.UseForeColor = true;
            this.btnRestart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnRestart.Location = new Point(314, 154);
            this.btnRestart.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.btnRestart.LookAndFeel.UseDefaultLookAndFeel = false;
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new Size(140, 32);
            this.btnRestart.TabIndex = 2;
            this.btnRestart.Text = "Neu starten";
            this.btnRestart.Click += new EventHandler(this.btnRestart_Click);

            this.AcceptButton = this.btnRestart;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(478, 206);
            this.Controls.Add(this.btnRestart);
            this.Controls.Add(this.lblHint);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRestartRequired";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ProjectCenter neu starten";
            this.ResumeLayout(false);
        }
    }
}
