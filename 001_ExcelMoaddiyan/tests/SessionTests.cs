/*
 * Checks both ends of a session against the locally started API. Starting the program through its
 * private Main leads from the login window to the main window with the seeded companies. Logging
 * out must end the session on the server and clear the stored user, token and session id; that
 * step runs in a separate AppDomain through LogOutDriver, which returns what it saw as strings.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ExcelMoaddiyan.Tests
{
    public class SessionTests : IClassFixture<TaxInvoiceApiStandIn>
    {
        readonly TaxInvoiceApiStandIn _api;

        public SessionTests(TaxInvoiceApiStandIn api)
        {
            _api = api;
        }

        [Fact]
        public void StartShowsTheLoginWindowThenTheMainWindowWithTheCompanies()
        {
            // Use empties the stored token, so Main opens the login window first; Main is private,
            // hence reflection.
            _api.Use();
            var main = typeof(MainForm).Assembly.GetType("ExcelMoaddiyan.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var program = Ui.Start(() => main.Invoke(null, null));

            var login = Ui.WaitForForm<LoginForm>();
            Ui.Invoke(login, () => Ui.Field<TextBox>(login, "txtUserName").Text = "demo");
            Ui.Invoke(login, () => Ui.Field<TextBox>(login, "txtPassword").Text = "wrong");
            // A wrong password must show the server's message and store no token.
            Ui.Begin(login, "btnLogin_Click", login, EventArgs.Empty);
            Assert.Contains("نام کاربری یا گذرواژه نادرست است.", Ui.Answer());
            Assert.Equal("", ExcelMoaddiyan.Properties.Settings.Default.Token);

            Ui.Invoke(login, () => Ui.Field<TextBox>(login, "txtPassword").Text = "demo1234");
            Ui.Begin(login, "btnLogin_Click", login, EventArgs.Empty);
            var form = Ui.WaitForForm<MainForm>();
            var mappings = Ui.Field<ComboBox>(form, "cmbMapping");
            Ui.WaitFor(() => Ui.Invoke(form, () => mappings.Items.Count > 0 ? mappings : null), "the mappings");
            var companies = Ui.Invoke(form, () => Ui.Field<ToolStripComboBox>(form, "cmbWorkspace").Items.Cast<object>().Select(c => c.ToString()).ToArray());
            Assert.Equal(new[] { "شرکت نمونهٔ البرز", "بازرگانی نمونهٔ زاگرس" }, companies);

            var settings = ExcelMoaddiyan.Properties.Settings.Default;
            // The stored token must be accepted, and the stored user JSON must carry the same
            // session id.
            Assert.Equal(HttpStatusCode.OK, _api.Get("api/workspace/ex?onlyActive=true&onlyOwned=false&onlyMember=false", settings.Token, out _));
            Assert.Contains(settings.SessionId.ToString(), settings.LoggenOnUserJson);
            form.Invoke(new Action(form.Close));
            // Closing the main window must let Main return, since its message loop exits when that
            // form closes.
            Assert.True(program.Wait(30000));
        }

        /// <summary>
        /// Application.Restart ends the log-out; in the test host it would start the test host
        /// again. The log-out runs in an AppDomain of its own, which has no entry assembly, so
        /// Restart refuses there with NotSupportedException and MainForm shows that message.
        /// The company list is given as cached, so the main window loads the mappings once and
        /// no load is still under way when the session ends.
        /// </summary>
        [Fact]
        public void LogOutAsksEndsTheSessionAndClearsTheStoredOne()
        {
            _api.Use();
            var user = _api.LogIn();
            _api.Get("api/workspace/ex?onlyActive=true&onlyOwned=false&onlyMember=false", user.Token, out var workspaces);
            // The new domain reuses this domain's setup so it can load the same assemblies. Its
            // settings object is its own, so the session and the company list are passed in as
            // arguments.
            var domain = AppDomain.CreateDomain("log-out", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The call goes through a proxy and runs in the other domain; only the string
                // array comes back.
                var driver = (LogOutDriver)domain.CreateInstanceAndUnwrap(typeof(LogOutDriver).Assembly.FullName, typeof(LogOutDriver).FullName);
                var seen = driver.LogOut(_api.ApiRoot, ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson, user.Token, user.SessionId, workspaces);

                Assert.Contains("آیا از خروج از حساب کاربری خود اطمینان دارید؟", seen[0]);
                Assert.Contains("'Restart' is not supported", seen[1]);
                Assert.Equal(new[] { "", "", Guid.Empty.ToString() }, seen.Skip(2));
                // The old token is refused afterwards, so the server itself ended the session.
                Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("api/workspace/ex?onlyActive=true&onlyOwned=false&onlyMember=false", user.Token, out _));
            }
            finally
            {
                // Unloading in finally removes the domain even when an assertion fails.
                AppDomain.Unload(domain);
            }
        }
    }

    public class LogOutDriver : MarshalByRefObject
    {
        /// <summary>
        /// Opens the main window on a stored session and clicks log-out, answering yes; returns
        /// the two messages shown and the stored user, token and session id afterwards.
        /// </summary>
        public string[] LogOut(string apiRoot, string userJson, string token, Guid sessionId, string workspacesJson)
        {
            var settings = ExcelMoaddiyan.Properties.Settings.Default;
            settings["ApiRoot"] = apiRoot;
            settings.LoggenOnUserJson = userJson;
            settings.Token = token;
            settings.SessionId = sessionId;
            settings.WorkspacesJson = workspacesJson;

            MainForm form = null;
            var window = Ui.Start(() => Application.Run(form = new MainForm()));
            Ui.WaitFor(() => form?.IsHandleCreated == true ? form : null, "the main window");
            var mappings = Ui.Field<ComboBox>(form, "cmbMapping");
            Ui.WaitFor(() => Ui.Invoke(form, () => mappings.Items.Count > 0 ? mappings : null), "the mappings");

            // The first box is the confirmation, answered Yes; the second reports the failed
            // restart.
            Ui.Begin(form, "btnLogout_Click", form, EventArgs.Empty);
            var question = Ui.Answer(DialogResult.Yes);
            var restart = Ui.Answer();
            form.Invoke(new Action(form.Close));
            window.Wait(30000);
            return new[] { question, restart, settings.LoggenOnUserJson, settings.Token, settings.SessionId.ToString() };
        }
    }
}
