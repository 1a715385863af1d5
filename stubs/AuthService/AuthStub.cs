// STAND-IN for the Supabase-style auth service the account code talks to: a plain local server on a
// loopback address, for running and testing the program on this machine. One local user per sign-in
// provider; every sign-in in the browser is granted at once. Nobody owns an entitlement (unpaid)
// until a test calls Grant. Start it with:
//   dotnet run --project stubs/AuthService -- http://127.0.0.1:54321/ [promotion.json]
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ellerio.Lite.Stubs;

public sealed class AuthStub : IDisposable
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private readonly HttpListener _listener = new();
    private readonly string? _promotionFile;
    private readonly ConcurrentDictionary<string, (string Provider, string Challenge)> _codes = new();
    private readonly ConcurrentDictionary<string, (string Provider, DateTimeOffset Expires)> _access = new();
    private readonly ConcurrentDictionary<string, string> _refresh = new();
    private readonly ConcurrentDictionary<string, string> _entitlements = new();

    /// <summary>Events sent to functions/v1/lite-analytics, as user id and event name.</summary>
    public ConcurrentQueue<(string User, string Event)> Events { get; } = new();

    private AuthStub(string prefix, string? promotionFile)
    {
        _promotionFile = promotionFile;
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Listens on prefix, e.g. http://127.0.0.1:54321/; the promotion is read from the file at each request.</summary>
    public static AuthStub Start(string prefix, string? promotionFile = null) => new(prefix, promotionFile);

    /// <summary>The user id of the provider's local user.</summary>
    public static string UserId(string provider) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(provider))).ToString();

    /// <summary>Gives the user an active entitlement; only a test's own call does this.</summary>
    public void Grant(string userId) => _entitlements[userId] = "active";

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try { await HandleAsync(context.Request, context.Response); }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                Reply(context.Response, 400, new JsonObject { ["error"] = "bad_request" });
            }
        }
    }

    private async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var query = request.QueryString;
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("GET", "/auth/v1/authorize"):
                if (query["provider"] is not ("google" or "discord") || query["code_challenge_method"] != "s256"
                    || query["code_challenge"] is not { Length: > 0 } challenge || query["redirect_to"] is not { } redirect)
                {
                    Reply(response, 400, new JsonObject { ["error"] = "invalid_request" });
                    return;
                }
                var code = Token();
                _codes[code] = (query["provider"]!, challenge);
                response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
                response.Close();
                return;
            case ("POST", "/auth/v1/token"):
                var body = await JsonNode.ParseAsync(request.InputStream) ?? throw new JsonException();
                string? provider = null;
                if (query["grant_type"] == "pkce" && _codes.TryRemove((string?)body["auth_code"] ?? "", out var grant)
                    && grant.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes((string?)body["code_verifier"] ?? ""))))
                    provider = grant.Provider;
                else if (query["grant_type"] == "refresh_token" && _refresh.TryRemove((string?)body["refresh_token"] ?? "", out var owner))
                    provider = owner;
                if (provider is null)
                {
                    Reply(response, 400, new JsonObject { ["error"] = "invalid_grant" });
                    return;
                }
                var access = Token();
                var refresh = Token();
                _access[access] = (provider, DateTimeOffset.UtcNow + TokenLifetime);
                _refresh[refresh] = provider;
                Reply(response, 200, new JsonObject
                {
                    ["access_token"] = access, ["token_type"] = "bearer", ["refresh_token"] = refresh,
                    ["expires_in"] = (int)TokenLifetime.TotalSeconds, ["user"] = User(provider),
                });
                return;
            case ("GET", "/functions/v1/lite-promotion"):
                if (_promotionFile is null || !File.Exists(_promotionFile)) Reply(response, 404, new JsonObject());
                else Reply(response, 200, JsonNode.Parse(await File.ReadAllTextAsync(_promotionFile)));
                return;
        }
        if (Bearer(request) is not { } user)
        {
            Reply(response, 401, new JsonObject { ["error"] = "invalid_token" });
            return;
        }
        switch (request.HttpMethod, request.Url.AbsolutePath)
        {
            case ("GET", "/auth/v1/user"):
                Reply(response, 200, User(user));
                return;
            case ("POST", "/auth/v1/logout"):
                foreach (var token in _access.Where(item => item.Value.Provider == user).Select(item => item.Key)) _access.TryRemove(token, out _);
                foreach (var token in _refresh.Where(item => item.Value == user).Select(item => item.Key)) _refresh.TryRemove(token, out _);
                Reply(response, 204, null);
                return;
            case ("GET", "/rest/v1/entitlements"):
                var rows = new JsonArray();
                if (_entitlements.TryGetValue(UserId(user), out var status)) rows.Add(new JsonObject { ["product"] = "tweaker", ["status"] = status });
                Reply(response, 200, rows);
                return;
            case ("POST", "/functions/v1/lite-analytics"):
                var sent = await JsonNode.ParseAsync(request.InputStream);
                Events.Enqueue((UserId(user), (string?)sent?["event"] ?? throw new JsonException()));
                Reply(response, 204, null);
                return;
        }
        Reply(response, 404, new JsonObject { ["error"] = "not_found" });
    }

    /// <summary>The provider whose local user holds the request's bearer token, if it is known and not expired.</summary>
    private string? Bearer(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        && _access.TryGetValue(header["Bearer ".Length..], out var token) && token.Expires > DateTimeOffset.UtcNow
            ? token.Provider : null;

    private static JsonObject User(string provider) => new()
    {
        ["id"] = UserId(provider),
        ["email"] = $"player@{provider}.localhost",
        ["user_metadata"] = new JsonObject { ["full_name"] = $"Local {provider} player" },
        ["app_metadata"] = new JsonObject { ["provider"] = provider },
    };

    private static string Token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    private static void Reply(HttpListenerResponse response, int status, JsonNode? body)
    {
        response.StatusCode = status;
        if (body is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes);
        }
        response.Close();
    }
}
