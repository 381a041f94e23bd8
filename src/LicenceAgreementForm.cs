using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace fenvaTia
{
    public partial class LicenceAgreementForm : Form
    {
        /// <summary>
        /// Builds the whole layout in code. The designer part sets only placeholder size and title.
        /// </summary>
        public LicenceAgreementForm()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it overwrites the designer's 800x450
            // size and title.
            SetupUI();
            this.Load += LicenceAgreementForm_Load;
            this.FormClosing += LicenceAgreementForm_FormClosing; // Event to handle form closing
        }

        private void LicenceAgreementForm_Load(object? sender, EventArgs e)
        {
            // The icon is loaded here, not in the constructor, so a missing-icon message box
            // appears only once the form is loading.
            SetFormIcon();
            // Focus starts on the agreement box because Accept stays disabled until it is ticked.
            if (agreementCheckBox != null)
                agreementCheckBox.Focus();
        }

        private void LicenceAgreementForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Handle the window close event (X button)
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps this form open so that Program decides what happens next. Only
                // UserClosing is intercepted, so closes with any other CloseReason go through.
                e.Cancel = true; // Prevent form from closing
                Program.ShowExitForm("User closed the installer.", false);
            }
        }

        private void SetFormIcon()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Manifest resource names are the default namespace plus folder plus file name.
            // Renaming or moving the file silently breaks this lookup.
            var resourceName = "fenvaTia.Resources.galroTix_ICO.ico";

            using (Stream? iconStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (iconStream != null)
                {
                    this.Icon = new Icon(iconStream);
                }
                else
                {
                    // A missing icon is not fatal. The form still opens with a stock icon after
                    // warning the user.
                    this.Icon = SystemIcons.Error;  // fallback icon
                    MessageBox.Show("Form Icon not found.", "Resource Error.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void SetupUI()
        {
            this.Text = "galroTix Installer Wizard - Licence Agreement";
            // Left panel (350) plus banner (250) fills this 600 width exactly. Both are 350 high
            // to match.
            this.ClientSize = new Size(600, 350);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Left side panel
            Panel leftPanel = new Panel()
            {
                Location = new Point(0, 0),
                Size = new Size(350, 350),
                BackColor = Color.White
            };
            this.Controls.Add(leftPanel);

            // Right side panel with banner
            PictureBox rightPictureBox = new PictureBox()
            {
                Location = new Point(350, 0),
                Size = new Size(250, 350),
                Image = LoadEmbeddedImage("fenvaTia.Resources.fenvaTia_Banner.png"),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            this.Controls.Add(rightPictureBox);

            // Left side components (within leftPanel z-index)
            Label titleLabel = new Label()
            {
                Text = "Licence Agreement",
                Location = new Point(20, 20),
                AutoSize = true
            };
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 14);
            leftPanel.Controls.Add(titleLabel);

            TextBox licenceTextBox = new TextBox()
            {
                Location = new Point(20, 60),
                Size = new Size(310, 215),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = LoadLicenceAgreementText()
            };
            leftPanel.Controls.Add(licenceTextBox);

            agreementCheckBox = new CheckBox()
            {
                Text = "I have read and agree to the Licence Agreement.",
                Location = new Point(20, 285),
                AutoSize = true
            };
            agreementCheckBox.CheckedChanged += AgreementCheckBox_CheckedChanged;
            leftPanel.Controls.Add(agreementCheckBox);

            // Starts disabled and is enabled only by the agreement box, so the next step cannot be
            // reached without agreeing.
            acceptButton = new Button()
            {
                Text = "Accept",
                Size = new Size(80, 30),
                Location = new Point(170, 310),
                Enabled = false
            };
            acceptButton.Click += AcceptButton_Click;
            leftPanel.Controls.Add(acceptButton);

            declineButton = new Button()
            {
                Text = "Decline",
                Size = new Size(80, 30),
                Location = new Point(260, 310)
            };
            declineButton.Click += DeclineButton_Click;
            leftPanel.Controls.Add(declineButton);

            backButton = new Button()
            {
                Text = "Back",
                Size = new Size(80, 30),
                Location = new Point(80, 310)
            };
            backButton.Click += BackButton_Click;
            leftPanel.Controls.Add(backButton);
        }

        private void AgreementCheckBox_CheckedChanged(object? sender, EventArgs e)
        {
            // Unticking the box disables Accept again, so the button always mirrors the box state.
            acceptButton.Enabled = agreementCheckBox.Checked;
        }

        private string LoadLicenceAgreementText()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = "fenvaTia.Resources.galroTix_LicenseAgreement.txt";

            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing licence file shows this placeholder text instead of failing. Agreeing
                // remains possible.
                if (stream == null)
                    return "Licence agreement not found.";

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private void AcceptButton_Click(object? sender, EventArgs e)
        {
            // The licence key step is created fresh on every accept, so it keeps no entries from
            // an earlier visit.
            Program.GoToNextForm(new LicenceKeyForm());
        }

        private void DeclineButton_Click(object? sender, EventArgs e)
        {
            // Passes false, the same as closing the window, so both exit paths reach the exit
            // screen the same way.
            Program.ShowExitForm("User declined the licence agreement.", false);
        }

        private void BackButton_Click(object? sender, EventArgs e)
        {
            Program.GoToPreviousForm();
        }

        private Image LoadEmbeddedImage(string resourcePath)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            using (Stream? stream = assembly.GetManifestResourceStream(resourcePath))
            {
                // The image is copied, as GDI+ needs the stream an image was read from for as
                // long as that image lives.
                if (stream != null)
                {
                    using Image image = Image.FromStream(stream);
                    return new Bitmap(image);
                }
            }

            // Reached only when the resource lookup returned null.
            throw new FileNotFoundException("Resource not found: " + resourcePath);
        }

        private Image ScaleImage(Image image, int maxDimension)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            Size newSize = GetScaledSize(image.Size, maxDimension);
            var scaledImage = new Bitmap(newSize.Width, newSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using Graphics graphics = Graphics.FromImage(scaledImage);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(image, new Rectangle(0, 0, newSize.Width, newSize.Height));

            return scaledImage;
        }

        private Size GetScaledSize(Size originalSize, int maxDimension)
        {
            int width = originalSize.Width;
            int height = originalSize.Height;

            // Scales the longer side to maxDimension and keeps the aspect ratio. For example,
            // 500x250 with max 100 gives a factor of 0.2 and a size of 100x50.
            float scaleFactor = (float)maxDimension / Math.Max(width, height);
            // The cast truncates, so the shorter side can come out one pixel smaller than exact
            // rounding would give.
            int newWidth = (int)(width * scaleFactor);
            int newHeight = (int)(height * scaleFactor);

            return new Size(newWidth, newHeight);
        }
    }
}
