using System;
using System.Windows.Forms;

namespace ExcelMoaddiyan
{
    internal static class Program
    {
        /// <summary>
        /// Without a stored session the login window comes first, and closing it without logging
        /// in ends the program; then the main window runs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (string.IsNullOrEmpty(ExcelMoaddiyan.Properties.Settings.Default.Token))
            {
                using (var loginForm = new LoginForm())
                {
                    if (loginForm.ShowDialog() != DialogResult.OK)
                        return;
                }
            }

            // Mono leaves a form run by Application.Run(form) deaf to input for good once it
            // turned itself off while loading, as MainForm does; shown on its own, it is not.
            var mainForm = new MainForm();
            mainForm.FormClosed += (sender, e) => Application.ExitThread();
            mainForm.Show();
            Application.Run();
        }
    }
}
