// Stand-in for the product's backend (the API under /api/mobile/ that BackendConfig.ApiBaseUrl points at).
// It knows no key of its own: it answers only from the JSON data file named on its command line,
// re-read on every request and written back when a key is activated or deactivated.
// Usage: Backend --port <port> --secret <app secret> --data <file.json>   (see README.md for the file's format)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string Arg(string name)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"missing {name} <value>");
}

var port = int.Parse(Arg("--port"));
var secret = Arg("--secret");
var dataPath = Arg("--data");
const string Root = "/api/mobile/";

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}{Root}");
listener.Start();
Console.WriteLine($"Backend stand-in listening on http://127.0.0.1:{port}{Root}");

while (true)
{
    var ctx = listener.GetContext();
    int status;
    string body;
    try
    {
        (status, body) = Handle(ctx.Request);
    }
    catch (Exception ex)
    {
        (status, body) = (500, JsonSerializer.Serialize(new { error = ex.Message }));
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
    catch (HttpListenerException)
    {
        // the client hung up before the answer
    }
}

(int, string) Handle(HttpListenerRequest req)
{
    var data = File.Exists(dataPath) ? JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject() : new JsonObject();
    var path = req.Url!.AbsolutePath[Root.Length..];
    var auth = req.Headers["Authorization"] ?? "";
    var account = auth.StartsWith("Key ") ? FindAccount(data, auth["Key ".Length..]) : null;
    var secretOk = auth == $"Secret {secret}";

    switch (req.HttpMethod, path)
    {
        case ("PUT", "keys/activate"):
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            var value = JsonNode.Parse(reader.ReadToEnd())?["value"]?.GetValue<string>();
            var target = value is null ? null : FindAccount(data, value);
            if (target is null) return (404, "{}");
            if (target["activated"]?.GetValue<bool>() == true) return (409, "{}");
            target["activated"] = true;
            Save(data);
            return (200, "{}");
        }
        case ("PUT", "keys/deactivate"):
            if (account is null) return (401, "{}");
            account["activated"] = false;
            Save(data);
            return (200, "{}");
        case ("GET", "info/v2"):
            if (account is null) return (401, "{}");
            return (200, new JsonObject
            {
                ["id"] = account["id"]?.DeepClone(),
                ["key"] = new JsonObject
                {
                    ["id"] = account["keyId"]?.DeepClone(),
                    ["name"] = account["keyName"]?.DeepClone(),
                    ["status"] = account["status"]?.DeepClone(),
                },
                ["provider"] = account["provider"]?.DeepClone(),
            }.ToJsonString());
        case ("GET", "profile-link"):
            if (account is null) return (401, "{}");
            return (200, new JsonObject { ["authLink"] = account["authLink"]?.DeepClone() }.ToJsonString());
        case ("GET", "configuration"):
            if (account is null) return (401, "{}");
            return (200, account["configuration"]?.GetValue<string>() ?? "");
        case ("GET", "settings"):
            if (!secretOk) return (401, "{}");
            return (200, data["settings"]?.ToJsonString() ?? "{}");
        case ("GET", "alert/windows"):
            if (!secretOk) return (401, "{}");
            var alert = data["alerts"]?[req.QueryString["lang"] ?? "en"];
            return alert is null ? (404, "{}") : (200, alert.ToJsonString());
        default:
            return (404, "{}");
    }
}

JsonObject? FindAccount(JsonObject data, string key) =>
    data["accounts"]?.AsArray().OfType<JsonObject>().FirstOrDefault(a => a["key"]?.GetValue<string>() == key);

void Save(JsonObject data) =>
    File.WriteAllText(dataPath, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
