/*
 * Runs the installer step where the user picks a CAD host's install folder and chooses which
 * packages and add-ons to install, then builds an InstallingForm and passes it to
 * Program.GoToNextForm. The constructor normalises its licence, size and id inputs and builds the
 * UI. Choosing a folder sets the read-only path box, whose TextChanged handler runs
 * ValidateHostLocation. Validation checks that the folder and the host executable exist, detects
 * the host year from the path, the product name and the version, applies per-host minimum years,
 * and may move the install target to a folder under local application data. The status label's
 * colour, set by validation, gates both the Next button and NextButton_Click, while the checked
 * list drives the space-required total.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace fenvaTia
{
    public class InstallLocationForm : Form
    {
        /// <summary>
        /// Lowest host years that IsHostSupportedForNet8 accepts for the ACAD and BCAD hosts; a
        /// detected year below these, or no year at all, blocks Next.
        /// </summary>
        private const int MinAutoCadYear = 2025;
        private const int MinBricsCadYear = 2026;

        private TextBox installPathTextBox;
        private PictureBox statusPictureBox;
        private Label statusLabel;
        private Label versionLabel;
        private Button nextButton;
        private Button backButton;
        private Button cancelButton;
        /// <summary>
        /// Holds bracketed section header rows followed by item names; the headers are kept
        /// unchecked and only mark which section the rows after them belong to.
        /// </summary>
        private HeaderCheckedListBox filesCheckListBox;
        private Label activationsLabel;
        private Label spaceLabel;

        /// <summary>
        /// Install target set by DetectHostVersionAndTargetPath and cleared at the start of every
        /// validation; NextButton_Click uses the text box path when this is empty.
        /// </summary>
        private string _targetBasePath = "";
        /// <summary>
        /// Version text and year found by the last validation; a year of 0 means none was found,
        /// which IsHostSupportedForNet8 rejects for the ACAD and BCAD hosts.
        /// </summary>
        private string _detectedVersionText = "";
        private readonly string _softwareName;
        private readonly int _remainingActivations;
        private readonly int _totalActivations;
        private readonly string _businessName;
        private readonly List<string> _packages;
        private readonly List<string> _addOns;
        private readonly byte[] _licenceBytes;
        private readonly long _softwareBytes;
        /// <summary>
        /// Case-insensitive copies of the caller's size maps, looked up by the trimmed names shown
        /// in the list when totalling space.
        /// </summary>
        private readonly Dictionary<string, long> _packageBytesByName;
        private readonly Dictionary<string, long> _addOnBytesByName;
        private readonly Guid _softwareId;
        /// <summary>
        /// Id maps are not used on this form; they are handed unchanged to InstallingForm on Next.
        /// </summary>
        private readonly Dictionary<string, Guid> _packageIdByName;
        private readonly Dictionary<string, Guid> _addOnIdByName;
        private readonly string _licenceKeyCode;
        private readonly string _cpuId;
        private readonly string _moboId;
        private readonly string _pcId;
        /// <summary>
        /// Guards the ItemCheck subscription, so a second call to PopulatePackageAddonList does not
        /// add another handler that would recompute twice per click.
        /// </summary>
        private bool _itemCheckHooked = false;
        private int _detectedYear = 0;
        private System.ComponentModel.IContainer components;

        public InstallLocationForm(
            string softwareName,
            int remainingActivations,
            int totalActivations,
            string businessName,
            List<string> packages,
            List<string> addOns,
            byte[] licenceBytes,
            long softwareBytes,
            Dictionary<string, long> packageBytesByName,
            Dictionary<string, long> addOnBytesByName,
            Guid softwareId,
            Dictionary<string, Guid> packageIdByName,
            Dictionary<string, Guid> addOnIdByName,
            string licenceKeyCode,
            string cpuId,
            string moboId,
            string pcId)
        {
            _softwareName = softwareName ?? "";
            // Negative counts are clamped to 0 so the activation text never shows a negative
            // remaining value.
            _remainingActivations = remainingActivations < 0 ? 0 : remainingActivations;
            _businessName = (businessName ?? "").Trim();
            // A zero or negative total falls back to the remaining count, and a total below
            // remaining is raised to it; remaining 5 with total 3 gives 5/5, and remaining 4 with
            // total 0 gives 4/4.
            int resolvedTotal = totalActivations < 0 ? 0 : totalActivations;
            if (resolvedTotal <= 0)
                resolvedTotal = _remainingActivations;
            if (resolvedTotal < _remainingActivations)
                resolvedTotal = _remainingActivations;
            _totalActivations = resolvedTotal;
            // Null lists and byte arrays become empty ones, so later LINQ and length use needs no
            // null checks.
            _packages = packages ?? new List<string>();
            _addOns = addOns ?? new List<string>();
            _licenceBytes = licenceBytes ?? Array.Empty<byte>();
            _softwareBytes = softwareBytes < 0 ? 0 : softwareBytes;
            // The maps are copied with OrdinalIgnoreCase, so lookups by displayed names ignore
            // case and later edits to the caller's dictionaries do not reach this form.
            _packageBytesByName = packageBytesByName != null
                ? new Dictionary<string, long>(packageBytesByName, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            _addOnBytesByName = addOnBytesByName != null
                ? new Dictionary<string, long>(addOnBytesByName, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            _softwareId = softwareId;
            _packageIdByName = packageIdByName != null
                ? new Dictionary<string, Guid>(packageIdByName, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            _addOnIdByName = addOnIdByName != null
                ? new Dictionary<string, Guid>(addOnIdByName, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // Identity strings are trimmed and null becomes empty before they are passed on to
            // InstallingForm.
            _licenceKeyCode = (licenceKeyCode ?? "").Trim();
            _cpuId = (cpuId ?? "").Trim();
            _moboId = (moboId ?? "").Trim();
            _pcId = (pcId ?? "").Trim();

            // InitializeComponent must run first because it creates the components container and
            // sets defaults that SetupUI then replaces, such as the client size and title.
            InitializeComponent();
            SetupUI();
            // The icon is applied when the form loads rather than during construction, so a
            // missing-icon warning appears only as the form is about to show.
            Load += (_, __) => SetFormIcon();
            FormClosing += InstallLocationForm_FormClosing;
        }

        /// <summary>
        /// A close started by the user is cancelled and routed to Program.ShowExitForm, so the
        /// window's close button acts like Cancel; while Program.IsExiting is true, and for other
        /// close reasons, the close goes ahead unchanged.
        /// </summary>
        private void InstallLocationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.IsExiting)
                return;

            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Program.ShowExitForm("User closed the installer.", false);
            }
        }

        /// <summary>
        /// Reads the window icon from the embedded resource; when the resource is absent the form
        /// uses the system error icon and shows a warning that lets the installation continue.
        /// </summary>
        private void SetFormIcon()
        {
            using (Stream iconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("fenvaTia.Resources.galroTix_ICO.ico"))
            {
                if (iconStream != null)
                {
                    this.Icon = new Icon(iconStream);
                }
                else
                {
                    this.Icon = SystemIcons.Error;
                    InstallerErrors.ShowUserWarning(
                        "Resource Error.",
                        "The installer could not load its window icon. The installation can continue.",
                        "CONFIG_INVALID",
                        null);
                }
            }
        }

        /// <summary>
        /// Builds a fixed 600 by 350 dialog with a white 350-pixel control panel on the left and a
        /// zoomed banner on the right, and wires the buttons and the path box. Order matters:
        /// spaceLabel must exist before PopulatePackageAddonList and UpdateSpaceRequiredLabel run,
        /// and the status controls must exist before any path change can trigger validation.
        /// </summary>
        private void SetupUI()
        {
            // The host display name comes from tokens in the software name and feeds every
            // caption, the browse dialog and validation.
            string hostName = ResolveHostName(_softwareName);
            this.Text = $"galroTix Installer Wizard - Choose {hostName} Location";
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
                Image = LoadEmbeddedImage("fenvaTia.Resources.fenvaTia_Banner.png"),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            this.Controls.Add(bannerPictureBox);

            Label titleLabel = new Label
            {
                Text = "Specify " + hostName + " Install Location",
                Location = new Point(20, 20),
                AutoSize = true
            };
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 14);
            leftPanel.Controls.Add(titleLabel);

            // A blank business name is shown as "Unknown".
            string businessNameDisplay = string.IsNullOrWhiteSpace(_businessName) ? "Unknown" : _businessName;
            activationsLabel = new Label
            {
                Text = "Business: " + businessNameDisplay + "\nActivations remaining: " + FormatActivations(_remainingActivations, _totalActivations),
                Location = new Point(20, 52),
                AutoSize = true
            };
            leftPanel.Controls.Add(activationsLabel);

            Panel wizardLine = new Panel
            {
                Location = new Point(20, activationsLabel.Bottom + 4),
                Size = new Size(320, 1),
                BackColor = Color.Gainsboro
            };
            leftPanel.Controls.Add(wizardLine);

            Label pathLabel = new Label
            {
                Text = hostName + " Installation Folder:",
                Location = new Point(20, 91),
                AutoSize = true
            };
            leftPanel.Controls.Add(pathLabel);

            // Read-only, so the path only changes through the Browse dialog, and each change
            // triggers validation through the TextChanged handler wired below.
            installPathTextBox = new TextBox
            {
                Location = new Point(20, 111),
                Size = new Size(230, 30),
                ReadOnly = true
            };
            leftPanel.Controls.Add(installPathTextBox);

            Button browseButton = new Button
            {
                Text = "Browse...",
                Size = new Size(80, 24),
                Location = new Point(260, 109)
            };
            browseButton.Click += (_, __) => OpenFolderBrowserDialog(hostName);
            leftPanel.Controls.Add(browseButton);

            spaceLabel = new Label
            {
                Text = "Space required: Calculating...",
                Location = new Point(20, 139),
                AutoSize = true
            };
            leftPanel.Controls.Add(spaceLabel);

            // Starts with the info icon; ValidateHostLocation replaces it with the error or check
            // icon.
            statusPictureBox = new PictureBox
            {
                Location = new Point(22, 164),
                Size = new Size(20, 20),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Info_Icon.png"), 20)
            };
            leftPanel.Controls.Add(statusPictureBox);

            statusLabel = new Label
            {
                AutoSize = true,
                Text = "Please select the " + hostName + " installation folder."
            };
            // Placed 3 pixels right of the icon and 3 below its top; ValidateHostLocation later
            // moves it 6 pixels above the icon's top so the version line fits beneath.
            statusLabel.Location = new Point(statusPictureBox.Right + 3, statusPictureBox.Top + 3);
            leftPanel.Controls.Add(statusLabel);

            versionLabel = new Label
            {
                AutoSize = true,
                Text = ""
            };
            // The version line sits directly under the status label and stays empty until a
            // validation fills it.
            versionLabel.Location = new Point(statusPictureBox.Right + 3, statusLabel.Bottom);
            leftPanel.Controls.Add(versionLabel);

            Label selectLabel = new Label
            {
                Text = "Select packages and addons to install:",
                Location = new Point(20, 194),
                AutoSize = true
            };
            leftPanel.Controls.Add(selectLabel);

            // The predicate tells the list control which rows are the two section headers, matched
            // ignoring case.
            filesCheckListBox = new HeaderCheckedListBox
            {
                Location = new Point(20, 214),
                Size = new Size(320, 83),
                CheckOnClick = true,
                IsHeaderText = t => t.Equals("[Packages]", StringComparison.OrdinalIgnoreCase) ||
                                    t.Equals("[AddOns]", StringComparison.OrdinalIgnoreCase)
            };
            leftPanel.Controls.Add(filesCheckListBox);
            // The list must be filled before the space is computed, because the total is read from
            // checked rows; every item starts checked, so the first total includes everything.
            PopulatePackageAddonList();
            UpdateSpaceRequiredLabel();

            // Next starts disabled and is enabled only after a validation sets an accepted status
            // colour.
            nextButton = new Button
            {
                Text = "Next",
                Size = new Size(80, 30),
                Location = new Point(260, 310),
                Enabled = false
            };
            leftPanel.Controls.Add(nextButton);

            backButton = new Button
            {
                Text = "Back",
                Size = new Size(80, 30),
                Location = new Point(170, 310)
            };
            // Back and Cancel hand control to Program, which decides what to show next.
            backButton.Click += (_, __) =>
            {
                Program.GoToPreviousForm();
            };
            leftPanel.Controls.Add(backButton);

            cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 30),
                Location = new Point(80, 310)
            };
            cancelButton.Click += (_, __) =>
            {
                Program.ShowExitForm("User cancelled the installation.", false);
            };
            leftPanel.Controls.Add(cancelButton);

            // Each path change revalidates and then refreshes Next; the order matters because
            // UpdateNextButtonState reads the colour that ValidateHostLocation has just set.
            installPathTextBox.TextChanged += (_, __) =>
            {
                ValidateHostLocation(installPathTextBox.Text, hostName);
                UpdateNextButtonState();
            };

            nextButton.Click += NextButton_Click;
        }

        /// <summary>
        /// Renders remaining/total, clamping a negative remaining value and raising a smaller total
        /// to match; a total of 0 shows ∞. Since the constructor already lifts the total to at
        /// least remaining, ∞ appears only when both are 0, while remaining 2 and total 5 give
        /// "2/5".
        /// </summary>
        private static string FormatActivations(int remaining, int total)
        {
            if (total <= 0) return "∞";
            if (remaining < 0) remaining = 0;
            if (total < remaining) total = remaining;
            return remaining + "/" + total;
        }

        /// <summary>
        /// Rebuilds the list as an optional [Packages] header with its names, then an optional
        /// [AddOns] header with its names, each name checked by default. Blank entries are dropped,
        /// names are trimmed, and duplicates within a section are removed ignoring case, keeping
        /// the first spelling; a section with no names gets no header.
        /// </summary>
        private void PopulatePackageAddonList()
        {
            filesCheckListBox.Items.Clear();

            List<string> packages = _packages
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> addOns = _addOns
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (packages.Count > 0)
            {
                filesCheckListBox.Items.Add("[Packages]", false);
                for (int i = 0; i < packages.Count; i++)
                    filesCheckListBox.Items.Add(packages[i], true);
            }

            if (addOns.Count > 0)
            {
                filesCheckListBox.Items.Add("[AddOns]", false);
                for (int i = 0; i < addOns.Count; i++)
                    filesCheckListBox.Items.Add(addOns[i], true);
            }

            if (!_itemCheckHooked)
            {
                _itemCheckHooked = true;
                // ItemCheck fires before the row's state changes, so a bracketed header is forced
                // back to unchecked. The space update is posted with BeginInvoke so that it runs
                // after the change has been applied and reads the new state.
                filesCheckListBox.ItemCheck += (_, e) =>
                {
                    string s = filesCheckListBox.Items[e.Index]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(s) && s.StartsWith("[") && s.EndsWith("]"))
                    {
                        e.NewValue = CheckState.Unchecked;
                        return;
                    }

                    BeginInvoke(new Action(UpdateSpaceRequiredLabel));
                };
            }
        }

        /// <summary>
        /// Stops unless the status colour shows an accepted validation, then collects the checked
        /// names and builds the InstallingForm with the target folder, licence data and id maps.
        /// The resolved target, which may be a folder under local application data rather than the
        /// chosen install folder, is preferred; the text box path is used only when no target was
        /// resolved.
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            if (statusLabel.ForeColor != Color.Green && statusLabel.ForeColor != Color.DarkOrange)
            {
                InstallerErrors.ShowUserWarning("Validation Error", "Please select a valid installation folder.", "INSTALL_PATH_INVALID", null);
                return;
            }

            GetSelectedPackageAddonNames(out List<string> selectedPackages, out List<string> selectedAddOns);
            InstallingForm installingForm = new InstallingForm(
                string.IsNullOrWhiteSpace(_targetBasePath) ? installPathTextBox.Text : _targetBasePath,
                selectedPackages,
                selectedAddOns,
                _licenceBytes,
                _softwareId,
                _packageIdByName,
                _addOnIdByName,
                _licenceKeyCode,
                _cpuId,
                _moboId,
                _pcId);
            Program.GoToNextForm(installingForm);
        }

        /// <summary>
        /// Walks the rows in order, letting each known header switch the current section and adding
        /// checked rows to that section's list. Rows before any header count as packages, and an
        /// unknown bracketed row is skipped without changing the section; for example [Packages], A
        /// checked, B unchecked, [AddOns], C checked gives packages [A] and add-ons [C].
        /// </summary>
        private void GetSelectedPackageAddonNames(out List<string> selectedPackages, out List<string> selectedAddOns)
        {
            selectedPackages = new List<string>();
            selectedAddOns = new List<string>();

            string section = "";
            for (int i = 0; i < filesCheckListBox.Items.Count; i++)
            {
                string s = filesCheckListBox.Items[i]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(s))
                    continue;

                if (s.Equals("[Packages]", StringComparison.OrdinalIgnoreCase))
                {
                    section = "Packages";
                    continue;
                }
                if (s.Equals("[AddOns]", StringComparison.OrdinalIgnoreCase))
                {
                    section = "AddOns";
                    continue;
                }
                if (s.StartsWith("[") && s.EndsWith("]"))
                    continue;

                if (!filesCheckListBox.GetItemChecked(i))
                    continue;

                if (section == "AddOns")
                    selectedAddOns.Add(s);
                else
                    selectedPackages.Add(s);
            }
        }

        /// <summary>
        /// Adds the sizes of the checked packages and add-ons to the base software size; names
        /// missing from the size maps, or with non-positive sizes, add nothing. A 100 MB base plus
        /// checked items of 50 MB and 2 GB shows "2.15 GB".
        /// </summary>
        private void UpdateSpaceRequiredLabel()
        {
            GetSelectedPackageAddonNames(out List<string> selectedPackages, out List<string> selectedAddOns);
            long total = 0;
            total += _softwareBytes;

            for (int i = 0; i < selectedPackages.Count; i++)
            {
                if (_packageBytesByName.TryGetValue(selectedPackages[i], out long b) && b > 0)
                    total += b;
            }
            for (int i = 0; i < selectedAddOns.Count; i++)
            {
                if (_addOnBytesByName.TryGetValue(selectedAddOns[i], out long b) && b > 0)
                    total += b;
            }

            spaceLabel.Text = "Space required: " + FormatBytes(total);
        }

        /// <summary>
        /// Picks the largest binary unit the value reaches and prints two decimals, or whole bytes
        /// below 1024; 1536 gives "1.50 KB", 1023 gives "1023 B", 5368709120 gives "5.00 GB", and a
        /// negative value shows "0 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) bytes = 0;
            const double MB = 1024.0 * 1024.0;
            const double GB = 1024.0 * 1024.0 * 1024.0;

            if (bytes >= (long)GB)
                return $"{bytes / GB:0.00} GB";
            if (bytes >= (long)MB)
                return $"{bytes / MB:0.00} MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:0.00} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Opens a folder picker at the current path; cancelling leaves both the path and the
        /// status unchanged.
        /// </summary>
        private void OpenFolderBrowserDialog(string hostName)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = $"Select the {hostName} installation folder";
                folderBrowserDialog.SelectedPath = installPathTextBox.Text;

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    installPathTextBox.Text = folderBrowserDialog.SelectedPath;
                    ValidateHostLocation(folderBrowserDialog.SelectedPath, hostName);
                }
            }
        }

        /// <summary>
        /// Green or DarkOrange status text is the only condition the Next button depends on.
        /// </summary>
        private void UpdateNextButtonState()
        {
            nextButton.Enabled = (statusLabel.ForeColor == Color.Green || statusLabel.ForeColor == Color.DarkOrange);
        }

        /// <summary>
        /// Clears the detected target, version and year, then sorts the folder into one of four
        /// outcomes: missing folder, missing host executable, unsupported or unknown host year, or
        /// valid. Each outcome sets a new status image and colour, and the colour is the only
        /// signal the Next gate reads. For the ACAD and BCAD hosts, a folder holding the executable
        /// still fails when no year is detected.
        /// </summary>
        private void ValidateHostLocation(string path, string hostName)
        {
            _targetBasePath = "";
            _detectedVersionText = "";
            _detectedYear = 0;
            versionLabel.Text = "";
            // The old status image is kept so it can be disposed later; every branch below assigns
            // a new image, so disposing it at the end never frees the image on screen.
            Image previousImage = statusPictureBox.Image;

            if (!Directory.Exists(path))
            {
                statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Error_Icon.png"), 20);
                statusLabel.Text = "Invalid directory selected.";
                statusLabel.ForeColor = Color.Red;
            }
            else
            {
                // The executable name comes from the software name, so a name with no known token
                // expects acad.exe.
                string hostExeName = ResolveHostExeName(_softwareName);
                string hostExePath = Path.Combine(path, hostExeName);

                if (!File.Exists(hostExePath))
                {
                    statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Error_Icon.png"), 20);
                    statusLabel.Text = $"No {hostName} installation detected in the selected folder.";
                    statusLabel.ForeColor = Color.Red;
                }
                else
                {
                    // Detection may change _targetBasePath and may create folders under local
                    // application data, even when the year then turns out to be unsupported.
                    DetectHostVersionAndTargetPath(hostName, path, hostExePath);

                    // Enforce minimum supported host versions
                    string unsupportedReason;
                    if (!IsHostSupportedForNet8(hostName, _detectedYear, out unsupportedReason))
                    {
                        statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Error_Icon.png"), 20);
                        statusLabel.Text = unsupportedReason;
                        statusLabel.ForeColor = Color.Red;

                        // The version line prefers the detected text, then the bare year, then
                        // "Unknown".
                        if (!string.IsNullOrWhiteSpace(_detectedVersionText))
                            versionLabel.Text = $"Detected {hostName} version: {_detectedVersionText}";
                        else if (_detectedYear > 0)
                            versionLabel.Text = $"Detected {hostName} version: {_detectedYear}";
                        else
                            versionLabel.Text = $"Detected {hostName} version: Unknown";
                    }
                    else
                    {
                        statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Check_Icon.png"), 20);
                        statusLabel.Text = "Installation folder is valid.";
                        statusLabel.ForeColor = Color.Green;

                        if (!string.IsNullOrWhiteSpace(_detectedVersionText))
                            versionLabel.Text = $"Detected {hostName} version: {_detectedVersionText}";
                        else if (_detectedYear > 0)
                            versionLabel.Text = $"Detected {hostName} version: {_detectedYear}";
                        else
                            versionLabel.Text = $"Detected {hostName} version: Unknown";
                    }
                }
            }

            previousImage?.Dispose();
            UpdateNextButtonState();
            // The labels are re-anchored after the text changes so the version line stays directly
            // under the status label, whose size may have changed.
            statusLabel.Location = new Point(statusPictureBox.Right + 3, statusPictureBox.Top - 6);
            versionLabel.Location = new Point(statusPictureBox.Right + 3, statusLabel.Bottom);
        }

        // Supported host rule: AutoCAD/BricsCAD must meet the minimum version required for net8.
        // If we cannot detect a version, installation is blocked for both AutoCAD and BricsCAD.
        private static bool IsHostSupportedForNet8(string hostName, int year, out string reason)
        {
            reason = "";

            if (hostName.Equals("AutoCAD", StringComparison.OrdinalIgnoreCase))
            {
                if (year <= 0)
                {
                    reason = $"AutoCAD version unknown. Requires {MinAutoCadYear}+.";
                    return false;
                }
                if (year < MinAutoCadYear)
                {
                    reason = $"AutoCAD {year} not supported. Requires {MinAutoCadYear}+.";
                    return false;
                }
                return true;
            }

            if (hostName.Equals("BricsCAD", StringComparison.OrdinalIgnoreCase))
            {
                if (year <= 0)
                {
                    reason = $"BricsCAD version unknown. Requires {MinBricsCadYear}+.";
                    return false;
                }
                if (year < MinBricsCadYear)
                {
                    reason = $"BricsCAD {year} not supported. Requires {MinBricsCadYear}+.";
                    return false;
                }
                return true;
            }

            // Other hosts are not restricted here
            return true;
        }

        // Plugin target for BricsCAD: %LOCALAPPDATA%\Bricsys\BricsCAD\<ProductDir>\<ProfileId>
        // We choose ProductDir by BricsCAD generation (12 -> V12x64, 13 -> V13x64, etc.).
        private static string ResolveBricsCadLocalProfilePath(string exePath)
        {
            // Every failure ends in an empty string, which DetectHostVersionAndTargetPath reads as
            // a signal to keep the install folder as the target.
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) return "";

                // Determine the BricsCAD major version from the EXE's ProductMajorPart, else from the path.
                int major = 0;
                try { major = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).ProductMajorPart; }
                catch { }
                // A major outside 1 to 99 is not used, so a year-style product version such as
                // 2025 falls through to the path pattern; a path segment of the form V25 gives
                // V25x64.
                if (major <= 0 || major > 99)
                {
                    try
                    {
                        Match m = Regex.Match(exePath ?? "", @"BricsCAD\s*V(\d{1,2})", RegexOptions.IgnoreCase);
                        if (m.Success && int.TryParse(m.Groups[1].Value, out int parsedMajor)) major = parsedMajor;
                    }
                    catch { }
                }
                if (major <= 0 || major > 99)
                    return "";

                // Layout: <LocalAppData>\Bricsys\BricsCAD\V{major}x64\<language>\...
                string productDir = "V" + major + "x64";
                string productDirFull = Path.Combine(localAppData, "Bricsys", "BricsCAD", productDir);

                // Use the detected language folder when available; default to en_US.
                string profileId = "en_US";
                try
                {
                    // The first subfolder named like a language code such as en_US is taken, in
                    // whatever order the file system lists them; en_US is kept when none matches.
                    if (Directory.Exists(productDirFull))
                    {
                        foreach (string subDir in Directory.GetDirectories(productDirFull))
                        {
                            string name = Path.GetFileName(subDir) ?? "";
                            if (Regex.IsMatch(name, @"^[a-z]{2}_[A-Z]{2}$"))
                            {
                                profileId = name;
                                break;
                            }
                        }
                    }
                }
                catch { }

                string profileDir = Path.Combine(productDirFull, profileId);
                // The profile folder is created when missing, so resolving the target writes to
                // disk during validation.
                Directory.CreateDirectory(profileDir);
                return profileDir;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sets the version text, year and target folder for the host. For the ACAD host the year
        /// comes from the install path or product name and may be replaced by the year of the
        /// folder chosen under local application data; the target becomes that folder's enu
        /// subfolder when one resolves. For the BCAD host the target becomes the local profile
        /// folder, and for any other host it stays the install folder.
        /// </summary>
        private void DetectHostVersionAndTargetPath(string hostName, string hostInstallPath, string exePath)
        {
            _targetBasePath = hostInstallPath;
            _detectedVersionText = "";
            _detectedYear = 0;

            if (hostName.Equals("AutoCAD", StringComparison.OrdinalIgnoreCase))
            {
                int year = TryDetectAutoCADYear(hostInstallPath, exePath);
                string rVersion = "";
                string resolvedEnuPath = ResolveAutoCADEnuPath(year, out int fsYear, out rVersion);
                // The folder year wins because that folder is where the install goes; when the
                // preferred year's folder is missing the newest one is used, so the reported year
                // can differ from the selected installation.
                if (fsYear > 0) year = fsYear;

                _detectedYear = year;
                // With both values the text reads like "2025 (R25.0)", combining the year with the
                // chosen R folder name.
                if (year > 0 && !string.IsNullOrWhiteSpace(rVersion))
                    _detectedVersionText = $"{year} ({rVersion})";
                else if (year > 0)
                    _detectedVersionText = year.ToString();

                if (!string.IsNullOrWhiteSpace(resolvedEnuPath))
                    _targetBasePath = resolvedEnuPath;
            }
            else if (hostName.Equals("BricsCAD", StringComparison.OrdinalIgnoreCase))
            {
                int year = TryDetectBricsCadYear(hostInstallPath, exePath);
                _detectedYear = year;
                if (year > 0) _detectedVersionText = year.ToString();
                else
                {
                    // The product version string is used only as display text when no year was
                    // found; the year stays 0, so the minimum-year check still fails.
                    string fileVersion = TryGetFileVersion(exePath);
                    if (!string.IsNullOrWhiteSpace(fileVersion)) _detectedVersionText = fileVersion;
                }

                string bricLocalProfile = ResolveBricsCadLocalProfilePath(exePath);
                if (!string.IsNullOrWhiteSpace(bricLocalProfile))
                    _targetBasePath = bricLocalProfile;
                else
                    _targetBasePath = hostInstallPath; // fallback
            }
            else
            {
                _targetBasePath = hostInstallPath;
                string fileVersion = TryGetFileVersion(exePath);
                if (!string.IsNullOrWhiteSpace(fileVersion))
                    _detectedVersionText = fileVersion;
            }
        }

        /// <summary>
        /// Looks for the word followed by a 20xx year, first in the install path and then in the
        /// executable's product name, and returns the first match or 0; a path segment matching the
        /// pattern with 2025 returns 2025 without reading the file.
        /// </summary>
        private static int TryDetectAutoCADYear(string hostInstallPath, string exePath)
        {
            try
            {
                Match m1 = Regex.Match(hostInstallPath ?? "", @"AutoCAD\s*(20\d{2})", RegexOptions.IgnoreCase);
                if (m1.Success && int.TryParse(m1.Groups[1].Value, out int y1))
                    return y1;
            }
            catch { }

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                Match m2 = Regex.Match(info.ProductName ?? "", @"AutoCAD\s*(20\d{2})", RegexOptions.IgnoreCase);
                if (m2.Success && int.TryParse(m2.Groups[1].Value, out int y2))
                    return y2;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Tries three sources in order, the install path, the product name and then the product
        /// major version, and stops at the first positive year. The pattern accepts an optional V
        /// and 2 to 4 digits, so a V26 segment yields 26, which ParseBricsCadVersionTokenToYear
        /// turns into 2026.
        /// </summary>
        private static int TryDetectBricsCadYear(string hostInstallPath, string exePath)
        {
            int detected = 0;

            try
            {
                Match m1 = Regex.Match(hostInstallPath ?? "", @"BricsCAD\s*(?:V)?\s*(\d{2,4})", RegexOptions.IgnoreCase);
                if (m1.Success) detected = ParseBricsCadVersionTokenToYear(m1.Groups[1].Value);
            }
            catch { }

            if (detected > 0) return detected;

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                Match m2 = Regex.Match(info.ProductName ?? "", @"BricsCAD\s*(?:V)?\s*(\d{2,4})", RegexOptions.IgnoreCase);
                if (m2.Success) detected = ParseBricsCadVersionTokenToYear(m2.Groups[1].Value);
            }
            catch { }

            if (detected > 0) return detected;

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                int major = info.ProductMajorPart;
                // A major of 25 becomes 2025, and a major already between 2000 and 2100 is taken
                // as the year.
                if (major > 0 && major < 100) return 2000 + major;
                if (major >= 2000 && major <= 2100) return major;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Maps a numeric token to a year: 2000 to 2100 are kept, 1 to 99 get 2000 added, and
        /// anything else, such as 150 or 0, gives 0.
        /// </summary>
        private static int ParseBricsCadVersionTokenToYear(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return 0;
            token = token.Trim();
            if (!int.TryParse(token, out int num)) return 0;
            if (num >= 2000 && num <= 2100) return num;
            if (num > 0 && num < 100) return 2000 + num;
            return 0;
        }

        /// <summary>
        /// Returns the trimmed product version, or an empty string when it is blank or cannot be
        /// read.
        /// </summary>
        private static string TryGetFileVersion(string exePath)
        {
            try
            {
                string fileVersion = FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion)) return fileVersion.Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Finds the per-user folder for the host year under the vendor folder in local application
        /// data, preferring the detected year and otherwise taking the highest year folder. It then
        /// picks the newest R folder and returns that folder's enu subfolder, creating it when
        /// missing. An empty return means no target resolved, and the out values stay 0 and empty
        /// when no year folder is found.
        /// </summary>
        private static string ResolveAutoCADEnuPath(int preferredYear, out int resolvedYear, out string resolvedRFolder)
        {
            resolvedYear = 0;
            resolvedRFolder = "";

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData)) return "";

            string autodeskRoot = Path.Combine(localAppData, "Autodesk");
            if (!Directory.Exists(autodeskRoot)) return "";

            string chosenYearDir = "";

            if (preferredYear > 0)
            {
                string preferred = Path.Combine(autodeskRoot, $"AutoCAD {preferredYear}");
                if (Directory.Exists(preferred))
                {
                    chosenYearDir = preferred;
                    resolvedYear = preferredYear;
                }
            }

            if (string.IsNullOrWhiteSpace(chosenYearDir))
            {
                // The wildcard only narrows the listing; the regex keeps the folders whose names
                // carry a 20xx year, and ordering by year descending picks the newest, such as
                // 2026 over 2024.
                string[] yearDirs = Directory.GetDirectories(autodeskRoot, "AutoCAD 20*");
                List<Tuple<int, string>> ranked = new List<Tuple<int, string>>();
                foreach (string d in yearDirs)
                {
                    Match m = Regex.Match(Path.GetFileName(d) ?? "", @"AutoCAD\s*(20\d{2})", RegexOptions.IgnoreCase);
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int y))
                        ranked.Add(Tuple.Create(y, d));
                }

                Tuple<int, string> best = ranked.OrderByDescending(x => x.Item1).FirstOrDefault();
                if (best != null && best.Item1 > 0 && Directory.Exists(best.Item2))
                {
                    chosenYearDir = best.Item2;
                    resolvedYear = best.Item1;
                }
            }

            if (string.IsNullOrWhiteSpace(chosenYearDir) || !Directory.Exists(chosenYearDir))
                return "";

            string chosenRDir = ChooseBestRFolder(Directory.GetDirectories(chosenYearDir, "R*"));
            if (string.IsNullOrWhiteSpace(chosenRDir))
                return "";

            resolvedRFolder = Path.GetFileName(chosenRDir) ?? "";
            string enuPath = Path.Combine(chosenRDir, "enu");

            // Create the locale folder if it does not exist yet.
            try { Directory.CreateDirectory(enuPath); }
            catch { return ""; }

            return enuPath;
        }

        /// <summary>
        /// Picks the folder named R followed by a major number and an optional minor number with
        /// the highest version, compared numerically; R24.10 beats R24.3, and R25 beats both. Names
        /// that do not fit the pattern are ignored, and an empty string comes back when none fit.
        /// </summary>
        private static string ChooseBestRFolder(string[] rDirs)
        {
            if (rDirs == null || rDirs.Length == 0) return "";

            Version best = new Version(0, 0);
            string bestDir = "";

            foreach (string d in rDirs)
            {
                Match m = Regex.Match(Path.GetFileName(d) ?? "", @"^R(\d+)(?:\.(\d+))?$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;

                int.TryParse(m.Groups[1].Value, out int major);
                int minor = 0;
                if (m.Groups[2].Success) int.TryParse(m.Groups[2].Value, out minor);

                // A number too large for int parses as 0, and a 0.0 candidate never beats the
                // starting 0.0.
                Version cand = new Version(Math.Max(0, major), Math.Max(0, minor));
                if (cand > best)
                {
                    best = cand;
                    bestDir = d;
                }
            }

            return bestDir;
        }

        /// <summary>
        /// Maps tokens in the upper-cased software name to a display name, testing ACAD, then BCAD,
        /// then DCAD; a name with none of them gets a generic label that no minimum-year rule
        /// applies to.
        /// </summary>
        private static string ResolveHostName(string softwareName)
        {
            string s = (softwareName ?? "").ToUpperInvariant();
            if (s.Contains("ACAD")) return "AutoCAD";
            if (s.Contains("BCAD")) return "BricsCAD";
            if (s.Contains("DCAD")) return "12d Model";
            return "CAD Host";
        }

        /// <summary>
        /// BCAD and DCAD are tested first, and every other name, including one with no token,
        /// expects acad.exe.
        /// </summary>
        private static string ResolveHostExeName(string softwareName)
        {
            string s = (softwareName ?? "").ToUpperInvariant();
            if (s.Contains("BCAD")) return "bricscad.exe";
            if (s.Contains("DCAD")) return "12d.exe";
            return "acad.exe";
        }

        /// <summary>
        /// Never returns null: a missing resource reports an error and returns a bitmap of the
        /// system error icon, which ScaleImage can still take.
        /// </summary>
        internal static Image LoadEmbeddedImage(string resourcePath)
        {
            using (Stream imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                // The image is copied, as GDI+ needs the stream an image was read from for as
                // long as that image lives.
                if (imageStream != null)
                    using (Image image = Image.FromStream(imageStream))
                        return new Bitmap(image);

                InstallerErrors.ShowUserError(
                    "Resource Error",
                    "A required installer resource is missing. Please reinstall the installer.",
                    "CONFIG_INVALID",
                    new FileNotFoundException("Resource not found: " + resourcePath),
                    MessageBoxIcon.Error);
                return SystemIcons.Error.ToBitmap();
            }
        }

        /// <summary>
        /// Draws the image into a new 32-bit ARGB bitmap at the size from GetScaledSize using
        /// high-quality settings; the caller owns the returned bitmap.
        /// </summary>
        private Image ScaleImage(Image image, int maxDimension)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            Size newSize = GetScaledSize(image.Size, maxDimension);
            Bitmap scaledBitmap = new Bitmap(newSize.Width, newSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // The image handed in is freshly loaded by every caller, so it is disposed once drawn.
            using (image)
            using (Graphics graphics = Graphics.FromImage(scaledBitmap))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, new Rectangle(0, 0, newSize.Width, newSize.Height));
            }

            return scaledBitmap;
        }

        /// <summary>
        /// Scales so the longer side equals maxDimension, keeping the aspect ratio, truncating
        /// fractions and never going below 1 pixel; a 64 by 32 image at 20 becomes 20 by 10, and a
        /// 10 by 10 image is enlarged to 20 by 20.
        /// </summary>
        private Size GetScaledSize(Size originalSize, int maxDimension)
        {
            int width = originalSize.Width;
            int height = originalSize.Height;

            float scale = (float)maxDimension / Math.Max(width, height);
            int newWidth = Math.Max(1, (int)(width * scale));
            int newHeight = Math.Max(1, (int)(height * scale));
            return new Size(newWidth, newHeight);
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base form releases its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the starting defaults; SetupUI runs afterwards and replaces the size and title set
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "InstallLocationForm";
        }
    }
}
