/*
 * Runs the download-and-unpack step of the wizard. The constructor copies its inputs, replaces
 * nulls with empty values, and builds the screen. Once the window is shown, InstallAsync builds
 * the item list, fetches each item through DownloadAsync with one shared HttpClient, extracts each
 * zip into the same target folder with UnpackIntoTarget, and then extracts the licence bytes. Any
 * failure goes through InstallFailed, which reports it and enables the Back and Cancel buttons
 * that stay disabled while the install runs. On success the form moves on to the exit step with
 * success set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace fenvaTia
{
    /// <summary>
    /// Downloads the software, then each selected package and add-on, from the licence server and
    /// unpacks them with the licence into the target folder. It starts once shown and needs no
    /// further input.
    /// </summary>
    public class InstallingForm : Form
    {
        /// <summary>
        /// These controls are created in SetupUI and later updated by InstallAsync and
        /// InstallFailed.
        /// </summary>
        private ProgressBar installProgressBar;
        private Label statusLabel;
        private Button backButton;
        private Button cancelButton;

        private readonly string _targetBasePath;
        private readonly List<string> _selectedPackages;
        private readonly List<string> _selectedAddOns;
        /// <summary>
        /// Holds the zip with the licence files. When it is empty, only the licence unpack is
        /// skipped.
        /// </summary>
        private readonly byte[] _licenceBytes;
        /// <summary>
        /// The file id of the main download. Guid.Empty stops the install at the first item, before
        /// any request is sent.
        /// </summary>
        private readonly Guid _softwareId;
        /// <summary>
        /// Map each selected name to its file id. A selected name with no entry gets Guid.Empty and
        /// stops the install at that item.
        /// </summary>
        private readonly Dictionary<string, Guid> _packageIdByName;
        private readonly Dictionary<string, Guid> _addOnIdByName;
        /// <summary>
        /// This field and the three ids after it are sent unchanged in every download request,
        /// together with each file id.
        /// </summary>
        private readonly string _licenceKeyCode;
        private readonly string _cpuId;
        private readonly string _moboId;
        private readonly string _pcId;

        public InstallingForm(
            string targetBasePath,
            List<string> selectedPackages,
            List<string> selectedAddOns,
            byte[] licenceBytes,
            Guid softwareId,
            Dictionary<string, Guid> packageIdByName,
            Dictionary<string, Guid> addOnIdByName,
            string licenceKeyCode,
            string cpuId,
            string moboId,
            string pcId)
        {
            // A null becomes empty so that the label text and Path.Combine always get a string.
            _targetBasePath = targetBasePath ?? "";
            _selectedPackages = selectedPackages ?? new List<string>();
            _selectedAddOns = selectedAddOns ?? new List<string>();
            _licenceBytes = licenceBytes ?? Array.Empty<byte>();
            _softwareId = softwareId;
            // Names are matched ignoring case, as in the list the user picked them from.
            _packageIdByName = new Dictionary<string, Guid>(packageIdByName ?? new Dictionary<string, Guid>(), StringComparer.OrdinalIgnoreCase);
            _addOnIdByName = new Dictionary<string, Guid>(addOnIdByName ?? new Dictionary<string, Guid>(), StringComparer.OrdinalIgnoreCase);
            _licenceKeyCode = licenceKeyCode ?? "";
            _cpuId = cpuId ?? "";
            _moboId = moboId ?? "";
            _pcId = pcId ?? "";

            SetupUI();
            Load += (_, __) => SetFormIcon();
            // The install starts on Shown rather than Load, so the window and its progress bar are
            // on screen before the first request. InstallAsync resumes on the UI thread after each
            // await, so it may update controls directly.
            Shown += async (_, __) => await InstallAsync();
            FormClosing += InstallingForm_FormClosing;
        }

        private void InstallingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While Application.Exit is running, the close must go through.
            if (Program.IsExiting)
                return;

            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The window stays open. The exit step is pushed on top of it, so Back from the
                // exit step returns here.
                e.Cancel = true;
                Program.ShowExitForm("User closed the installer.", false);
            }
        }

        private void SetFormIcon()
        {
            using (Stream iconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("fenvaTia.Resources.galroTix_ICO.ico"))
            {
                this.Icon = iconStream != null ? new Icon(iconStream) : SystemIcons.Error;
            }
        }

        private void SetupUI()
        {
            this.Text = "galroTix Installer Wizard - Installing";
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
                Text = "Installing galroTix",
                Location = new Point(20, 20),
                AutoSize = true
            };
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 14);
            leftPanel.Controls.Add(titleLabel);

            Label targetLabel = new Label
            {
                Text = "Installing to: " + _targetBasePath,
                Location = new Point(20, 60),
                Size = new Size(310, 60)
            };
            leftPanel.Controls.Add(targetLabel);

            installProgressBar = new ProgressBar
            {
                Location = new Point(20, 140),
                Size = new Size(310, 23)
            };
            leftPanel.Controls.Add(installProgressBar);

            statusLabel = new Label
            {
                Text = "Preparing installation...",
                Location = new Point(20, 170),
                AutoSize = true
            };
            leftPanel.Controls.Add(statusLabel);

            // Back and Cancel stay disabled while the install runs. InstallFailed enables both.
            backButton = new Button
            {
                Text = "Back",
                Size = new Size(80, 30),
                Location = new Point(170, 310),
                Enabled = false
            };
            backButton.Click += (_, __) =>
            {
                // This pops and disposes this form and shows the install location step again.
                Program.GoToPreviousForm();
            };
            leftPanel.Controls.Add(backButton);

            cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 30),
                Location = new Point(80, 310),
                Enabled = false
            };
            cancelButton.Click += (_, __) =>
            {
                // The exit step opens over this form. Going Back from it returns here.
                Program.ShowExitForm("User cancelled the installation.", false);
            };
            leftPanel.Controls.Add(cancelButton);
        }

        /// <summary>
        /// The software is installed first, then the packages and the add-ons in the order picked,
        /// and the licence last. The first failure is reported and stops the install, and Back and
        /// Cancel are enabled again so the user can leave.
        /// </summary>
        private async Task InstallAsync()
        {
            // The software always comes first, under a fixed display name. For example, with two
            // packages and one add-on the list holds four entries.
            List<KeyValuePair<string, Guid>> items = new List<KeyValuePair<string, Guid>>
            {
                new KeyValuePair<string, Guid>("galroTix", _softwareId)
            };
            foreach (string name in _selectedPackages)
                items.Add(new KeyValuePair<string, Guid>(name, _packageIdByName.TryGetValue(name, out Guid id) ? id : Guid.Empty));
            foreach (string name in _selectedAddOns)
                items.Add(new KeyValuePair<string, Guid>(name, _addOnIdByName.TryGetValue(name, out Guid id) ? id : Guid.Empty));

            // One step per item plus one for the licence. For example, the software plus two
            // packages gives Maximum 4: Value reaches 3 after the downloads and 4 at the end.
            installProgressBar.Maximum = items.Count + 1;
            installProgressBar.Value = 0;

            try
            {
                // One client serves every download. It is disposed after the loop, before the
                // licence is unpacked.
                using (HttpClient http = LicenceKeyForm.CreateHttpClient())
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        // The count starts at 1 for the user, so the second of four items reads "2
                        // of 4".
                        statusLabel.Text = $"Installing {items[i].Key} ({i + 1} of {items.Count})...";

                        // This check runs per item, so the items installed before it stay
                        // installed.
                        if (items[i].Value == Guid.Empty)
                        {
                            InstallFailed("Download Error", $"No download is available for {items[i].Key}.", "DOWNLOAD_INFO_MISSING", null);
                            return;
                        }

                        byte[] zipData = await DownloadAsync(http, items[i].Key, items[i].Value);
                        // DownloadAsync has already reported the refusal, so the install just
                        // stops here.
                        if (zipData == null)
                            return;

                        // Each zip is extracted before the next request, so a later failure leaves
                        // the earlier items' files in place.
                        UnpackIntoTarget(zipData);
                        installProgressBar.Value = i + 1;
                    }
                }

                // When the licence is empty the unpack is skipped, but the progress bar still
                // fills.
                if (_licenceBytes.Length > 0)
                {
                    statusLabel.Text = "Installing licence...";
                    UnpackIntoTarget(_licenceBytes);
                }
                installProgressBar.Value = installProgressBar.Maximum;
            }
            catch (HttpRequestException ex)
            {
                // Each catch maps one kind of failure to its own context key. Exception types not
                // listed here are not caught by InstallAsync.
                InstallFailed("Connection Error", "We could not reach the download service. Check your internet connection then try again.", "SERVER_UNREACHABLE", ex);
                return;
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its timeout as a TaskCanceledException.
                InstallFailed("Timeout", "The download took too long to respond. Check your internet connection then try again.", "SERVER_TIMEOUT", ex);
                return;
            }
            catch (InvalidDataException ex)
            {
                // ZipArchive throws InvalidDataException when the downloaded body is not a valid
                // zip.
                InstallFailed("Install Error", "A downloaded file was damaged and could not be unpacked. Try again.", "DOWNLOAD_CORRUPT", ex);
                return;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // IOException and UnauthorizedAccessException come from creating folders or
                // writing files under the target.
                InstallFailed("Install Error", "Files could not be written to the installation folder. Try running the installer as Administrator.", "INSTALL_WRITE_FAILED", ex);
                return;
            }

            // This is reached only when every item and the licence were handled. Each failure path
            // returns earlier.
            Program.ShowExitForm($"galroTix was installed to {_targetBasePath}.", true);
        }

        /// <summary>
        /// Posts the licence and device ids with the file id. Returns the zip, or null after a
        /// refusal has been reported.
        /// </summary>
        private async Task<byte[]> DownloadAsync(HttpClient http, string itemName, Guid fileId)
        {
            // Newtonsoft serialises these property names as the JSON field names of the request.
            var payload = new
            {
                licenceKey = _licenceKeyCode,
                cpuId = _cpuId,
                moboId = _moboId,
                pcId = _pcId,
                fileId = fileId
            };

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage resp = await http.PostAsync("api/licences/download", content))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // The body is read before the response is disposed, so it can be shown or
                    // traced.
                    string err = await resp.Content.ReadAsStringAsync();
                    // The server's error text is shown only when it is short and plain; otherwise
                    // the message for this item is shown. The status and full body go only to the
                    // trace, through the exception.
                    InstallFailed(
                        "Download Failed",
                        InstallerErrors.SafeServerMessageOrFallback(
                            LicenceKeyForm.TryExtractServerError(err),
                            $"{itemName} could not be downloaded. Try again later."),
                        "DOWNLOAD_FAILED",
                        new Exception($"Download of {itemName} failed. HTTP={(int)resp.StatusCode} Body={err}"));
                    return null;
                }

                // The whole file is held in memory, and UnpackIntoTarget reads it through a
                // MemoryStream.
                return await resp.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>
        /// Unpacks a zip into the target folder, keeping its folders and replacing files that are
        /// already there.
        /// </summary>
        private void UnpackIntoTarget(byte[] zipData)
        {
            // The MemoryStream wraps the array without copying it, and the archive disposes it.
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zipData), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry paths keep their folders. For example, bin/galroTix.Core.dll lands in
                    // the bin folder under the target.
                    string destination = Path.Combine(_targetBasePath, entry.FullName);
                    // Folder entries have no file name.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    // Parent folders are created first, so the file has a folder to be written
                    // into.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // true replaces a file that is already there, such as an older galroTix.dll in
                    // the host folder.
                    entry.ExtractToFile(destination, true);
                }
            }
        }

        /// <summary>
        /// This is the shared failure path. It reports once and enables Back and Cancel, and every
        /// caller returns right after it.
        /// </summary>
        private void InstallFailed(string title, string message, string contextKey, Exception? exception)
        {
            statusLabel.Text = "Installation failed.";
            InstallerErrors.ShowUserError(title, message, contextKey, exception, MessageBoxIcon.Error);
            backButton.Enabled = true;
            cancelButton.Enabled = true;
        }
    }
}
