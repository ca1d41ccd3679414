using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ExcelMoaddiyan
{
    public static class MoaddiyanSessionChecker
    {
        /// <summary>
        /// Puts the stored session's token on the client as its bearer Authorization header,
        /// before every request to the tax-invoice API.
        /// </summary>
        public static Task PrepareClientAsync(HttpClient httpClient)
        {
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", ExcelMoaddiyan.Properties.Settings.Default.Token);
            return Task.CompletedTask;
        }
    }
}
