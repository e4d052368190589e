// Stand-in for the hosted Firebase Realtime Database, which can't be had here: a small in-memory server
// with only the REST calls that OneClip's FirebaseDatabaseService makes. GET, PUT and DELETE on /{path}.json
// over one JSON tree; GET with orderBy and equalTo or limitToLast queries the children of a node.
// The auth query parameter is taken as given. Start: dotnet run --project stubs/RealtimeDatabase -- http://127.0.0.1:PORT/
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:9000/";
var root = new JsonObject();
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Realtime Database stand-in listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    if (path.EndsWith(".json")) path = path[..^5];
    var keys = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

    JsonNode? answer;
    try
    {
        answer = request.HttpMethod switch
        {
            "GET" => Query(Find(root, keys), request.QueryString),
            "PUT" => Write(keys, JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync())),
            "DELETE" => Write(keys, null),
            _ => throw new NotSupportedException(request.HttpMethod)
        };
    }
    catch (Exception ex)
    {
        answer = new JsonObject { ["error"] = ex.Message };
        context.Response.StatusCode = 400;
    }

    var body = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "null");
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

static JsonNode? Find(JsonNode? node, IEnumerable<string> keys)
{
    foreach (var key in keys)
        node = node is JsonObject obj && obj.TryGetPropertyValue(key, out var child) ? child : null;
    return node;
}

// Replaces the node at keys (null removes it); parents are made as needed and emptied ones disappear.
JsonNode? Write(string[] keys, JsonNode? value)
{
    if (keys.Length == 0)
    {
        root = value as JsonObject ?? new JsonObject();
        return value;
    }

    var parents = new List<JsonObject> { root };
    for (var i = 0; i < keys.Length - 1; i++)
    {
        if (parents[i][keys[i]] is not JsonObject next)
        {
            if (value == null) return null;
            parents[i][keys[i]] = next = new JsonObject();
        }
        parents.Add(next);
    }

    parents[^1].Remove(keys[^1]);
    if (value is not (null or JsonObject { Count: 0 })) parents[^1][keys[^1]] = value;
    for (var i = parents.Count - 1; i > 0 && parents[i].Count == 0; i--)
        parents[i - 1].Remove(keys[i - 1]);
    return value;
}

static JsonNode? Query(JsonNode? node, System.Collections.Specialized.NameValueCollection query)
{
    var orderBy = query["orderBy"];
    if (orderBy == null) return node;

    var childPath = orderBy.Trim('"').Split('/');
    var children = (node as JsonObject ?? new JsonObject())
        .Select(p => (p.Key, p.Value, Order: Find(p.Value, childPath)))
        .Where(c => c.Order != null);

    if (query["equalTo"] is { } equalTo)
    {
        var wanted = JsonNode.Parse(equalTo);
        children = children.Where(c => JsonNode.DeepEquals(c.Order, wanted));
    }
    if (int.TryParse(query["limitToLast"], out var last))
        children = children
            .OrderBy(c => c.Order!.GetValueKind() == JsonValueKind.Number ? c.Order.GetValue<double>() : double.MaxValue)
            .ThenBy(c => c.Order!.ToJsonString(), StringComparer.Ordinal)
            .TakeLast(last);

    var result = new JsonObject();
    foreach (var (key, value, _) in children) result[key] = value?.DeepClone();
    return result;
}
