/*
 * Runs the licence key step of an installer wizard. The user types a 25-character key, which is
 * shown as five dash-separated groups of five, while a timer polls the server's health endpoint to
 * show connection status. On Next, the key goes to the activation endpoint along with three device
 * identifiers: two hashed hardware ids, found through WMI fallback chains, and one raw registry
 * id. A success keeps the body as bytes and parses the custom response headers into counts, names,
 * lists, size maps and GUID maps, all passed to InstallLocationForm. A failure maps the HTTP
 * status to a user message and a context key. The header readers never throw; instead they yield
 * zero, empty or Guid.Empty.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Collections.Generic;

namespace fenvaTia
{
    public partial class LicenceKeyForm : Form
    {

        /// <summary>
        /// Used only when the LICENCE_SERVER_BASEURL environment variable is not set.
        /// </summary>
        private static readonly string DefaultBaseUrl = "https://portal.example/";
        private static string ServerBaseUrl {
            get {
                var raw =
                    (Environment.GetEnvironmentVariable("LICENCE_SERVER_BASEURL") ?? DefaultBaseUrl)
                    .Trim()
                    .TrimEnd('/');

                return raw + "/";
            }
        }

        /// <summary>
        /// Shape of a JSON error body such as {"error":"..."}. Only used by TryExtractServerError.
        /// </summary>
        private sealed class ApiError {
            public string? error { get; set; }
        }

        /// <summary>
        /// Carries a user-facing message and a context key apart from the technical message. The
        /// device-id readers and LoadEmbeddedImage throw it, and ActivateAndContinueAsync catches
        /// it with its generic handlers.
        /// </summary>
        private sealed class InstallerUserException : Exception {
            public string UserMessage { get; }
            public string ContextKey { get; }

            public InstallerUserException(string userMessage, string contextKey, string message, Exception? inner)
                : base(message, inner) {
                UserMessage = userMessage;
                ContextKey = contextKey;
            }
        }

        // UI Controls
        private TextBox licenceKeyTextBox;
        private Label noteLabel;
        private PictureBox statusPictureBox;
        private Label statusLabel;
        private Timer connectionCheckTimer;
        private ToolTip statusToolTip;
        private Button verifyButton;
        private Button backButton;
        private Button cancelButton;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent must run first: it creates the components container the timer joins.
        /// SetupUI also runs after it, so SetupUI's 600x350 size and title replace the designer
        /// defaults.
        /// </summary>
        public LicenceKeyForm()
        {
            InitializeComponent();
            SetupUI();
            Load += (_, __) => SetFormIcon(); // ensures icon is loaded
            FormClosing += LicenceKeyForm_FormClosing;

            // Polls the health endpoint every 2.5 seconds. Exceptions are swallowed, so a failed
            // check cannot crash the UI thread from an async void handler.
            // The timer lives in components, so it is disposed with the form, and it runs only while
            // the step is shown.
            connectionCheckTimer = new Timer(components) { Interval = 2500 };
            VisibleChanged += (_, __) => connectionCheckTimer.Enabled = Visible;
            connectionCheckTimer.Tick += async (_, __) =>
            {
                try { await UpdateConnectionStatusAsync(); }
                catch { }
            };
            connectionCheckTimer.Start();
        }

        /// <summary>
        /// Close reasons other than UserClosing, such as a Windows shutdown, are not cancelled and
        /// close the form.
        /// </summary>
        private void LicenceKeyForm_FormClosing(object? sender, FormClosingEventArgs e) {
            // If exit is already being initiated, let this window close normally.
            if (Program.IsExiting) {
                return;
            }
            // Show ExitForm only for direct user-initiated close attempts.
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true; // Cancel the close operation
                Program.GoToNextForm(new ExitForm("User closed the installer."));
            }
        }

        /// <summary>
        /// A missing icon resource only reports CONFIG_INVALID and falls back to the system error
        /// icon, so the form keeps running. Compare LoadEmbeddedImage, which throws.
        /// </summary>
        private void SetFormIcon() {
            using var stream = System.Reflection.Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream("fenvaTia.Resources.galroTix_ICO.ico");
            if (stream != null) {
                this.Icon = new Icon(stream);
            }
            else {
                this.Icon = SystemIcons.Error;
                InstallerErrors.ShowUserError(
                    "Resource Error",
                    "Form icon not found. Please reinstall the installer.",
                    "CONFIG_INVALID",
                    null,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the whole layout in code. A white 350-pixel panel on the left holds every input
        /// and button, and a 250-pixel banner fills the right. A missing banner or info icon makes
        /// LoadEmbeddedImage throw out of the constructor.
        /// </summary>
        private void SetupUI() {
            this.Text = "galroTix Installer Wizard - Licence Key";
            this.ClientSize = new Size(600, 350);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            statusToolTip = new ToolTip {
                AutoPopDelay = 5000,
                InitialDelay = 100,
                ReshowDelay = 100,
                ShowAlways = true
            };

            var internalPanel = new Panel {
                Location = new Point(0, 0),
                Size = new Size(350, 350),
                BackColor = Color.White
            };
            Controls.Add(internalPanel);

            var sidePanelImage = new PictureBox {
                Location = new Point(350, 0),
                Size = new Size(250, 350),
                Image = LoadEmbeddedImage("fenvaTia.Resources.fenvaTia_Banner.png"),
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            Controls.Add(sidePanelImage);

            var titleLabel = new Label {
                Text = "galroTix Licence Key",
                Location = new Point(20, 20),
                AutoSize = true,
            };
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 14);
            internalPanel.Controls.Add(titleLabel);

            var instructionLabel = new Label {
                Text = "Please enter your licence key:",
                Location = new Point(20, 50),
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            internalPanel.Controls.Add(instructionLabel);

            // 29 is 25 key characters plus 4 dashes. MaxLength limits only typing; text set from
            // code is bounded by the 25-character cap in FormatLicenseKey.
            licenceKeyTextBox = new TextBox {
                Location = new Point(20, 74),
                Size = new Size(310, 30),
                MaxLength = 29,
                TextAlign = HorizontalAlignment.Center
            };
            // Subscribed before the Next-button handler below, so by the time that handler runs
            // the text has already been reformatted.
            licenceKeyTextBox.TextChanged += FormatLicenseKey;
            // Ctrl+V is intercepted so the clipboard text is filtered and cut to 25 characters
            // before it lands. SuppressKeyPress stops the default paste from also inserting it.
            // Other paste routes, such as the context menu, reach FormatLicenseKey through
            // TextChanged instead.
            licenceKeyTextBox.KeyDown += (_, e) => {
                if (e.Control && e.KeyCode == Keys.V) {
                    PasteLicenseKey();
                    e.SuppressKeyPress = true;
                }
            };

            internalPanel.Controls.Add(licenceKeyTextBox);

            noteLabel = new Label {
                Text = "Note: Dashes will be added automatically.",
                Location = new Point(20, 105),
                AutoSize = true
            };
            internalPanel.Controls.Add(noteLabel);

            statusPictureBox = new PictureBox {
                Location = new Point(318, 283),
                Size = new Size(20, 20),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Info_Icon.png"), 20)
            };
            internalPanel.Controls.Add(statusPictureBox);

            statusLabel = new Label {
                AutoSize = true,
                Text = "Internet required for activation.",
            };
            // Right-aligns the label to the icon: x = icon left − preferred width − 3, leaving a
            // 3-pixel gap. With the icon at 318 and a 160-pixel label, x is 155.
            // UpdateConnectionStatusAsync repeats this whenever the text changes.
            statusLabel.Location = new Point(statusPictureBox.Left - statusLabel.PreferredWidth - 3, 286);
            internalPanel.Controls.Add(statusLabel);

            // Starts disabled; the TextChanged handler at the end of SetupUI enables it once the
            // key is complete.
            verifyButton = new Button {
                Text = "Next",
                Size = new Size(80, 30),
                Location = new Point(260, 310),
                Enabled = false
            };
            internalPanel.Controls.Add(verifyButton);

            backButton = new Button {
                Text = "Back",
                Size = new Size(80, 30),
                Location = new Point(170, 310)
            };
            internalPanel.Controls.Add(backButton);

            cancelButton = new Button {
                Text = "Cancel",
                Size = new Size(80, 30),
                Location = new Point(80, 310)
            };
            internalPanel.Controls.Add(cancelButton);

            cancelButton.Click += (_, __) => {
                Program.ShowExitForm("User cancelled the installation.", false);
            };

            backButton.Click += (_, __) => {
                Program.GoToPreviousForm();
            };

            // An async event handler. ActivateAndContinueAsync catches and reports its own
            // failures.
            verifyButton.Click += async (_, __) =>
            {
                await ActivateAndContinueAsync();
            };

            // FormatLicenseKey sets Text while unsubscribed, which raises TextChanged for this
            // handler alone. The button state is therefore always computed from the formatted
            // text.
            licenceKeyTextBox.TextChanged += (_, __) => {
                verifyButton.Enabled = IsLicenceKeyFullyFormatted();
            };
        }

        /// <summary>
        /// Validates the key, reads device ids, posts them, then parses the successful response
        /// into InstallLocationForm arguments. Each failure path shows one error and returns; the
        /// form stays on this step.
        /// </summary>
        private async Task ActivateAndContinueAsync() {
            var licenceKey = licenceKeyTextBox.Text.Trim().ToUpperInvariant();
            // The server gets the 25-character key without dashes, for example
            // "ABCDEFGHIJKLMNOPQRSTUVWXY" from "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY".
            var normalizedKey = licenceKey.Replace("-", "");

            // Checks the textbox text itself, not the trimmed copy, against the 29-character
            // grouped format.
            if (!IsLicenceKeyFullyFormatted()) {
                InstallerErrors.ShowUserWarning(
                    "Invalid Key",
                    "Please enter a full licence key.",
                    "LICENCE_KEY_INVALID",
                    null);
                return;
            }

            // Disabled while the request is in flight so a second click cannot post again. The
            // finally block below re-enables it.
            verifyButton.Enabled = false;

            string cpuId = "";
            string moboId = "";
            string pcId = "";

            // Device ids are read before any network call. Any of the three readers throwing stops
            // activation with DEVICE_INFO_READ_FAILED.
            try {
                cpuId = GetCpuId();
                moboId = GetMoboId();
                pcId = GetPcId();
            }
            catch (Exception ex) {
                InstallerErrors.ShowErrorFromException(
                    "Activation Error",
                    ex,
                    "We could not read required device information needed for activation. Try running the installer as Administrator.",
                    "DEVICE_INFO_READ_FAILED");
                return;
            }

            try {
                // A fresh client per attempt, with the 15-second timeout, disposed when this block
                // ends.
                using var http = CreateHttpClient();

                var payload = new {
                    licenceKey = normalizedKey,
                    cpuId = cpuId,
                    moboId = moboId,
                    pcId = pcId
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage resp;
                try {
                    resp = await http.PostAsync("api/licences/activate", content);
                }
                catch (HttpRequestException ex) {
                    InstallerErrors.ShowErrorFromException(
                        "Connection Error",
                        ex,
                        "We could not reach the activation service. Check your internet connection then try again.",
                        "SERVER_UNREACHABLE");
                    return;
                }
                catch (TaskCanceledException ex) {
                    InstallerErrors.ShowErrorFromException(
                        "Timeout",
                        ex,
                        "Activation took too long to respond. Check your internet connection then try again.",
                        "SERVER_TIMEOUT");
                    return;
                }

                using (resp) {
                    // The body of a failure is read as text, both for the user message and for the
                    // technical exception detail.
                    if (!resp.IsSuccessStatusCode) {
                        var err = await resp.Content.ReadAsStringAsync();
                        var userMessage = BuildActivationFailureMessage(resp.StatusCode, err);
                        var context = MapActivationFailureContext(resp.StatusCode);

                        InstallerErrors.ShowUserError(
                            "Activation Failed",
                            userMessage,
                            context,
                            new Exception($"Activation failed. HTTP={(int)resp.StatusCode} Body={err}"),
                            MessageBoxIcon.Error);
                        return;
                    }

                    // On success the body itself is the payload, kept in memory as bytes and
                    // handed on as zipData.
                    var zipData = await resp.Content.ReadAsByteArrayAsync();

                    int remainingActivations = ReadIntHeader(resp, "X-Remaining-Activations");
                    int totalActivations = ReadIntHeader(resp, "X-Total-Activations");

                    // Clamps the counts so that total ≥ remaining ≥ 0. Remaining −1 becomes 0. A
                    // missing total (0) with 3 remaining becomes 3. A total of 2 with 5 remaining
                    // is raised to 5.
                    if (remainingActivations < 0) remainingActivations = 0;
                    if (totalActivations <= 0) totalActivations = remainingActivations;
                    if (totalActivations < remainingActivations) totalActivations = remainingActivations;

                    var productName = ReadStringHeader(resp, "X-Product-Name").Trim();
                    var businessName = ReadStringHeader(resp, "X-Business-Name").Trim();
                    var packages = ReadStringListHeader(resp, "X-Packages");
                    var addOns = ReadStringListHeader(resp, "X-AddOns");

                    long softwareBytes = ReadLongHeader(resp, "X-Software-Bytes");
                    var packageBytes = ReadLongMapHeader(resp, "X-Package-Bytes");
                    var addOnBytes = ReadLongMapHeader(resp, "X-AddOn-Bytes");

                    var softwareId = ReadGuidHeader(resp, "X-Software-Id");
                    var packageIdMap = ReadGuidMapHeader(resp, "X-Package-IdMap");
                    var addOnIdMap = ReadGuidMapHeader(resp, "X-AddOn-IdMap");

                    // Of the headers read here, only the software id is mandatory. Missing names,
                    // lists and maps fall back to empty values, and missing counts and sizes to
                    // zero.
                    if (softwareId == Guid.Empty) {
                        InstallerErrors.ShowUserError(
                            "Activation Error",
                            "Activation succeeded but required download information was missing.",
                            "DOWNLOAD_INFO_MISSING",
                            new Exception("Activation succeeded but required download headers were missing."),
                            MessageBoxIcon.Error);
                        return;
                    }

                    // Hands everything on, including the normalized key and the device ids, so the
                    // next steps can reuse them without reading them again.
                    Program.GoToNextForm(new InstallLocationForm(
                        productName,
                        remainingActivations,
                        totalActivations,
                        businessName,
                        packages,
                        addOns,
                        zipData,
                        softwareBytes,
                        packageBytes,
                        addOnBytes,
                        softwareId,
                        packageIdMap,
                        addOnIdMap,
                        normalizedKey,
                        cpuId,
                        moboId,
                        pcId
                    ));
                }
            }
            catch (Exception ex) {
                InstallerErrors.ShowErrorFromException(
                    "Activation Error",
                    ex,
                    "Something went wrong while activating your licence key. Try again.",
                    "ACTIVATION_FAILED_UNEXPECTED");
            }
            finally {
                // Re-enables Next from the current text, so a key edited during the request leaves
                // the button off if it is no longer complete.
                verifyButton.Enabled = IsLicenceKeyFullyFormatted();
            }
        }

        /// <summary>
        /// Uses the same status branches, in the same order, as BuildActivationFailureMessage;
        /// change both together. For example, 422 gives LICENCE_KEY_INVALID, 503 gives
        /// SERVER_ERROR, and 404 falls through to ACTIVATION_FAILED.
        /// </summary>
        private static string MapActivationFailureContext(HttpStatusCode status) {
            if (status == HttpStatusCode.BadRequest || status == (HttpStatusCode)422)
                return "LICENCE_KEY_INVALID";
            if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                return "AUTH_FAILED";
            if (status == HttpStatusCode.Conflict)
                return "ACTIVATION_CONFLICT";
            if (status == (HttpStatusCode)429)
                return "RATE_LIMITED";
            if ((int)status >= 500)
                return "SERVER_ERROR";
            return "ACTIVATION_FAILED";
        }

        /// <summary>
        /// Each branch pairs the text extracted from the server with a status-specific fallback.
        /// InstallerErrors.SafeServerMessageOrFallback decides which of the two is shown.
        /// </summary>
        private static string BuildActivationFailureMessage(HttpStatusCode status, string responseJson) {
            // Try to parse server error for better user feedback
            var serverError = TryExtractServerError(responseJson);

            if (status == HttpStatusCode.BadRequest || status == (HttpStatusCode)422) {
                return InstallerErrors.SafeServerMessageOrFallback(
                    serverError,
                    "That licence key could not be verified. Check the key then try again.");
            }
            if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden) {
                return InstallerErrors.SafeServerMessageOrFallback(
                    serverError,
                    "This licence key cannot be activated. Contact your administrator.");
            }
            if (status == HttpStatusCode.Conflict) {
                return InstallerErrors.SafeServerMessageOrFallback(
                    serverError,
                    "This licence key appears to be in use already. Support can help move the activation to this device.");
            }
            if (status == (HttpStatusCode)429) {
                return InstallerErrors.SafeServerMessageOrFallback(
                    serverError,
                    "Too many attempts. Wait a few minutes then try again.");
            }
            if ((int)status >= 500) {
                return InstallerErrors.SafeServerMessageOrFallback(
                    serverError,
                    "The activation service is currently unavailable. Try again later.");
            }

            return InstallerErrors.SafeServerMessageOrFallback(
                serverError,
                "Activation could not be completed. Check your connection then try again.");
        }

        /// <summary>
        /// Returns the trimmed "error" field when present. A JSON body without that field is
        /// returned whole, trimmed. A body that is not JSON, such as "Bad key", makes
        /// deserialization throw and yields "". Blank bodies yield "" too.
        /// </summary>
        internal static string TryExtractServerError(string? responseJson) {
            try {
                if (string.IsNullOrWhiteSpace(responseJson))
                    return "";

                var apiError = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiError>(responseJson);
                if (apiError != null && !string.IsNullOrWhiteSpace(apiError.error))
                    return apiError.error.Trim();

                return responseJson.Trim();
            }
            catch {
                return "";
            }
        }

        /// <summary>
        /// Looks only at response headers, not content headers, and takes the first value when a
        /// header repeats.
        /// </summary>
        private static string ReadStringHeader(HttpResponseMessage response, string headerName) {
            if (response.Headers.TryGetValues(headerName, out var values)) {
                return values.FirstOrDefault() ?? "";
            }
            return "";
        }

        /// <summary>
        /// A missing, blank or non-numeric value gives 0. "5" gives 5, and "-2" gives −2, which the
        /// caller then clamps.
        /// </summary>
        private static int ReadIntHeader(HttpResponseMessage response, string headerName) {
            try {
                if (!response.Headers.TryGetValues(headerName, out var values)) return 0;

                var raw = values.FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return 0;

                return int.TryParse(raw, out var parsed) ? parsed : 0;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// Guid.Empty stands for missing or unparseable. ActivateAndContinueAsync treats that as an
        /// error for the software id.
        /// </summary>
        private static Guid ReadGuidHeader(HttpResponseMessage response, string headerName) {
            try {
                var raw = ReadStringHeader(response, headerName);
                if (string.IsNullOrWhiteSpace(raw)) return Guid.Empty;

                return Guid.TryParse(raw.Trim(), out var g) ? g : Guid.Empty;
            }
            catch {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Same rules as ReadIntHeader but with 64-bit values, since byte sizes can exceed the int
        /// range.
        /// </summary>
        private static long ReadLongHeader(HttpResponseMessage response, string headerName) {
            try {
                if (!response.Headers.TryGetValues(headerName, out var values)) return 0L;

                var raw = values.FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return 0L;

                return long.TryParse(raw, out var parsed) ? parsed : 0L;
            }
            catch {
                return 0L;
            }
        }

        /// <summary>
        /// The header carries a URL-encoded JSON object that is decoded and then deserialized. For
        /// example, "%7B%22Core%22%3A1024%7D" becomes {"Core":1024}. The result ignores key case,
        /// so keys that differ only in case make the copy throw, and the catch returns an empty
        /// map.
        /// </summary>
        private static Dictionary<string, long> ReadLongMapHeader(HttpResponseMessage response, string headerName) {
            try {
                if (!response.Headers.TryGetValues(headerName, out var values))
                    return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                var raw = values.FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(raw))
                    return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                var json = Uri.UnescapeDataString(raw);
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, long>>(json);

                return parsed != null
                    ? new Dictionary<string, long>(parsed, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
            catch {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Works the same as ReadLongMapHeader. Any value that is not a GUID fails the whole parse,
        /// which gives an empty map.
        /// </summary>
        private static Dictionary<string, Guid> ReadGuidMapHeader(HttpResponseMessage response, string headerName) {
            try {
                if (!response.Headers.TryGetValues(headerName, out var values))
                    return new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

                var raw = values.FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(raw))
                    return new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

                var json = Uri.UnescapeDataString(raw);
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Guid>>(json);

                return parsed != null
                    ? new Dictionary<string, Guid>(parsed, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            }
            catch {
                return new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The header carries a URL-encoded JSON array of strings. Null or blank entries are
        /// dropped, and any decoding or parsing failure gives an empty list.
        /// </summary>
        private static List<string> ReadStringListHeader(HttpResponseMessage response, string headerName) {
            try {
                if (!response.Headers.TryGetValues(headerName, out var values)) return new List<string>();

                var raw = values.FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return new List<string>();

                var json = Uri.UnescapeDataString(raw);
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json);

                return (parsed ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
            }
            catch {
                return new List<string>();
            }
        }

        /// <summary>
        /// Accepts exactly five groups of five separated by four dashes, such as
        /// "ABCDE-12345-FGHIJ-67890-KLMNO". Character content is not checked here, because
        /// FormatLicenseKey only ever produces letters, digits and dashes.
        /// </summary>
        private bool IsLicenceKeyFullyFormatted() {
            var key = licenceKeyTextBox.Text;
            if (key.Length != 29) return false;
            if (key.Count(c => c == '-') != 4) return false;
            var segments = key.Split('-');
            return segments.All(segment => segment.Length == 5);
        }

        /// <summary>
        /// Runs on the UI thread, since the timer tick and the await resume there, so controls can
        /// be updated directly. A new scaled icon is loaded on every tick.
        /// </summary>
        private async Task UpdateConnectionStatusAsync() {
            bool serverOnline = await IsServerAvailableAsync();
            var previousImage = statusPictureBox.Image;

            if (serverOnline) {
                statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Check_Icon.png"), 20);
                statusLabel.Text = "Server connection available.";
                statusLabel.ForeColor = Color.Green;
                statusToolTip.SetToolTip(statusPictureBox, string.Empty);
            }
            else {
                statusPictureBox.Image = ScaleImage(LoadEmbeddedImage("fenvaTia.Resources.Error_Icon.png"), 20);
                statusLabel.Text = "No connection to server detected.";
                statusLabel.ForeColor = Color.Red;

                statusToolTip.SetToolTip(
                    statusPictureBox,
                    "No server connection detected.\nCheck your internet connection and try again.\nContact support@installer-vendor.example for manual activation.");
            }
            // Disposed only after the new image has been assigned, so the picture box never paints
            // a disposed bitmap.
            previousImage?.Dispose();

            statusLabel.Location = new Point(statusPictureBox.Left - statusLabel.PreferredWidth - 3, 286);
        }

        /// <summary>
        /// The 15-second timeout applies to the activation post, the health check and the Installing
        /// step's downloads. When it expires, the request surfaces as a TaskCanceledException.
        /// </summary>
        internal static HttpClient CreateHttpClient() {
            var handler = new HttpClientHandler(); // proxy/driver/certs handled by system
            return new HttpClient(handler) {
                BaseAddress = new Uri(ServerBaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// A GET to "health" under the base URL. Any exception, including the 15-second timeout, or
        /// any non-2xx status, counts as offline.
        /// </summary>
        private async Task<bool> IsServerAvailableAsync() {
            try {
                using var http = CreateHttpClient();
                using var resp = await http.GetAsync("health");
                return resp.IsSuccessStatusCode;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Tries ProcessorId first, then UniqueId, then Name. Only a null from TryGetWmiValue moves
        /// the chain on. A placeholder ProcessorId such as "None" is non-null, so it blocks the
        /// other processor queries, is blanked by NormalizeHwId, and the system UUID or MachineGuid
        /// is used instead. The system values are queried even when they are not needed.
        /// </summary>
        private string GetCpuId() {
            // Primary: ProcessorId (most stable when present)
            var cpu = TryGetWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

            // Secondary: UniqueId / Name (less stable, but useful when ProcessorId is blank)
            if (cpu == null) {
                cpu = TryGetWmiValue("SELECT UniqueId FROM Win32_Processor", "UniqueId")
                      ?? TryGetWmiValue("SELECT Name FROM Win32_Processor", "Name");
            }

            // Last resort: pull a stable machine identifier from the OS (so CPU id isn't blank)
            var sys = TryGetWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")
                      ?? TryGetWmiValue("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct", "IdentifyingNumber");

            var machineGuid = TryGetMachineGuid();

            var raw = NormalizeHwId(cpu);
            if (string.IsNullOrWhiteSpace(raw))
                raw = NormalizeHwId(sys);
            if (string.IsNullOrWhiteSpace(raw))
                raw = NormalizeHwId(machineGuid);

            if (string.IsNullOrWhiteSpace(raw)) {
                throw new InstallerUserException(
                    "Required device information could not be read for activation.",
                    "DEVICE_INFO_READ_FAILED",
                    "CPU id unavailable via WMI and fallbacks.",
                    null);
            }

            // The "cpu|" prefix makes the hash differ from GetMoboId's even when both fall back to
            // the same system UUID or MachineGuid. The result is 64 hex characters.
            return Sha256Hex("cpu|" + raw);
        }

        /// <summary>
        /// The order is board serial, BIOS serial, system UUID or IdentifyingNumber, then
        /// MachineGuid. Each candidate is normalized on its own, so a placeholder at one stage
        /// passes to the next.
        /// </summary>
        private string GetMoboId() {
            // SerialNumber is common on boards/BIOS
            var mobo = TryGetWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            var bios = TryGetWmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");

            // UUID/IdentifyingNumber can be a useful stable-ish device/system identifier when board serial is blank
            var sys = TryGetWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")
                      ?? TryGetWmiValue("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct", "IdentifyingNumber");

            // Final fallback
            var machineGuid = TryGetMachineGuid();

            var raw = NormalizeHwId(mobo);
            if (string.IsNullOrWhiteSpace(raw)) raw = NormalizeHwId(bios);
            if (string.IsNullOrWhiteSpace(raw)) raw = NormalizeHwId(sys);
            if (string.IsNullOrWhiteSpace(raw)) raw = NormalizeHwId(machineGuid);

            if (string.IsNullOrWhiteSpace(raw)) {
                throw new InstallerUserException(
                    "Required device information could not be read for activation.",
                    "DEVICE_INFO_READ_FAILED",
                    "Motherboard id unavailable via WMI and fallbacks.",
                    null);
            }

            // Prefixed with "mobo|" for the same reason as the cpu hash.
            return Sha256Hex("mobo|" + raw);
        }

        /// <summary>
        /// Reads MachineId from the 64-bit registry view. A missing key or value, or a blank one,
        /// is wrapped as DEVICE_INFO_READ_FAILED. Unlike the other two ids, it is sent unhashed,
        /// with only its surrounding braces removed: "{x}" becomes "x".
        /// </summary>
        private string GetPcId() {
            try {
                using var hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);

                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\SQMClient", false);
                var machineId = (key?.GetValue("MachineId")?.ToString() ?? "").Trim();

                if (string.IsNullOrWhiteSpace(machineId))
                    throw new Exception("MachineId was empty.");

                return machineId.Trim('{', '}');
            }
            catch (Exception ex) {
                throw new InstallerUserException(
                    "Required device information could not be read for activation.",
                    "DEVICE_INFO_READ_FAILED",
                    "Failed to read device id from registry.",
                    ex);
            }
        }

        /// <summary>
        /// Blanks firmware placeholder values by an exact match after trimming that ignores case.
        /// For example, " to be filled by o.e.m. " gives "". Other values, even all-zero strings of
        /// other lengths, are kept.
        /// </summary>
        private static string NormalizeHwId(string? value) {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var trimmed = value.Trim();

            if (new[] {
                "NONE", "UNKNOWN", "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM",
                "DEFAULT STRING", "NOT SPECIFIED", "N/A", "NA", "0", "00000000",
                "0000000000000000", "00000000-0000-0000-0000-000000000000"
            }.Any(x => string.Equals(trimmed, x, StringComparison.OrdinalIgnoreCase))) {
                return string.Empty;
            }

            return trimmed;
        }

        /// <summary>
        /// Returns the first non-blank value of the property, trimmed. Null when there is none or
        /// WMI cannot be queried, so the caller moves on to its next source.
        /// </summary>
        private static string? TryGetWmiValue(string query, string property) {
            try {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject item in searcher.Get()) {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
                return null;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Returns "" when the value is missing or a placeholder, and null only when the registry
        /// read throws. Callers treat both as blank.
        /// </summary>
        private static string? TryGetMachineGuid() {
            try {
                using var hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);

                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                return NormalizeHwId(key?.GetValue("MachineGuid")?.ToString());
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes (null is hashed as "") and writes the 32 bytes as 64 lowercase
        /// hex characters.
        /// </summary>
        private static string Sha256Hex(string input) {
            using var sha256 = SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(input ?? "");
            var hash = sha256.ComputeHash(bytes);

            var sb = new System.Text.StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cases them, cuts to 25 and regroups with dashes,
        /// then puts the caret back after the same number of letters or digits it followed. For
        /// example, "ABCDE1" with the caret at 6 counts 6 and becomes "ABCDE-1" with the caret at
        /// 7. char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        private void FormatLicenseKey(object? sender, EventArgs e) {
            var unformattedKey = new string(licenceKeyTextBox.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (unformattedKey.Length > 25) {
                unformattedKey = unformattedKey.Substring(0, 25);
            }
            int cursorPosition = licenceKeyTextBox.SelectionStart;
            int count = 0;
            // Counted on the text before reformatting, because the caret position refers to that
            // text.
            for (int i = 0; i < cursorPosition && i < licenceKeyTextBox.Text.Length; i++) {
                if (char.IsLetterOrDigit(licenceKeyTextBox.Text[i])) {
                    count++;
                }
            }
            string formattedKey = FormatLicenseKeyWithDashes(unformattedKey);
            int newCursorPosition = count == 0 ? 0 : formattedKey.Length;
            int alphanumCount = 0;
            for (int i = 0; count > 0 && i < formattedKey.Length; i++) {
                if (char.IsLetterOrDigit(formattedKey[i])) {
                    alphanumCount++;
                }
                // A count of 0 keeps the caret at the start and skips this loop. Otherwise it
                // lands after the count-th letter or digit, or at the end when there are fewer.
                if (alphanumCount >= count) {
                    newCursorPosition = i + 1;
                    break;
                }
            }

            if (newCursorPosition > formattedKey.Length) {
                newCursorPosition = formattedKey.Length;
            }

            // Setting Text raises TextChanged again. Unsubscribing first stops this handler from
            // running on its own output.
            licenceKeyTextBox.TextChanged -= FormatLicenseKey;
            licenceKeyTextBox.Text = formattedKey;
            licenceKeyTextBox.SelectionStart = newCursorPosition;
            licenceKeyTextBox.TextChanged += FormatLicenseKey;
        }

        /// <summary>
        /// Inserts a dash before every fifth character after the first. Twelve characters give
        /// "XXXXX-XXXXX-XX", and exactly ten give no trailing dash.
        /// </summary>
        private string FormatLicenseKeyWithDashes(string unformattedText) {
            var sb = new StringBuilder();
            for (int i = 0; i < unformattedText.Length; i++) {
                if (i > 0 && i % 5 == 0) {
                    sb.Append('-');
                }
                sb.Append(unformattedText[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the whole content rather than inserting at the caret. Setting Text formats it
        /// once through TextChanged but leaves the caret at 0. The explicit call then runs with the
        /// caret at the end, so it lands after the last character.
        /// </summary>
        private void PasteLicenseKey() {
            string clipboardText = Clipboard.GetText().Replace("-", string.Empty).ToUpperInvariant();
            clipboardText = new string(clipboardText.Where(char.IsLetterOrDigit).ToArray());
            if (clipboardText.Length > 25) {
                clipboardText = clipboardText.Substring(0, 25);
            }
            licenceKeyTextBox.Text = clipboardText;
            licenceKeyTextBox.SelectionStart = licenceKeyTextBox.Text.Length;
            FormatLicenseKey(null, EventArgs.Empty);
        }

        /// <summary>
        /// Throws when the resource is missing, so callers always receive a usable bitmap.
        /// </summary>
        private Image LoadEmbeddedImage(string resourcePath) {
            using var stream = System.Reflection.Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream(resourcePath);
            // The image is copied, as GDI+ needs the stream an image was read from for as long as
            // that image lives.
            if (stream != null) {
                using var image = Image.FromStream(stream);
                return new Bitmap(image);
            }

            throw new InstallerUserException(
                "The installer is missing required resources. Please reinstall.",
                "CONFIG_INVALID",
                $"Resource not found: {resourcePath}",
                null);
        }

        /// <summary>
        /// Takes ownership of the image passed in and returns a new bitmap the caller owns.
        /// </summary>
        private System.Drawing.Image ScaleImage(System.Drawing.Image image, int maxDimension) {
            if (image == null) {
                throw new ArgumentNullException(nameof(image)); 
            }

            Size newSize = GetScaledSize(image.Size, maxDimension);
            // Premultiplied 32-bit ARGB keeps transparency.
            var bmp = new Bitmap(newSize.Width, newSize.Height, PixelFormat.Format32bppPArgb);

            // The image handed in is freshly loaded by every caller, so it is disposed once drawn.
            using (image)
            using (var g = Graphics.FromImage(bmp)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(image, new Rectangle(0, 0, newSize.Width, newSize.Height));
            }
            return bmp;
        }

        /// <summary>
        /// Fits the longer side to maxDimension and truncates the other side. For example, 64x48
        /// with 20 gives scale 0.3125 and 20x15. Smaller images are enlarged the same way: 10x10
        /// becomes 20x20.
        /// </summary>
        private Size GetScaledSize(Size originalSize, int maxDimension) {
            int w = originalSize.Width;
            int h = originalSize.Height;
            float scale = ((float)maxDimension) / Math.Max(w, h);
            int newWidth = (int)(w * scale);
            int newHeight = (int)(h * scale);
            return new Size(newWidth, newHeight);
        }

        /// <summary>
        /// Disposing components also disposes the polling timer, which was created in that
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Its only lasting effect is the components container. SetupUI replaces the size and title
        /// set here.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "LicenceKeyForm";
        }
    }
}
