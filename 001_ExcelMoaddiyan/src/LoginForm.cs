/*
 * Sends the typed user name and password to the configured API's login endpoint. On an OK reply it
 * saves the returned user JSON, its token and its session id in the settings, then closes the
 * dialog with OK, which is the result Program waits for before it opens the main window. Any
 * failure leaves the dialog open and shows a message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using RSecurityBackend.Models.Auth.ViewModels;

namespace ExcelMoaddiyan
{
    public partial class LoginForm : Form
    {
        public LoginForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Posts the user name and password to the API; on success stores the user JSON, token
        /// and session id and closes with OK, otherwise shows the server's message.
        /// </summary>
        private async void btnLogin_Click(object sender, EventArgs e)
        {
            // The form is turned off and the cursor set to wait before the request, so a second
            // click cannot send a second login; DoEvents processes the pending messages before the
            // await starts.
            Enabled = false;
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var content = JsonConvert.SerializeObject(new { username = txtUserName.Text, password = txtPassword.Text });
                    // ApiRoot is joined to the path directly, so it must end with a slash.
                    var response = await httpClient.PostAsync($"{ExcelMoaddiyan.Properties.Settings.Default.ApiRoot}api/users/login",
                        new StringContent(content, UTF8Encoding.UTF8, "application/json"));
                    Cursor = Cursors.Default;
                    Enabled = true;

                    // Any status but OK is read as a JSON string body and shown as it is, and the
                    // stored session stays as it was.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox.Show(JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()));
                        return;
                    }

                    var result = await response.Content.ReadAsStringAsync();
                    var loggedOnUser = JsonConvert.DeserializeObject<LoggedOnUserModel>(result);

                    ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson = result;
                    ExcelMoaddiyan.Properties.Settings.Default.Token = loggedOnUser.Token;
                    ExcelMoaddiyan.Properties.Settings.Default.SessionId = loggedOnUser.SessionId;
                    ExcelMoaddiyan.Properties.Settings.Default.Save();

                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception exp)
            {
                Cursor = Cursors.Default;
                Enabled = true;

                MessageBox.Show(exp.ToString());
            }
        }
    }
}
