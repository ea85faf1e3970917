// Stand-in for the protected-PDF document service that asyncuploader uploads to, which can't be
// had here. It serves one account, read from account.json beside it, and keeps its sessions,
// folders and documents in memory while it runs, speaking the JSON of stubs/Vitrium over HTTP.
// It does no DRM: the protected PDF is the uploaded file, processed once the account's processing
// time has passed since its upload.
// Start: mono VitriumServer.exe [url], by default http://localhost:5080/ (the url ends with '/').
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vitrium.Auth.Contracts;
using Vitrium.ppdf.Client;
using Vitrium.ppdf.Contracts;
using Version = Vitrium.ppdf.Contracts.Version;

namespace VitriumServer
{
    public class Account
    {
        public Guid AccountId { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public Guid MainFolderId { get; set; }
        public string MainFolderName { get; set; }
        public List<Policy> Policies { get; set; }
        public TimeSpan SessionLifetime { get; set; }
        public TimeSpan ProcessingTime { get; set; }
    }

    public class Server
    {
        private class StoredDocument
        {
            public Guid FolderId;
            public Version Version;
            public byte[] Content;
        }

        private readonly Account _account;
        private readonly string _url;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _sessionExpiries = new Dictionary<string, DateTime>();
        private readonly Dictionary<Guid, Folder> _folders = new Dictionary<Guid, Folder>();
        private readonly List<StoredDocument> _documents = new List<StoredDocument>();

        public Server(Account account, string url)
        {
            _account = account;
            _url = url;
            _folders[account.MainFolderId] = new Folder { Id = account.MainFolderId, Name = account.MainFolderName, FolderIdPath = account.MainFolderId.ToString() };
            _listener.Prefixes.Add(url);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Stop() => _listener.Close();

        /// <summary>
        /// Answers one request at a time, so the state needs no locks.
        /// </summary>
        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped
                    return;
                }
                try
                {
                    var (status, body) = Handle(context.Request);
                    Reply(context.Response, status, body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: " + ex);
                    context.Response.Abort();
                }
            }
        }

        private (int, object) Handle(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Trim('/').Split('/');
            var route = request.HttpMethod + " " + string.Join("/", segments.Select((s, i) => i == 1 && s != "main" ? "{id}" : s));
            var id = segments.Length > 1 ? segments[1] : null;
            Guid.TryParse(id, out var guid);

            if (route == "POST login")
            {
                return Login(Read<Credentials>(request));
            }
            if (request.Headers[Client.AccountTokenHeader] != _account.AccountId.ToString()
                || !_sessionExpiries.TryGetValue(request.Headers[Client.SessionTokenHeader] ?? "", out var expiry) || expiry < DateTime.UtcNow)
            {
                return (401, "The session is missing, of another account, or has expired.");
            }
            switch (route)
            {
                case "GET folders":
                    return (200, new PagedContract<Folder> { Results = _folders.Values.ToList(), TotalRecords = _folders.Count });
                case "GET folders/main":
                    return (200, _account.MainFolderId);
                case "GET folders/{id}":
                    return _folders.TryGetValue(guid, out var folder) ? (200, (object)folder) : (404, $"Folder {id} not found.");
                case "POST folders":
                    return CreateFolder(Read<Folder>(request));
                case "GET folders/{id}/versions":
                    return ListVersions(guid, request.QueryString);
                case "GET policies":
                    return (200, new PagedContract<Policy> { Results = _account.Policies, TotalRecords = _account.Policies.Count });
                case "POST versions":
                    return UploadOrUpdate(request);
                case "GET download/{id}":
                    return Download(_documents.FirstOrDefault(d => d.Version.Id == guid));
                case "GET view/{id}":
                    return Download(_documents.FirstOrDefault(d => d.Version.DocCode == id));
                default:
                    return (404, "No such call: " + route);
            }
        }

        private (int, object) Login(Credentials credentials)
        {
            if (credentials?.Login != _account.Login || credentials?.Password != _account.Password)
            {
                return (401, "Wrong login or password.");
            }
            var token = Guid.NewGuid().ToString("N");
            _sessionExpiries[token] = DateTime.UtcNow + _account.SessionLifetime;
            return (200, new LoginResult { ApiSession = new ApiSession { Token = token } });
        }

        private (int, object) CreateFolder(Folder folder)
        {
            if (!_folders.TryGetValue(folder.ParentFolderId ?? _account.MainFolderId, out var parent))
            {
                return (400, $"Parent folder {folder.ParentFolderId} not found.");
            }
            var id = Guid.NewGuid();
            var created = new Folder { Id = id, Name = folder.Name, ParentFolderId = parent.Id, FolderIdPath = parent.FolderIdPath + "/" + id };
            _folders[id] = created;
            return (200, created);
        }

