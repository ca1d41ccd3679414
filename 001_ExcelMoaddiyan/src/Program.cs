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

            Application.Run(new MainForm());
        }
    }
}
