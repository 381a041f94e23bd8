/*
 * Tests the licence key step of the installer wizard through its real controls: key entry
 * formatting, the server status indicator, and activation against a loopback TestServer whose
 * handler each test supplies. Each test starts from TestUi.Begin, which resets the step stack and
 * the recorded message list, so TestUi.Messages only holds boxes from the current test. Activation
 * finishes asynchronously, so tests click Next and then pump the message loop until a message box
 * is recorded or the next step appears. The server records the request bodies, and the tests parse
 * them as JSON to check what the installer sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using fenvaTia;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace fenvaTia.Tests
{
    public class LicenceKeyTests
    {
        /// <summary>
        /// Starts a fresh key step and sets the box's text directly to an undashed 25-character
        /// key, the length the first test shows Next needs.
        /// </summary>
        private static LicenceKeyForm BeginWithKey()
        {
            LicenceKeyForm form = TestUi.Begin(new LicenceKeyForm());
            TestUi.Field<TextBox>(form, "licenceKeyTextBox").Text = "ABCDE12345FGHIJ67890KLMNO";
            return form;
        }

        /// <summary>
        /// Counts the messages already recorded before clicking, so the wait ends on a new message
        /// box and not an old one; the test fails if none appears within Pump's default ten
        /// seconds.
        /// </summary>
        private static void PressNextAndWaitForMessage(LicenceKeyForm form)
        {
            int shown = TestUi.Messages.Count;
            TestUi.Button(form, "Next").PerformClick();
            Assert.True(TestUi.Pump(() => TestUi.Messages.Count > shown));
        }

        /// <summary>
        /// Each recorded request is "path body"; cutting at the first space leaves the JSON the
        /// installer posted in request number index.
        /// </summary>
        private static JObject Posted(TestServer server, int index) =>
            JObject.Parse(server.Requests[index].Substring(server.Requests[index].IndexOf(' ') + 1));

        [Fact]
        public void TypedAndPastedKeysAreCleanedDashedAndCappedAndNextNeedsAFullKey()
        {
            LicenceKeyForm form = TestUi.Begin(new LicenceKeyForm());
            TextBox box = TestUi.Field<TextBox>(form, "licenceKeyTextBox");
            Button next = TestUi.Button(form, "Next");

            // Assigning SelectedText one character at a time inserts each one as if typed; 24
            // characters make four groups of five plus "KLMN", so Next stays disabled.
            foreach (char c in "abcde12345fghij67890klmn")
                box.SelectedText = c.ToString();
            Assert.Equal("ABCDE-12345-FGHIJ-67890-KLMN", box.Text);
            Assert.False(next.Enabled);
            // After "o" the key reaches 25 characters; "x" and "y" are dropped, which shows the
            // length cap.
            foreach (char c in "oxy")
                box.SelectedText = c.ToString();
            Assert.Equal("ABCDE-12345-FGHIJ-67890-KLMNO", box.Text);
            Assert.True(next.Enabled);

            box.Text = "";
            Assert.False(next.Enabled);
            // The clipboard text has spaces, dashes, lowercase letters and a trailing "extra";
            // only the first 25 letters and digits survive, uppercased and regrouped in fives.
            Clipboard.SetText(" zyxwv-98765 utsrq 43210-ponml-extra ");
            // OnKeyDown is protected, so reflection raises Ctrl+V on the box directly; the paste
            // is handled on key-down.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Control | Keys.V) });
            Assert.Equal("ZYXWV-98765-UTSRQ-43210-PONML", box.Text);
            Assert.True(next.Enabled);
        }

        [Fact]
        public void ServerStatusFollowsTheHealthCall()
        {
            // Requests other than /health get 404, but TestServer answers /health itself with 200,
            // so only the health call affects the status.
            using (TestServer server = new TestServer((context, body) => TestServer.Reply(context, 404, "")))
            {
                LicenceKeyForm form = TestUi.Begin(new LicenceKeyForm());
                Label status = TestUi.Field<Label>(form, "statusLabel");

                // The label is set when the health call returns, so the test pumps until the text
                // changes and does not check it at once.
                Assert.True(TestUi.Pump(() => status.Text == "Server connection available."));
                Assert.Equal(Color.Green, status.ForeColor);

                // Closing the listener early makes the next health call fail. The label turns red,
                // and the status picture gets its tooltip.
                server.Dispose();
                Assert.True(TestUi.Pump(() => status.Text == "No connection to server detected."));
                Assert.Equal(Color.Red, status.ForeColor);
                Assert.StartsWith("No server connection detected.",
                    TestUi.Field<ToolTip>(form, "statusToolTip").GetToolTip(TestUi.Field<PictureBox>(form, "statusPictureBox")));
            }
        }

        [Fact]
        public void RefusedActivationShowsTheMessageAndContextKeyOfItsStatus()
        {
            // Each row is status code, response body, expected message and expected error code.
            // For 400, 403 and 429 the server's own "error" text is shown. An HTML-looking error,
            // an empty body, a 201-character error or a non-JSON body gets the fixed text for its
            // status instead, and 404 gets the general ACTIVATION_FAILED text.
            var cases = new[]
            {
                (400, "{\"error\": \"Key format rejected.\"}", "Key format rejected.", "LICENCE_KEY_INVALID"),
                (422, "{\"error\": \"<b>Unprocessable</b>\"}", "That licence key could not be verified. Check the key then try again.", "LICENCE_KEY_INVALID"),
                (401, "", "This licence key cannot be activated. Contact your administrator.", "AUTH_FAILED"),
                (403, "{\"error\": \"Licence revoked.\"}", "Licence revoked.", "AUTH_FAILED"),
                (409, "{\"error\": \"" + new string('x', 201) + "\"}", "This licence key appears to be in use already. Support can help move the activation to this device.", "ACTIVATION_CONFLICT"),
                (429, "{\"error\": \"Slow down.\"}", "Slow down.", "RATE_LIMITED"),
                (503, "Service Unavailable", "The activation service is currently unavailable. Try again later.", "SERVER_ERROR"),
                (404, "", "Activation could not be completed. Check your connection then try again.", "ACTIVATION_FAILED")
            };
            // Declared outside the handler, so the lambda running on the server thread reads the
            // row of the current loop iteration.
            int current = 0;
            using (TestServer server = new TestServer((context, body) => TestServer.Reply(context, cases[current].Item1, cases[current].Item2)))
            {
                for (current = 0; current < cases.Length; current++)
                {
                    LicenceKeyForm form = BeginWithKey();
                    PressNextAndWaitForMessage(form);

                    // Begin clears Messages for each row, so exactly one box is expected, recorded
                    // as title and text joined by "|".
                    Assert.Equal($"Activation Failed|{cases[current].Item3}\n\nError code: {cases[current].Item4}", TestUi.Messages.Single());
                    Assert.Same(form, TestUi.Current);
                    // The wizard stays on the key step, and Next is enabled again once the failed
                    // attempt ends.
                    Assert.True(TestUi.Pump(() => TestUi.Button(form, "Next").Enabled));
                }
            }
        }

        [Fact]
        public void AcceptedActivationOpensInstallLocationWithWhatTheServerSent()
        {
            // The activation result comes back in response headers; lists and maps are
            // JSON-serialized.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "X-Remaining-Activations", "3" },
                { "X-Total-Activations", "5" },
                { "X-Product-Name", "ACAD-NET8" },
                { "X-Business-Name", "Acme Surveying" },
                { "X-Packages", JsonConvert.SerializeObject(new[] { "Roads", "Drainage" }) },
                { "X-AddOns", JsonConvert.SerializeObject(new[] { "Survey Tools" }) },
                { "X-Software-Bytes", "1024" },
                { "X-Package-Bytes", JsonConvert.SerializeObject(new Dictionary<string, long> { { "Roads", 1024 } }) },
                { "X-Software-Id", Guid.NewGuid().ToString() },
                { "X-Package-IdMap", JsonConvert.SerializeObject(new Dictionary<string, Guid> { { "Roads", Guid.NewGuid() } }) }
            };
            using (TestServer server = new TestServer((context, body) =>
            {
                foreach (KeyValuePair<string, string> header in headers)
                    context.Response.AddHeader(header.Key, "[{".Contains(header.Value[0]) ? Uri.EscapeDataString(header.Value) : header.Value);
                // The 200 response body is a zip holding one licence file.
                TestServer.Reply(context, 200, TestUi.Zip("licence/galroTix.lic"));
            }))
            {
                LicenceKeyForm form = BeginWithKey();
                TestUi.Button(form, "Next").PerformClick();

                Assert.True(TestUi.Pump(() => TestUi.Current is InstallLocationForm));
                InstallLocationForm location = (InstallLocationForm)TestUi.Current;
                Assert.Equal("galroTix Installer Wizard - Choose AutoCAD Location", location.Text);
                // Remaining and total activations come from the two headers, so the label reads
                // "3/5".
                Assert.True(TestUi.HasLabel(location, "Business: Acme Surveying\nActivations remaining: 3/5"));
                // 1024 software bytes plus 1024 bytes for Roads make 2048 bytes, which is 2.00 KB;
                // Drainage has no entry in the size map.
                Assert.True(TestUi.HasLabel(location, "Space required: 2.00 KB"));
                // Packages and add-ons appear under bracketed heading items, in header order.
                Assert.Equal(new[] { "[Packages]", "Roads", "Drainage", "[AddOns]", "Survey Tools" },
                    TestUi.Field<HeaderCheckedListBox>(location, "filesCheckListBox").Items.Cast<string>());
                Assert.Equal("/api/licences/activate", server.Requests.Single().Split(' ')[0]);
                // The posted key has no dashes.
                Assert.Equal("ABCDE12345FGHIJ67890KLMNO", (string)Posted(server, 0)["licenceKey"]);
                Assert.Empty(TestUi.Messages);
            }
        }

        [Fact]
        public void DeviceIdsAreStableFromTheRegistryAndMissingOnesStopActivation()
        {
            // Every activation is refused with 403, so the form stays on the key step and can be
            // tried again.
            using (TestServer server = new TestServer((context, body) => TestServer.Reply(context, 403, "{\"error\": \"Refused.\"}")))
            {
                LicenceKeyForm form = BeginWithKey();
                PressNextAndWaitForMessage(form);
                // Next is disabled while an attempt runs, so the second press waits until it is
                // enabled again.
                Assert.True(TestUi.Pump(() => TestUi.Button(form, "Next").Enabled));
                PressNextAndWaitForMessage(form);

                JObject first = Posted(server, 0), second = Posted(server, 1);
                // Both hardware IDs are 64 lowercase hex characters. They differ from each other
                // but stay the same across attempts.
                Assert.Matches("^[0-9a-f]{64}$", (string)first["cpuId"]);
                Assert.Matches("^[0-9a-f]{64}$", (string)first["moboId"]);
                Assert.NotEqual((string)first["cpuId"], (string)first["moboId"]);
                Assert.Equal((string)first["cpuId"], (string)second["cpuId"]);
                Assert.Equal((string)first["moboId"], (string)second["moboId"]);
                Assert.Equal("A3E5C7D9-1B2F-4A6C-8E0D-5F7A9B1C3D2E", (string)first["pcId"]);

                // Opened writable so the two values can be deleted; TestUi points the registry at
                // a per-run copy, so the files under stubs are left unchanged.
                using (RegistryKey cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", true))
                using (RegistryKey sqmClient = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SQMClient", true))
                {
                    // The old values are kept so the finally block can put them back.
                    object machineGuid = cryptography.GetValue("MachineGuid"), machineId = sqmClient.GetValue("MachineId");
                    cryptography.DeleteValue("MachineGuid");
                    sqmClient.DeleteValue("MachineId");
                    try
                    {
                        Assert.True(TestUi.Pump(() => TestUi.Button(form, "Next").Enabled));
                        PressNextAndWaitForMessage(form);
                        Assert.Equal("Activation Error|We could not read required device information needed for activation. Try running the installer as Administrator.\n\nError code: DEVICE_INFO_READ_FAILED",
                            TestUi.Messages.Last());
                        // The count stays at two, because the missing device values stop
                        // activation before anything is posted.
                        Assert.Equal(2, server.Requests.Count);
                    }
                    finally
                    {
                        // The values are restored even if an assertion fails, because later tests
                        // in the run post device IDs from the same registry.
                        cryptography.SetValue("MachineGuid", machineGuid);
                        sqmClient.SetValue("MachineId", machineId);
                    }
                }
            }
        }
    }
}
