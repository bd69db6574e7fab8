// Stand-in for the LanneVia cloud (the scan portal) that LanneVia.API and LanneVia.DeviceLayer talk to.
// An HttpListener on 127.0.0.1 serving:
//   POST /api/graphql/endpoint  GraphQL login, me, group, scans and logout against the users table (users.json),
//                               with a session cookie (sid) from login; every call but login needs it (401 otherwise);
//   POST /api/scan/upload       the multipart scan upload, stored under <data>/uploads/<id>/, answered with the new id;
//   POST /api/device/heartbeat  DeviceLayer's heartbeat messages (api-key header from the table), kept in <data>/heartbeats.log.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanneVia.StandIn;

/// <summary>
/// Each request runs on its own task, so the session table and upload id allocation go through
/// gate. Sessions live only in memory; uploads and the heartbeat log are kept on disk under the
/// data folder.
/// </summary>
public sealed class CloudServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// The parsed users document: the handlers below read its users array (each with me and
    /// password), its groups and its deviceKeys.
    /// </summary>
    private readonly JsonObject table;
    private readonly string dataFolder, uploads;
    /// <summary>
    /// Maps a sid cookie value to the logged-in user's me object; only logout removes an entry.
    /// </summary>
    private readonly Dictionary<string, JsonObject> sessions = new Dictionary<string, JsonObject>();
    private readonly object gate = new object();

    /// <summary>
    /// Without usersJson the table comes from the embedded users.json resource; the uploads folder
    /// is created at once so later directory scans find it.
    /// </summary>
    public CloudServer(int port, string dataFolder, string usersJson = null)
    {
        if (usersJson == null)
            using (var reader = new StreamReader(typeof(CloudServer).Assembly.GetManifestResourceStream("users.json")))
                usersJson = reader.ReadToEnd();
        table = JsonNode.Parse(usersJson).AsObject();
        this.dataFolder = dataFolder;
        uploads = Directory.CreateDirectory(Path.Combine(dataFolder, "uploads")).FullName;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        listener.Start();
        // The accept loop runs in the background and gives each context its own task, so a slow
        // handler does not hold up the next request.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // After Dispose the pending accept throws; the filter swallows only that case, and
                // the loop then ends because IsListening is false.
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }
        });
    }

    public void Dispose() => listener.Close();

    /// <summary>
    /// Every outcome becomes one status and text body: non-POST gets 405, unknown paths 404, and
    /// any exception from a handler, such as malformed JSON, becomes 400 with its message.
    /// </summary>
    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        int status;
        string body;
        try
        {
            // The body is buffered first because GraphQL and heartbeat read it as UTF-8 text and
            // Upload as raw bytes.
            var content = new MemoryStream();
            request.InputStream.CopyTo(content);
            (status, body) = request.HttpMethod != "POST" ? (405, "POST only")
                : request.Url.AbsolutePath switch
                {
                    "/api/graphql/endpoint" => GraphQL(Encoding.UTF8.GetString(content.ToArray()), request, context.Response),
                    "/api/scan/upload" => Upload(content.ToArray(), request),
                    "/api/device/heartbeat" => Heartbeat(Encoding.UTF8.GetString(content.ToArray()), request),
                    _ => (404, "not found"),
                };
        }
        catch (Exception ex)
        {
            (status, body) = (400, ex.Message);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        // Bodies starting with "{" are typed as JSON, so GraphQL replies and the heartbeat's "{}"
        // are application/json while plain messages and upload ids are text.
        context.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// Returns the me object stored at login for the sid cookie, or null when there is no cookie or
    /// the id is unknown, as after logout.
    /// </summary>
    private JsonObject Session(HttpListenerRequest request)
    {
        string sid = request.Cookies["sid"]?.Value;
        lock (gate)
            return sid != null && sessions.TryGetValue(sid, out JsonObject me) ? me : null;
    }

    private (int, string) GraphQL(string text, HttpListenerRequest request, HttpListenerResponse response)
    {
        JsonNode envelope = JsonNode.Parse(text);
        string query = (string)envelope["query"];
        JsonNode variables = envelope["variables"];
        // The operation's top-level field: "{ me {", "mutation { logout }", "query ...(...) { group(", ...
        string field = Regex.Match(query, @"\{\s*(\w+)").Groups[1].Value;

        // Login is the only field served without a session: it stores a random 32-hex-digit
        // session id and sets it as an HttpOnly cookie.
        if (field == "login")
        {
            JsonNode user = table["users"].AsArray().FirstOrDefault(u =>
                (string)u["me"]["email"] == (string)variables?["email"] && (string)u["password"] == (string)variables?["password"]);
            if (user == null)
                return (401, Errors("wrong email or password"));
            string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (gate)
                sessions[sid] = user["me"].AsObject();
            response.Headers.Add("Set-Cookie", $"sid={sid}; Path=/; HttpOnly");
            // The reply gets a deep clone because a JsonNode can have only one parent, and the
            // original stays in the table and the session.
            return (200, Data("login", user["me"].DeepClone()));
        }

        // Every other field needs the session.
        JsonObject me = Session(request);
        if (me == null)
            return (401, Errors("not logged in"));

        switch (field)
        {
            // The cookie is known to exist here because Session found it.
            case "logout":
                lock (gate)
                    sessions.Remove(request.Cookies["sid"].Value);
                return (200, Data("logout", true));
            case "me":
                return (200, Data("me", me.DeepClone()));
            case "group":
                // A user may read only their own group: the requested id is compared as text with
                // the session's groupId, and a mismatch is a GraphQL error sent with status 200.
                string id = variables?["id"]?.ToString();
                if (id != me["groupId"].ToString())
                    return (200, Errors("not a member of group " + id));
                // First throws when no group has that id, which Handle answers with 400.
                return (200, Data("group", table["groups"].AsArray().First(g => (string)g["id"] == id).DeepClone()));
            case "scans":
                return (200, Data("scans", new JsonObject { ["scans"] = Scans(me, variables) }));
            default:
                return (400, Errors("unknown query " + field));
        }
    }

    // The uploads of the user's group, newest first unless the order says "asc", at most order.limit of them.
    private JsonArray Scans(JsonObject me, JsonNode variables)
    {
        // A group variable naming another group gives an empty list, not an error.
        string group = me["groupId"].ToString();
        if (variables?["group"] != null && variables["group"].ToString() != group)
            return new JsonArray();
        // Folder names that are not positive integers are skipped, as are uploads whose group.txt
        // is missing or names another group.
        var ids = Directory.GetDirectories(uploads)
            .Select(dir => int.TryParse(Path.GetFileName(dir), out int n) ? n : 0)
            .Where(n => n > 0 && File.Exists(GroupFile(n)) && File.ReadAllText(GroupFile(n)) == group);
        // Ids sort as numbers, so the default descending order lists the newest upload first, for
        // example 12, 11, 3.
        ids = (string)variables?["order"]?["direction"] == "asc" ? ids.OrderBy(n => n) : ids.OrderByDescending(n => n);

        var rows = new JsonArray();
        // With no order.limit, at most 100 rows are returned.
        foreach (int n in ids.Take((int?)variables?["order"]?["limit"] ?? 100))
        {
            string meta = Path.Combine(uploads, n.ToString(), "vehicleMeta.json");
            // Only the construction field of the stored vehicleMeta.json is returned; a missing
            // file or field gives null.
            JsonNode construction = File.Exists(meta) ? JsonNode.Parse(File.ReadAllText(meta))["construction"]?.DeepClone() : null;
            rows.Add(new JsonObject { ["id"] = n.ToString(), ["vehicleMeta"] = new JsonObject { ["construction"] = construction } });
        }
        return rows;
    }

    private string GroupFile(int id) => Path.Combine(uploads, id.ToString(), "group.txt");

    /// <summary>
    /// Needs the session cookie and a part named vehicleMeta; each upload gets a new numbered
    /// folder plus a group.txt that Scans uses to tie it to the uploader's group.
    /// </summary>
    private (int, string) Upload(byte[] content, HttpListenerRequest request)
    {
        JsonObject me = Session(request);
        if (me == null)
            return (401, "not logged in");
        // The boundary may be quoted or not; for example, boundary="abc" gives abc.
        string boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
        var parts = ParseMultipart(content, boundary);
        if (!parts.Any(p => p.Name == "vehicleMeta"))
            return (400, "no vehicleMeta part");

        int id;
        string folder;
        lock (gate)
        {
            // The new id is one above the highest numbered folder, or 1 when there is none.
            // Computing it and creating the folder under gate keeps two concurrent uploads from
            // getting the same id.
            id = Directory.GetDirectories(uploads).Select(dir => int.TryParse(Path.GetFileName(dir), out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            folder = Directory.CreateDirectory(Path.Combine(uploads, id.ToString())).FullName;
        }

        int tyre = 0;
        foreach (var (name, fileName, data) in parts)
        {
            // A file part keeps only its file name. Repeated tyre[] fields become tyre0.json,
            // tyre1.json and so on, in arrival order. A time field becomes time.txt and any other
            // field becomes name.json. Two parts that map to the same name overwrite each other.
            string file = fileName != null ? Path.GetFileName(fileName)
                : name == "tyre[]" ? $"tyre{tyre++}.json"
                : name == "time" ? "time.txt"
                : Path.GetFileName(name) + ".json";
            File.WriteAllBytes(Path.Combine(folder, file), data);
        }
        // Written last, so Scans lists the upload only once all its parts are on disk.
        File.WriteAllText(GroupFile(id), me["groupId"].ToString());
        return (200, id.ToString());
    }

    // multipart/form-data: parts between "\r\n--boundary" lines, each "headers\r\n\r\ndata"; names and file names quoted or not.
    private static List<(string Name, string FileName, byte[] Data)> ParseMultipart(byte[] content, string boundary)
    {
        var parts = new List<(string, string, byte[])>();
        // Putting CRLF first lets the opening boundary line, which has none before it, match the
        // same delimiter as the later ones.
        byte[] body = [.. "\r\n"u8, .. content];
        byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        int at = body.AsSpan().IndexOf(delimiter);
        while (at >= 0)
        {
            int start = at + delimiter.Length;
            // A delimiter followed by "--" is the closing boundary.
            if (body.AsSpan(start).StartsWith("--"u8))
                break;
            // Skips the CRLF that ends the boundary line.
            start += 2;
            // With no next delimiter the body is cut short; the exception becomes a 400 in Handle.
            int length = body.AsSpan(start).IndexOf(delimiter);
            if (length < 0)
                throw new InvalidDataException("unterminated multipart body");
            ReadOnlySpan<byte> part = body.AsSpan(start, length);
            // Headers end at the first blank line. The data after it leaves out its trailing CRLF,
            // because that belongs to the next delimiter.
            int split = part.IndexOf("\r\n\r\n"u8);
            string headers = Encoding.UTF8.GetString(part[..split]);
            // The leading ";" keeps name= from matching inside filename=. For example, form-data;
            // name="tyre[]"; filename="a.json" gives tyre[] and a.json.
            Match fileName = Regex.Match(headers, @";\s*filename=""?([^"";\r\n]*)");
            parts.Add((Regex.Match(headers, @";\s*name=""?([^"";\r\n]*)").Groups[1].Value, fileName.Success ? fileName.Groups[1].Value : null, part[(split + 4)..].ToArray()));
            at = start + length;
        }
        return parts;
    }

    /// <summary>
    /// The api-key header must match one of the table's deviceKeys, and the body must be a JSON
    /// array. Each element becomes one line, the key and the element's JSON.
    /// </summary>
    private (int, string) Heartbeat(string body, HttpListenerRequest request)
    {
        string key = request.Headers["api-key"];
        if (!table["deviceKeys"].AsArray().Any(k => (string)k == key))
            return (401, "unknown api-key");
        JsonArray messages = JsonNode.Parse(body).AsArray();
        // Appending under gate keeps lines from concurrent heartbeats from interleaving.
        lock (gate)
            File.AppendAllLines(Path.Combine(dataFolder, "heartbeats.log"), messages.Select(m => key + " " + m.ToJsonString()));
        return (200, "{}");
    }

    /// <summary>
    /// Builds the GraphQL success shape, {"data":{field:value}}.
    /// </summary>
    private static string Data(string field, JsonNode value) => new JsonObject { ["data"] = new JsonObject { [field] = value } }.ToJsonString();

    /// <summary>
    /// Builds the GraphQL error shape, {"errors":[{"message":...}]}.
    /// </summary>
    private static string Errors(string message) => new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) }.ToJsonString();
}
