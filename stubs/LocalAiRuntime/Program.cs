// Stand-in of a local AI runtime (an Ollama-style host) for local runs: serves the OpenAI-compatible
// routes and the native metadata routes the program probes, on 127.0.0.1. There is no language
// model behind it: a chat reply repeats the last user message, word by word (one every 40 ms), up to
// the token limit; a required tool call is built from the tool's JSON schema, taking values the user
// message gives as "<name> set to <value>". Usage: LocalAiRuntime [--port 11434] [--model id[=contextTokens]]...
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

TimeSpan TokenPause = TimeSpan.FromMilliseconds(40);
int port = 11434;
var models = new Dictionary<string, int>(StringComparer.Ordinal);
for (int i = 0; i < args.Length - 1; i += 2)
{
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);
    else if (args[i] == "--model" && args[i + 1].Split('=') is [var id, ..] parts)
        models[id] = parts.Length > 1 ? int.Parse(parts[1]) : 8192;
}
if (models.Count == 0)
    models["llama3.2:3b"] = 8192;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serving {string.Join(", ", models.Keys)} on http://127.0.0.1:{port}/");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => ServeAsync(context));
}

async Task ServeAsync(HttpListenerContext context)
{
    HttpListenerResponse response = context.Response;
    try
    {
        string route = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath.TrimEnd('/')}";
        Console.WriteLine(route);
        switch (route)
        {
            case "GET /v1/models":
                await JsonAsync(response, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray([.. models.Keys.Select(id => (JsonNode)new JsonObject
                    {
                        // created is always 0 here, where a real OpenAI-compatible server gives
                        // the model's creation time in Unix seconds.
                        ["id"] = id, ["object"] = "model", ["created"] = 0, ["owned_by"] = "library",
                    })]),
                });
                break;
            case "GET /api/v0/models":
                await JsonAsync(response, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray([.. models.Select(model => (JsonNode)new JsonObject
                    {
                        ["id"] = model.Key, ["object"] = "model", ["type"] = "llm", ["max_context_length"] = model.Value,
                    })]),
                });
                break;
            case "POST /api/show":
            {
                JsonNode request = await ReadAsync(context.Request);
                string id = request["model"]?.GetValue<string>() ?? request["name"]?.GetValue<string>() ?? "";
                if (!models.TryGetValue(id, out int window))
                {
                    await ErrorAsync(response, 404, $"model '{id}' not found");
                    break;
                }
                // Only details and two model_info keys come back; a real show response also
                // carries fields such as the template and parameters, which a caller of this stub
                // never receives.
                await JsonAsync(response, new JsonObject
                {
                    ["details"] = new JsonObject { ["format"] = "gguf", ["family"] = "llama" },
                    ["model_info"] = new JsonObject
                    {
                        ["general.architecture"] = "llama",
                        ["llama.context_length"] = window,
                    },
                });
                break;
            }
            case "POST /v1/chat/completions":
                await ChatAsync(context.Request, response);
                break;
            default:
                await ErrorAsync(response, 404, "not found");
                break;
        }
    }
    catch (HttpListenerException)
    {
        // The client went away, as the readiness probe's cancelled stream does.
        Console.WriteLine("  client closed the connection");
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error);
        try { await ErrorAsync(response, 500, error.Message); } catch { }
    }
    finally
    {
        response.Close();
    }
}

