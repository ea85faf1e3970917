// Stand-in for the maker's document service client (Vitrium.ppdf.Client), which is served
// nowhere: an HTTP client, with only the calls that asyncuploader makes, of the stand-in server in
// stubs/VitriumServer. Both speak JSON with the contracts of Vitrium.ppdf.Contracts.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vitrium.Auth.Contracts;
using Vitrium.ppdf.Contracts;
using Version = Vitrium.ppdf.Contracts.Version;

namespace Vitrium.ppdf.Client
{
    public class Client
    {
        public const string AccountTokenHeader = "X-Account-Token";
        public const string SessionTokenHeader = "X-Session-Token";

        private readonly HttpClient _http;

        /// <summary>
        /// The login goes to docsUrl too, so authUrl goes unused.
        /// </summary>
        public Client(string docsUrl, string authUrl)
        {
            _http = new HttpClient { BaseAddress = new Uri(docsUrl) };
        }

        public Task<LoginResult> PpdfLogin(Credentials credentials) => Send<LoginResult>(null, HttpMethod.Post, "login", Json(credentials));

        public Task<Folder> GetFolderById(RequestContext context, Guid folderId) => Send<Folder>(context, HttpMethod.Get, "folders/" + folderId);

        /// <summary>
        /// The id of the account's main folder
        /// </summary>
        public Task<Guid> GetFolderId(RequestContext context) => Send<Guid>(context, HttpMethod.Get, "folders/main");

        public Task<PagedContract<Policy>> GetPolicies(RequestContext context) => Send<PagedContract<Policy>>(context, HttpMethod.Get, "policies");

        public Task<PagedContract<Folder>> GetFolders(RequestContext context) => Send<PagedContract<Folder>>(context, HttpMethod.Get, "folders");

        /// <summary>
        /// Creates the folder under its ParentFolderId, or under the main folder when that is null.
        /// </summary>
        public Task<Folder> CreateFolder(RequestContext context, Folder folder) => Send<Folder>(context, HttpMethod.Post, "folders", Json(folder));

        /// <summary>
        /// Uploads the local file as a new document, or as the new content of the document with the
        /// same file name in that folder.
        /// </summary>
        public async Task<Version> UploadOrUpdatePDFTrueAsync(RequestContext context, string localPath, string fileName, Guid policyId, Guid folderId, string title)
        {
            using (var file = File.OpenRead(localPath))
            {
                return await Send<Version>(context, HttpMethod.Post, $"versions?fileName={Uri.EscapeDataString(fileName)}&policyId={policyId}&folderId={folderId}&title={Uri.EscapeDataString(title)}", new StreamContent(file));
            }
        }

        public Task<PagedContract<Version>> GetMostRecentVersionsByFolderId(RequestContext context, Guid folderId, Page page) => Send<PagedContract<Version>>(context, HttpMethod.Get, $"folders/{folderId}/versions?size={page.Size}&index={page.Index}");

        /// <summary>
        /// Copies a successful answer's body into the stream; any other answer but 401 is returned
        /// for the caller to read.
        /// </summary>
        public async Task<HttpResponseMessage> DownloadPdf(RequestContext context, string url, Stream stream)
        {
            var response = await SendAuthorized(context, HttpMethod.Get, url, null);
            if (response.IsSuccessStatusCode)
            {
                await response.Content.CopyToAsync(stream);
            }
            return response;
        }

        private static HttpContent Json(object value) => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// Sends the request with the session's tokens; a 401 answer throws
        /// UnauthorizedAccessException with the server's message.
        /// </summary>
        private async Task<HttpResponseMessage> SendAuthorized(RequestContext context, HttpMethod method, string url, HttpContent content)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            if (context != null)
            {
                request.Headers.Add(AccountTokenHeader, context.AccountToken.ToString());
                request.Headers.Add(SessionTokenHeader, context.SessionToken);
            }
            var response = await _http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(await response.Content.ReadAsStringAsync());
            }
            return response;
        }

        /// <summary>
        /// Any failure but a 401 throws HttpRequestException with the server's message.
        /// </summary>
        private async Task<T> Send<T>(RequestContext context, HttpMethod method, string url, HttpContent content = null)
        {
            using (var response = await SendAuthorized(context, method, url, content))
            {
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                }
                return JsonConvert.DeserializeObject<T>(body);
            }
        }
    }
}
