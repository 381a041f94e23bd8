/*
 * xUnit tests for the install location step, driven through the TestUi helpers. Each test
 * redirects the per-user data folder, builds the form with NewForm, and sets the path text box as
 * the Browse dialog would. It then checks the status, version and space labels, the Next button,
 * and the step TestUi reports as current. NewForm, UseLocalAppData and HostFolder are public
 * because InstallingTests reuses them to reach the installing step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using fenvaTia;
using Xunit;

namespace fenvaTia.Tests
{
    public class InstallLocationTests
    {
        /// <summary>
        /// The package list holds " Roads ", a second "roads" and an empty name. The list test
        /// expects only Roads and Drainage, so the form must trim the names and drop blanks and
        /// case duplicates.
        /// </summary>
        public static InstallLocationForm NewForm(string softwareName, string businessName = "Acme Surveying", int remaining = 3, int total = 5,
            Guid softwareId = default, Dictionary<string, Guid> packageIds = null, Dictionary<string, Guid> addOnIds = null, byte[] licenceZip = null)
        {
            return new InstallLocationForm(
                softwareName, remaining, total, businessName,
                new List<string> { " Roads ", "Drainage", "roads", "" },
                new List<string> { "Survey Tools" },
                licenceZip ?? new byte[0],
                1024,
                new Dictionary<string, long> { { "Roads", 2048 }, { "Drainage", 512 } },
                new Dictionary<string, long> { { "Survey Tools", 1024 * 1024 } },
                softwareId,
                packageIds ?? new Dictionary<string, Guid>(),
                addOnIds ?? new Dictionary<string, Guid>(),
                "ABCDE12345FGHIJ67890KLMNO", "cpu", "mobo", "pc");
        }

        /// <summary>Points LocalAppData at a fresh folder and returns it.</summary>
        public static string UseLocalAppData()
        {
            string localAppData = TestUi.TempFolder("local");
            // The variable is set for the whole process, so each test calls this first to start
            // from an empty folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", localAppData);
            return localAppData;
        }

        public static string HostFolder(string name, string exe)
        {
            string folder = TestUi.TempFolder(name);
            // An empty file with the host executable's name is enough for the folder to count as a
            // host.
            File.WriteAllBytes(Path.Combine(folder, exe), new byte[0]);
            return folder;
        }

        private static void Choose(InstallLocationForm form, string folder)
        {
            // The Browse dialog sets the box's text.
            TestUi.Field<TextBox>(form, "installPathTextBox").Text = folder;
        }

        private static string Status(InstallLocationForm form) => TestUi.Field<Label>(form, "statusLabel").Text;

        [Fact]
        public void AutoCadFolderIsDetectedAndNextHandsTheProfileFolderToInstalling()
        {
            // The port is free and nothing listens on it, so the install that starts after Next
            // cannot connect.
            Environment.SetEnvironmentVariable("LICENCE_SERVER_BASEURL", "http://127.0.0.1:" + TestUi.FreePort());
            string localAppData = UseLocalAppData();
            Directory.CreateDirectory(Path.Combine(localAppData, "Autodesk", "AutoCAD 2025", "R25.0"));
            // There are two profile folders, and the test expects the form to pick the later one,
            // R25.1.
            Directory.CreateDirectory(Path.Combine(localAppData, "Autodesk", "AutoCAD 2025", "R25.1"));
            InstallLocationForm form = TestUi.Begin(NewForm("ACAD-NET8", softwareId: Guid.NewGuid()));
            Assert.Equal("galroTix Installer Wizard - Choose AutoCAD Location", form.Text);

            Choose(form, HostFolder("AutoCAD 2025", "acad.exe"));

            Assert.Equal("Installation folder is valid.", Status(form));
            Assert.Equal(System.Drawing.Color.Green, TestUi.Field<Label>(form, "statusLabel").ForeColor);
            Assert.Equal("Detected AutoCAD version: 2025 (R25.1)", TestUi.Field<Label>(form, "versionLabel").Text);
            TestUi.Button(form, "Next").PerformClick();
            InstallingForm installing = Assert.IsType<InstallingForm>(TestUi.Current);
            // With this software name, the target is the newest profile's enu folder rather than
            // the host folder, and Next creates it.
            string target = Path.Combine(localAppData, "Autodesk", "AutoCAD 2025", "R25.1", "enu");
            Assert.True(TestUi.HasLabel(installing, "Installing to: " + target));
            Assert.True(Directory.Exists(target));
            // Nothing listens on the server port, so the install stops with its own message.
            Assert.True(TestUi.Pump(() => TestUi.Messages.Count > 0));
            Assert.EndsWith("Error code: SERVER_UNREACHABLE", TestUi.Messages.Single());
        }

        [Fact]
        public void RefusedFoldersBlockNext()
        {
            UseLocalAppData();
            InstallLocationForm form = TestUi.Begin(NewForm("ACAD"));
            Button next = TestUi.Button(form, "Next");

            Choose(form, HostFolder("AutoCAD 2024", "acad.exe"));
            // A host folder named for a year before 2025 is refused, and Next stays disabled.
            Assert.Equal("AutoCAD 2024 not supported. Requires 2025+.", Status(form));
            Assert.False(next.Enabled);

            // This folder has the right year in its name but no executable.
            Choose(form, TestUi.TempFolder("AutoCAD 2025"));
            Assert.Equal("No AutoCAD installation detected in the selected folder.", Status(form));

            // This path does not exist.
            Choose(form, Path.Combine(TestUi.TempFolder(), "missing"));
            Assert.Equal("Invalid directory selected.", Status(form));
            Assert.False(next.Enabled);

            // The handler is called directly because the button is disabled. It must still refuse
            // and stay on this step.
            TestUi.Call(form, "NextButton_Click", next, EventArgs.Empty);
            Assert.Same(form, TestUi.Current);
            // TestUi records each message as title|text.
            Assert.Contains("Validation Error|Please select a valid installation folder.", TestUi.Messages.Single());
            Assert.Contains("INSTALL_PATH_INVALID", TestUi.Messages.Single());
        }

        [Fact]
        public void BricsCadVersionRuleAndProfileFolder()
        {
            string localAppData = UseLocalAppData();
            Directory.CreateDirectory(Path.Combine(localAppData, "Bricsys", "BricsCAD", "V26x64", "de_DE"));
            InstallLocationForm form = TestUi.Begin(NewForm("BCAD"));

            // The V25 folder name is read as the year 2025 and refused.
            Choose(form, HostFolder("BricsCAD V25", "bricscad.exe"));
            Assert.Equal("BricsCAD 2025 not supported. Requires 2026+.", Status(form));

            Choose(form, HostFolder("BricsCAD V26", "bricscad.exe"));
            Assert.Equal("Installation folder is valid.", Status(form));
            Assert.Equal("Detected BricsCAD version: 2026", TestUi.Field<Label>(form, "versionLabel").Text);
            // The profile folder whose name matches version 26 becomes the install target, instead
            // of the host folder.
            Assert.Equal(Path.Combine(localAppData, "Bricsys", "BricsCAD", "V26x64", "de_DE"), TestUi.Field<string>(form, "_targetBasePath"));
        }

        [Fact]
        public void ListShowsHeadersAndTickedItemsAndSpaceFollowsTheTicks()
        {
            UseLocalAppData();
            InstallLocationForm form = TestUi.Begin(NewForm("ACAD"));
            CheckedListBox list = TestUi.Field<HeaderCheckedListBox>(form, "filesCheckListBox");
            Label space = TestUi.Field<Label>(form, "spaceLabel");

            // The header rows come from the form. The padded, duplicate and empty package names do
            // not appear.
            Assert.Equal(new[] { "[Packages]", "Roads", "Drainage", "[AddOns]", "Survey Tools" }, list.Items.Cast<string>());
            // Every real item starts ticked. The headers at 0 and 3 do not.
            Assert.Equal(new[] { 1, 2, 4 }, list.CheckedIndices.Cast<int>());
            Assert.True(TestUi.HasLabel(form, "Business: Acme Surveying\nActivations remaining: 3/5"));
            // 1024 + 2048 + 512 + 1048576 = 1052160 bytes, which is about 1.0034 MB and shows with
            // two decimals as 1.00 MB.
            Assert.Equal("Space required: 1.00 MB", space.Text);

            list.SetItemChecked(4, false);
            // Unticking the add-on leaves 1024 + 2048 + 512 = 3584 bytes, which is 3.50 KB. Pump
            // waits because the label is updated after the check changes.
            Assert.True(TestUi.Pump(() => space.Text == "Space required: 3.50 KB"));
            list.SetItemChecked(0, true);
            // This pumps for 100 ms with no condition, so any delayed untick of the header has run
            // before the assertion.
            TestUi.Pump(() => false, 100);
            Assert.False(list.GetItemChecked(0));

            // A blank business name and zero counts show "Unknown" and the infinity sign.
            InstallLocationForm blank = TestUi.Begin(NewForm("ACAD", " ", 0, 0));
            Assert.True(TestUi.HasLabel(blank, "Business: Unknown\nActivations remaining: ∞"));
        }
    }
}
