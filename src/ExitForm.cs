/*
 * Shows the wizard's closing step and then ends the application. The constructor stores the reason
 * and the success flag, builds the controls from them, and hooks FormClosing so that closing the
 * window acts the same as Exit. Exit and Finish both set Program.IsExiting before calling
 * Application.Exit, which lets the FormClosing handlers of the other steps allow their windows to
 * close. Back appears only when success is false, and it returns through Program to the step that
 * opened this screen.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace fenvaTia
{
    /// <summary>
    /// The last screen of the wizard. It shows why the installer is ending: after a finished
    /// install it offers Finish, otherwise it asks whether to leave, with Back and Exit.
    /// </summary>
    public class ExitForm : Form
    {
        private readonly string _reason;
        /// <summary>
        /// Chooses between the finished wording and the leave wording for the title, labels and
        /// main button, and decides whether Back is added.
        /// </summary>
        private readonly bool _success;

        public ExitForm(string reason, bool success = false)
        {
            // A null reason becomes empty text so that the reason label always gets a string.
            _reason = reason ?? "";
            _success = success;

            SetupUI();
            Load += (_, __) => SetFormIcon();
            FormClosing += ExitForm_FormClosing;
        }

        private void ExitForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit raises FormClosing on each open form. Returning here lets that
            // close go ahead, because cancelling it would stop the exit.
            if (Program.IsExiting)
                return;

            // Closing the exit screen's window leaves the installer, the same as Exit.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The close is cancelled because ExitInstaller ends the whole application itself.
                // Other close reasons are not cancelled.
                e.Cancel = true;
                ExitInstaller();
            }
        }

        private void SetFormIcon()
        {
            using (Stream iconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("fenvaTia.Resources.galroTix_ICO.ico"))
            {
                // If the icon resource is missing, the form shows the system error icon.
                this.Icon = iconStream != null ? new Icon(iconStream) : SystemIcons.Error;
            }
        }

        private void SetupUI()
        {
            this.Text = _success ? "galroTix Installer Wizard - Finished" : "galroTix Installer Wizard - Exit";
            this.ClientSize = new Size(600, 350);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Panel leftPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(350, 350),
                BackColor = Color.White
            };
            this.Controls.Add(leftPanel);

            PictureBox bannerPictureBox = new PictureBox
            {
                Location = new Point(350, 0),
                Size = new Size(250, 350),
                Image = InstallLocationForm.LoadEmbeddedImage("fenvaTia.Resources.fenvaTia_Banner.png"),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            this.Controls.Add(bannerPictureBox);

            Label titleLabel = new Label
            {
                Text = _success ? "Installation Complete" : "Exit Installer",
                Location = new Point(20, 20),
                AutoSize = true
            };
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 14);
            leftPanel.Controls.Add(titleLabel);

            Label reasonLabel = new Label
            {
                Text = _reason,
                Location = new Point(20, 60),
                Size = new Size(310, 60)
            };
            leftPanel.Controls.Add(reasonLabel);

            Label questionLabel = new Label
            {
                Text = _success
                    ? "The installation finished. Click Finish to close the installer."
                    : "The installation is not complete. Do you want to exit the installer?",
                Location = new Point(20, 130),
                Size = new Size(310, 40)
            };
            leftPanel.Controls.Add(questionLabel);

            Button exitButton = new Button
            {
                Text = _success ? "Finish" : "Exit",
                Size = new Size(80, 30),
                Location = new Point(260, 310)
            };
            // Exit and Finish run the same code. Only the caption differs.
            exitButton.Click += (_, __) => ExitInstaller();
            leftPanel.Controls.Add(exitButton);

            // After a finished install there is no step to go back to.
            if (!_success)
            {
                Button backButton = new Button
                {
                    Text = "Back",
                    Size = new Size(80, 30),
                    Location = new Point(170, 310)
                };
                // Program pops and disposes this form, then shows the step underneath it, which is
                // the step that opened the exit screen.
                backButton.Click += (_, __) => Program.GoToPreviousForm();
                leftPanel.Controls.Add(backButton);
            }
        }

        /// <summary>
        /// The flag is set before Application.Exit so that every FormClosing handler it triggers
        /// sees IsExiting and lets its window close.
        /// </summary>
        private static void ExitInstaller()
        {
            Program.IsExiting = true;
            Application.Exit();
        }
    }
}
