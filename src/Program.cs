using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace fenvaTia
{
    /// <summary>
    /// Starts the wizard and moves between its steps. The steps passed through are kept in order,
    /// so Back returns to the step before.
    /// </summary>
    public static class Program
    {
        private static readonly Stack<Form> _steps = new Stack<Form>();

        /// <summary>
        /// Set once the user has chosen to leave, so that every step lets its window close.
        /// </summary>
        public static bool IsExiting { get; set; }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LicenceAgreementForm firstStep = new LicenceAgreementForm();
            _steps.Push(firstStep);
            Application.Run(firstStep);
        }

        public static void GoToNextForm(Form form)
        {
            if (_steps.Count > 0)
                _steps.Peek().Hide();
            _steps.Push(form);
            form.Show();
        }

        public static void GoToPreviousForm()
        {
            // The first step has nothing before it.
            if (_steps.Count < 2)
                return;

            // Dispose closes the window without raising FormClosing, so the step does not take
            // this for the user closing the installer.
            Form current = _steps.Pop();
            current.Hide();
            current.Dispose();
            _steps.Peek().Show();
        }

        public static void ShowExitForm(string reason, bool success)
        {
            GoToNextForm(new ExitForm(reason, success));
        }
    }
}
