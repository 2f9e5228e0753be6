// Stand-in for three servers that the service talks to and that can't be had here; none of them is rebuilt.
// One HttpListener answers, under its prefix, for the Pelrarel API (api/), the OAuth refresh service (oauth/)
// and Microsoft Graph (graph/), from a data folder:
//   standin.json: Token (the Pelrarel account's bearer token), RefreshTokens and AccessTokens (the OAuth tokens it
//   knows), Settings (the PelraRelSettings JSON that it serves);
//   graph/<FOLDER>/<id>.eml: the mail that Graph serves.
// The account status is the product's billing check: the account always answers as expired, unless a test's own
// call sets AccountActive.
// Start: StandInServer.exe http://127.0.0.1:PORT/ DATAFOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrarel.StandIns
{
    public class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFolder;
        private readonly JObject _data;
        private readonly HashSet<string> _accessTokens;

        public StandInServer(string prefix, string dataFolder)
        {
            _listener.Prefixes.Add(prefix);
            _dataFolder = dataFolder;
            _data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "standin.json")));
            _accessTokens = new HashSet<string>(_data["AccessTokens"]?.Values<string>() ?? new string[0]);
        }

        /// <summary>
        /// Whether the Pelrarel account is active; only a test's own call sets it
        /// </summary>
        public bool AccountActive { get; set; }

        public static void Main(string[] args)
        {
            new StandInServer(args[0], args[1]).Start();
            Console.WriteLine("Stand-in server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        Answer(_listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Answer(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                (status, body) = Route(context.Request, context.Request.Url.AbsolutePath.Trim('/').Split('/'));
            }
            catch (Exception ex)
            {
                (status, body) = (500, new { error = ex.Message });
            }

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(HttpListenerRequest request, string[] path)
        {
            string route = string.Join("/", path.Take(3));
            string bearer = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");

            if (path[0] == "api" && bearer != (string)_data["Token"])
                return (401, new { message = "Unauthorized" });
            if (path[0] == "graph" && !_accessTokens.Contains(bearer))
                return (401, new { error = new { code = "InvalidAuthenticationToken" } });

            if (route == "api/v1/account" && path[3] == "status")
                return (200, new { Expiry = AccountActive ? DateTimeOffset.UtcNow.AddYears(1) : DateTimeOffset.UtcNow.AddDays(-1) });
            if (route == "api/v1/settings")
                return (200, _data["Settings"]);
            if (route == "api/v1/mail" && request.HttpMethod == "POST")
                return SaveTokens(path[3], request);
            if (path[0] == "oauth" && path.Last() == "refresh")
                return Refresh(request.QueryString["token"]);
            if (route == "graph/v1.0/me")
                return ListMessages(path[4], request.QueryString["$filter"]);
            if (route == "graph/v1.0/users")
                return GetMessage(path[5]);
            return (404, new { error = "Not found" });
        }

        /// <summary>
        /// Takes the tokens that the service posts for an account, and serves them in its MailSettings from then on
        /// </summary>
        private (int, object) SaveTokens(string accountId, HttpListenerRequest request)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            JObject tokens = JObject.Parse(JsonConvert.DeserializeObject<string>(body));
            var account = _data["Settings"]["ConfiguredAccounts"].FirstOrDefault(a => Guid.Parse((string)a["Id"]) == Guid.Parse(accountId));
            if (account == null)
                return (404, new { message = "No such account" });

            account["MailSettings"]["OAuthAccessToken"] = tokens["AccessToken"];
            account["MailSettings"]["OAuthRefreshToken"] = tokens["RefreshToken"];
            account["MailSettings"]["OAuthExpiryDate"] = tokens["ExpiryTime"];
            return (200, new { });
        }

        private (int, object) Refresh(string refreshToken)
        {
            if (!_data["RefreshTokens"].Values<string>().Contains(refreshToken))
                return (400, new { error = "invalid_grant", error_description = "Unknown refresh token" });

            string accessToken = Guid.NewGuid().ToString("N");
            _accessTokens.Add(accessToken);
            return (200, new { AccessToken = accessToken, ExpiryTime = DateTimeOffset.Now.AddHours(1) });
        }

        /// <summary>
        /// The ids of a folder's mail whose date lies in the filter's receivedDateTime range
        /// </summary>
        private (int, object) ListMessages(string folder, string filter)
        {
            var range = Regex.Match(filter, @"receivedDateTime ge (\S+) and receivedDateTime le (\S+)");
            var from = DateTimeOffset.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var until = DateTimeOffset.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            string folderPath = Path.Combine(_dataFolder, "graph", folder);
            var ids = (Directory.Exists(folderPath) ? Directory.GetFiles(folderPath, "*.eml") : new string[0])
                .Select(file => new { Id = Path.GetFileNameWithoutExtension(file), MimeMessage.Load(file).Date })
                .Where(message => message.Date >= from && message.Date <= until)
                .Select(message => new { message.Id });
            return (200, new { Messages = ids.ToList() });
        }

        /// <summary>
        /// A mail as Base64 MIME text, with its date in Unix milliseconds
        /// </summary>
        private (int, object) GetMessage(string id)
        {
            string file = Directory.GetFiles(Path.Combine(_dataFolder, "graph"), id + ".eml", SearchOption.AllDirectories).FirstOrDefault();
            if (file == null)
                return (404, new { error = new { code = "ErrorItemNotFound" } });

            return (200, new { Text = Convert.ToBase64String(File.ReadAllBytes(file)), Timestamp = MimeMessage.Load(file).Date.ToUnixTimeMilliseconds() });
        }
    }
}