async Task ChatAsync(HttpListenerRequest httpRequest, HttpListenerResponse response)
{
    JsonNode request = await ReadAsync(httpRequest);
    string model = request["model"]?.GetValue<string>() ?? "";
    if (!models.ContainsKey(model))
    {
        await ErrorAsync(response, 404, $"model '{model}' not found");
        return;
    }

    string userText = LastUserText(request["messages"]?.AsArray());
    // The limit counts space-separated words, not tokenizer tokens as a real runtime does: a limit
    // of 2 on the text "a b c" answers "a b" with finish reason length.
    int limit = (request["max_completion_tokens"] ?? request["max_tokens"])?.GetValue<int>() ?? int.MaxValue;
    bool stream = request["stream"]?.GetValue<bool>() ?? false;
    JsonObject? tool = ChosenTool(request);
    string id = $"chatcmpl-{Guid.NewGuid():N}";

    // The reply: a tool call when one is required, else the user's words up to the limit.
    JsonObject? call = tool is null ? null : new JsonObject
    {
        ["id"] = $"call_{Guid.NewGuid():N}"[..16],
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = tool["name"]!.GetValue<string>(),
            ["arguments"] = Arguments(tool["parameters"] as JsonObject, userText).ToJsonString(),
        },
    };
    string[] words = userText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string[] said = call is null ? words.Take(limit).ToArray() : [];
    string finish = call is not null ? "tool_calls" : said.Length < words.Length ? "length" : "stop";

    if (!stream)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = call is null ? string.Join(' ', said) : null };
        if (call is not null)
            message["tool_calls"] = new JsonArray(call);
        await JsonAsync(response, new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
            ["usage"] = Usage(words.Length, call is null ? said.Length : 1),
        });
        return;
    }

    response.ContentType = "text/event-stream";
    response.SendChunked = true;
    JsonObject Chunk(JsonObject delta, string? finishReason) => new()
    {
        ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }),
    };
    if (call is not null)
    {
        string arguments = call["function"]!["arguments"]!.GetValue<string>();
        await EventAsync(response, Chunk(new JsonObject
        {
            ["role"] = "assistant",
            ["tool_calls"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["id"] = call["id"]!.GetValue<string>(), ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = call["function"]!["name"]!.GetValue<string>(), ["arguments"] = "" },
            }),
        }, null));
        await EventAsync(response, Chunk(new JsonObject
        {
            ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = arguments } }),
        }, null));
    }
    else
    {
        for (int i = 0; i < said.Length; i++)
        {
            // Paced like a model generating tokens, so a client can stop the stream midway.
            if (i > 0)
                await Task.Delay(TokenPause);
            var delta = new JsonObject { ["content"] = i == 0 ? said[i] : " " + said[i] };
            if (i == 0)
                delta["role"] = "assistant";
            await EventAsync(response, Chunk(delta, null));
        }
    }
    await EventAsync(response, Chunk(new JsonObject(), finish));
    if (request["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
    {
        var usage = Chunk(new JsonObject(), null);
        usage["choices"] = new JsonArray();
        usage["usage"] = Usage(words.Length, call is null ? said.Length : 1);
        await EventAsync(response, usage);
    }
    byte[] done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
    await response.OutputStream.WriteAsync(done);
}

// The tool the request requires: the named function, or the first one when any call is required.
static JsonObject? ChosenTool(JsonNode request)
{
    JsonObject[] tools = request["tools"]?.AsArray()
        .Select(tool => tool?["function"] as JsonObject)
        .OfType<JsonObject>()
        .ToArray() ?? [];
    JsonNode? choice = request["tool_choice"];
    if (tools.Length == 0 || choice is null)
        return null;
    if (choice is JsonValue value)
        return value.GetValue<string>() == "required" ? tools[0] : null;
    string? name = choice["function"]?["name"]?.GetValue<string>();
    return tools.FirstOrDefault(tool => tool["name"]?.GetValue<string>() == name);
}

// Fills the schema's properties from "<name> set to <value>" in the user's text; a required
// property the text does not give gets its type's empty value.
static JsonObject Arguments(JsonObject? schema, string userText)
{
    var given = Regex.Matches(userText, @"\b(\w+) set to ([\w.-]+)")
        .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value.TrimEnd('.'), StringComparer.Ordinal);
    var arguments = new JsonObject();
    JsonObject properties = schema?["properties"] as JsonObject ?? [];
    HashSet<string> required = [.. schema?["required"]?.AsArray().Select(name => name!.GetValue<string>()) ?? []];
    foreach (var (name, property) in properties)
    {
        string type = property?["type"]?.GetValue<string>() ?? "string";
        if (given.TryGetValue(name, out string? text))
            arguments[name] = type switch
            {
                "boolean" => JsonValue.Create(bool.Parse(text)),
                "integer" => JsonValue.Create(long.Parse(text)),
                "number" => JsonValue.Create(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)),
                _ => JsonValue.Create(text),
            };
        else if (required.Contains(name))
            arguments[name] = type switch
            {
                "boolean" => JsonValue.Create(false),
                "integer" or "number" => JsonValue.Create(0),
                _ => JsonValue.Create(""),
            };
    }
    return arguments;
}

static string LastUserText(JsonArray? messages)
{
    JsonNode? content = messages?.LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")?["content"];
    return content switch
    {
        JsonValue text => text.GetValue<string>(),
        JsonArray parts => string.Join(" ", parts
            .Where(part => part?["type"]?.GetValue<string>() == "text")
            .Select(part => part!["text"]!.GetValue<string>())),
        _ => "",
    };
}

// Prompt usage is the user text's word count and a tool call counts as one completion token, where
// a real runtime reports tokenizer counts.
static JsonObject Usage(int prompt, int completion) => new()
{
    ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion,
};

static async Task<JsonNode> ReadAsync(HttpListenerRequest request) =>
    await JsonNode.ParseAsync(request.InputStream) ?? new JsonObject();

static async Task JsonAsync(HttpListenerResponse response, JsonNode body)
{
    response.ContentType = "application/json";
    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body.ToJsonString()));
}

static async Task EventAsync(HttpListenerResponse response, JsonNode body)
{
    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"data: {body.ToJsonString()}\n\n"));
    await response.OutputStream.FlushAsync();
}

static async Task ErrorAsync(HttpListenerResponse response, int status, string message)
{
    response.StatusCode = status;
    await JsonAsync(response, new JsonObject { ["error"] = new JsonObject { ["message"] = message } });
}
