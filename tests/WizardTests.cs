/*
 * Tests navigation between the first wizard steps using the real forms: the agreement's content,
 * the tick box that gates Accept, moving to the licence key step and back, and the exit screen
 * reached by declining or closing the window. TestUi.Current is the top of Program's step stack,
 * so assertions on it show which step is active. None of these steps is expected to show a message
 * box.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using fenvaTia;
using Xunit;

namespace fenvaTia.Tests
{
    public class WizardTests
    {
        [Fact]
        public void StartOpensLicenceAgreementWithEmbeddedTextIconAndBanner()
        {
            LicenceAgreementForm form = TestUi.Begin(new LicenceAgreementForm());

            string expected;
            // The expected text is read from the same embedded resource the form uses, so the test
            // compares against the resource itself.
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("fenvaTia.Resources.galroTix_LicenseAgreement.txt"))
                expected = new StreamReader(stream).ReadToEnd();
            Assert.Equal("galroTix Installer Wizard - Licence Agreement", form.Text);
            Assert.Equal(expected, TestUi.Find<TextBox>(form).Text);
            Assert.NotNull(TestUi.Find<PictureBox>(form).Image);
            Assert.NotNull(form.Icon);
            Assert.Empty(TestUi.Messages);
        }

        [Fact]
        public void TickBoxGatesAcceptAndAcceptOpensLicenceKeyStepWhoseBackReturns()
        {
            LicenceAgreementForm agreement = TestUi.Begin(new LicenceAgreementForm());
            Button accept = TestUi.Button(agreement, "Accept");
            CheckBox agree = TestUi.Find<CheckBox>(agreement);

            // Back on the first step stays put.
            TestUi.Button(agreement, "Back").PerformClick();
            Assert.Same(agreement, TestUi.Current);
            Assert.False(accept.Enabled);
            // Accept follows the tick box both ways.
            agree.Checked = true;
            Assert.True(accept.Enabled);
            agree.Checked = false;
            Assert.False(accept.Enabled);

            agree.Checked = true;
            // Accept pushes the key step, which becomes current and visible; the agreement is
            // hidden but not closed.
            accept.PerformClick();
            LicenceKeyForm keyForm = Assert.IsType<LicenceKeyForm>(TestUi.Current);
            Assert.True(keyForm.Visible);
            Assert.False(agreement.Visible);

            // Back on the key step pops and disposes it and shows the agreement again.
            TestUi.Button(keyForm, "Back").PerformClick();
            Assert.Same(agreement, TestUi.Current);
            Assert.True(agreement.Visible);
            Assert.True(keyForm.IsDisposed);
            Assert.Empty(TestUi.Messages);
        }

        [Fact]
        public void DeclineAndWindowCloseOpenExitScreenWhoseBackReturnsAndExitLeaves()
        {
            LicenceAgreementForm agreement = TestUi.Begin(new LicenceAgreementForm());

            // Closing the window opens the exit screen with a reason label. The agreement is kept
            // undisposed, so Back can return to it.
            agreement.Close();
            ExitForm exit = Assert.IsType<ExitForm>(TestUi.Current);
            Assert.True(TestUi.HasLabel(exit, "User closed the installer."));
            Assert.False(agreement.IsDisposed);
            TestUi.Button(exit, "Back").PerformClick();
            Assert.Same(agreement, TestUi.Current);
            Assert.True(agreement.Visible);

            TestUi.Button(agreement, "Decline").PerformClick();
            exit = Assert.IsType<ExitForm>(TestUi.Current);
            Assert.True(TestUi.HasLabel(exit, "User declined the licence agreement."));
            // IsExiting becomes true only when Exit is pressed, not when the exit screen opens.
            Assert.False(Program.IsExiting);
            TestUi.Button(exit, "Exit").PerformClick();
            Assert.True(Program.IsExiting);
        }
    }
}