        /// <summary>
        /// The same file name in the same folder replaces that document's content and title and
        /// starts its processing again; any other upload makes a new document.
        /// </summary>
        private (int, object) UploadOrUpdate(HttpListenerRequest request)
        {
            var query = request.QueryString;
            Guid.TryParse(query["policyId"], out var policyId);
            Guid.TryParse(query["folderId"], out var folderId);
            if (_account.Policies.All(p => p.Id != policyId))
            {
                return (400, $"Content policy {query["policyId"]} not found.");
            }
            if (!_folders.ContainsKey(folderId))
            {
                return (400, $"Folder {query["folderId"]} not found.");
            }

            var fileName = query["fileName"];
            var now = DateTime.UtcNow;
            var document = _documents.FirstOrDefault(d => d.FolderId == folderId && d.Version.Document.FileName == fileName);
            if (document == null)
            {
                var versionId = Guid.NewGuid();
                var docCode = $"DOC{_documents.Count + 1:D5}";
                document = new StoredDocument
                {
                    FolderId = folderId,
                    Version = new Version
                    {
                        Id = versionId,
                        DocumentId = Guid.NewGuid(),
                        DocCode = docCode,
                        Document = new Document { FileName = fileName },
                        WebViewerUrl = _url + "view/" + docCode,
                        DownloadUrl = _url + "download/" + versionId,
                        CreatedOn = now
                    }
                };
                _documents.Add(document);
            }
            document.Version.Document.Title = query["title"];
            document.Version.LastUpdatedOn = now;
            using (var content = new MemoryStream())
            {
                request.InputStream.CopyTo(content);
                document.Content = content.ToArray();
            }
            return (200, WithProgress(document));
        }

        /// <summary>
        /// The most recent version of each document in the folder, one page of them
        /// </summary>
        private (int, object) ListVersions(Guid folderId, NameValueCollection query)
        {
            if (!_folders.ContainsKey(folderId))
            {
                return (404, $"Folder {folderId} not found.");
            }
            int.TryParse(query["size"], out var size);
            int.TryParse(query["index"], out var index);
            var documents = _documents.Where(d => d.FolderId == folderId).ToList();
            return (200, new PagedContract<Version> { Results = documents.Skip((index - 1) * size).Take(size).Select(WithProgress).ToList(), TotalRecords = documents.Count });
        }

        private (int, object) Download(StoredDocument document)
        {
            if (document == null)
            {
                return (404, "Document not found.");
            }
            return WithProgress(document).ProcessInfo.Values.All(p => p.Progress == 100) ? (200, (object)document.Content) : (409, "The document is not processed yet.");
        }

        /// <summary>
        /// Works out each step's progress now: a file that is not a PDF fails validation, and a
        /// PDF's protection rises with the time since its upload.
        /// </summary>
        private Version WithProgress(StoredDocument document)
        {
            var isPdf = document.Content.Length >= 5 && Encoding.ASCII.GetString(document.Content, 0, 5) == "%PDF-";
            var elapsed = DateTime.UtcNow - document.Version.LastUpdatedOn;
            document.Version.ProcessInfo = new Dictionary<ProcessingStep, ProcessInfo>
            {
                [ProcessingStep.Validation] = isPdf ? new ProcessInfo { Progress = 100 } : new ProcessInfo { Progress = -1, Message = "The file is not a PDF document." },
                [ProcessingStep.Protection] = new ProcessInfo { Progress = !isPdf ? 0 : elapsed >= _account.ProcessingTime ? 100 : (int)(100 * elapsed.Ticks / _account.ProcessingTime.Ticks) }
            };
            return document.Version;
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// A file goes out as a PDF, a message as text, anything else as JSON.
        /// </summary>
        private static void Reply(HttpListenerResponse response, int status, object body)
        {
            response.StatusCode = status;
            byte[] bytes;
            if (body is byte[] file)
            {
                response.ContentType = "application/pdf";
                bytes = file;
            }
            else if (body is string message)
            {
                response.ContentType = "text/plain; charset=utf-8";
                bytes = Encoding.UTF8.GetBytes(message);
            }
            else
            {
                response.ContentType = "application/json";
                bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var account = JsonConvert.DeserializeObject<Account>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json")));
            var url = args.Length > 0 ? args[0] : "http://localhost:5080/";
            new Server(account, url).Start();
            Console.WriteLine($"Document service stand-in for {account.Login} listening on {url}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
