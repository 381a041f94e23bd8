/*
 * Runs the installing step end to end against a local TestServer that returns one zip per file id.
 * InstallThroughNext takes the location step through Next with Roads and Drainage ticked and the
 * add-on unticked, so three downloads are expected. Serve can refuse one id to exercise the
 * failure path. Both tests check the files written under the host folder and the messages TestUi
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using fenvaTia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace fenvaTia.Tests
{
    public class InstallingTests
    {
        /// <summary>
        /// New ids are made on each run. Serve maps them back to their zips.
        /// </summary>
        private static readonly Guid SoftwareId = Guid.NewGuid();
        private static readonly Guid RoadsId = Guid.NewGuid();
        private static readonly Guid DrainageId = Guid.NewGuid();
        private static readonly Guid SurveyToolsId = Guid.NewGuid();

        /// <summary>
        /// Serves each id's zip, or a 404 with the server's error text; starts the Install
        /// Location step on an AutoCAD 2025 stand-in, unticks the add-on and presses Next.
        /// </summary>
        private static string InstallThroughNext(TestServer server, out InstallingForm installing)
        {
            InstallLocationTests.UseLocalAppData();
            // The package key ROADS differs in case from the listed Roads, so the download only
            // happens if the lookup ignores case.
            InstallLocationForm form = TestUi.Begin(InstallLocationTests.NewForm("ACAD", softwareId: SoftwareId,
                packageIds: new Dictionary<string, Guid> { { "ROADS", RoadsId }, { "Drainage", DrainageId } },
                addOnIds: new Dictionary<string, Guid> { { "Survey Tools", SurveyToolsId } },
                licenceZip: TestUi.Zip("licence/galroTix.lic")));
            string host = InstallLocationTests.HostFolder("AutoCAD 2025", "acad.exe");
            // This is an existing file that the software zip must replace.
            File.WriteAllText(Path.Combine(host, "galroTix.dll"), "an older version");
            TestUi.Field<TextBox>(form, "installPathTextBox").Text = host;
            CheckedListBox list = TestUi.Field<HeaderCheckedListBox>(form, "filesCheckListBox");
            // With the add-on unticked, only the software and the two packages are downloaded.
            list.SetItemChecked(list.Items.IndexOf("Survey Tools"), false);

            TestUi.Button(form, "Next").PerformClick();
            installing = Assert.IsType<InstallingForm>(TestUi.Current);
            return host;
        }

        private static TestServer Serve(Guid missing)
        {
            Dictionary<Guid, byte[]> zips = new Dictionary<Guid, byte[]>
            {
                { SoftwareId, TestUi.Zip("galroTix.dll", "bin/galroTix.Core.dll") },
                { RoadsId, TestUi.Zip("packages/Roads.pkg") },
                { DrainageId, TestUi.Zip("packages/Drainage.pkg") },
                { SurveyToolsId, TestUi.Zip("addons/SurveyTools.dll") }
            };
            return new TestServer((context, body) =>
            {
                // The body is the JSON that DownloadAsync sends. Only fileId picks the reply.
                Guid fileId = JObject.Parse(body)["fileId"].ToObject<Guid>();
                // Passing Guid.Empty as missing refuses nothing, because none of the served ids is
                // empty.
                if (context.Request.Url.AbsolutePath == "/api/licences/download" && fileId != missing)
                    TestServer.Reply(context, 200, zips[fileId]);
                else
                    TestServer.Reply(context, 404, "{\"error\": \"No download was found for that file id.\"}");
            });
        }

        [Fact]
        public void NextDownloadsTheSoftwareAndChosenItemsWithTheLicenceAndEndsOnFinish()
        {
            using (TestServer server = Serve(Guid.Empty))
            {
                string host = InstallThroughNext(server, out InstallingForm installing);

                Assert.True(TestUi.Pump(() => TestUi.Current is ExitForm));
                Assert.Empty(TestUi.Messages);
                string target = host;
                foreach (string file in new[] { "galroTix.dll", "bin/galroTix.Core.dll", "packages/Roads.pkg", "packages/Drainage.pkg", "licence/galroTix.lic" })
                    Assert.True(File.Exists(Path.Combine(target, file)), file);
                // The file now holds the zip entry's content instead of the older text.
                Assert.Equal("galroTix.dll", File.ReadAllText(Path.Combine(target, "galroTix.dll")));
                Assert.False(File.Exists(Path.Combine(target, "addons/SurveyTools.dll")));
                // The software plus two packages gives three requests. The licence is unpacked
                // locally without a request.
                Assert.Equal(3, server.Requests.Count);
                // Each recorded request has the JSON body after its first space.
                JObject first = JObject.Parse(server.Requests[0].Substring(server.Requests[0].IndexOf(' ') + 1));
                Assert.Equal("ABCDE12345FGHIJ67890KLMNO", (string)first["licenceKey"]);
                Assert.Equal(SoftwareId, first["fileId"].ToObject<Guid>());

                ExitForm finish = (ExitForm)TestUi.Current;
                Assert.True(TestUi.HasLabel(finish, $"galroTix was installed to {target}."));
                TestUi.Button(finish, "Finish").PerformClick();
                Assert.True(Program.IsExiting);
            }
        }

        [Fact]
        public void RefusedDownloadStopsTheInstallAndReportsIt()
        {
            using (TestServer server = Serve(DrainageId))
            {
                string host = InstallThroughNext(server, out InstallingForm installing);

                Assert.True(TestUi.Pump(() => TestUi.Messages.Count > 0));
                // The server's short JSON error text is shown in place of the fallback message.
                Assert.Equal("Download Failed|No download was found for that file id.\n\nError code: DOWNLOAD_FAILED", TestUi.Messages.Single());
                // Pump waits because the buttons are enabled only after the message box returns.
                Assert.True(TestUi.Pump(() => TestUi.Button(installing, "Back").Enabled));
                Assert.True(TestUi.Button(installing, "Cancel").Enabled);
                Assert.Same(installing, TestUi.Current);
                // Roads was installed before the Drainage refusal and stays in place, while the
                // licence step is never reached.
                Assert.True(File.Exists(Path.Combine(host, "packages/Roads.pkg")));
                Assert.False(File.Exists(Path.Combine(host, "licence/galroTix.lic")));
            }
        }
    }
}
