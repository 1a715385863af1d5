using System.Security.Cryptography;
using System.Text;

namespace Ellerio.Lite.Account;

/// <summary>
/// The page the browser shows after the sign-in redirect: it only tells the user to go back to the app.
/// </summary>
public static class CallbackPage
{
    private const string Style = "body{font-family:sans-serif;background:#0B1220;color:#EAF5FF;text-align:center;padding-top:15vh}";

    public static CallbackPageKind For(OAuthCallback? callback) => callback switch
    {
        null => CallbackPageKind.NotFound,
        { Error: "access_denied" } => CallbackPageKind.Cancelled,
        { Error.Length: > 0 } => CallbackPageKind.Failed,
        _ => CallbackPageKind.Success,
    };

    public static string Html(CallbackPageKind kind)
    {
        var (title, body) = kind switch
        {
            CallbackPageKind.Success => ("Signed in", "You are signed in. Return to Ellerio LITE."),
            CallbackPageKind.Cancelled => ("Sign-in cancelled", "The sign-in was cancelled. Return to Ellerio LITE to try again."),
            CallbackPageKind.Failed => ("Sign-in failed", "The sign-in did not succeed. Return to Ellerio LITE to try again."),
            _ => ("Not found", "Nothing is here. Return to Ellerio LITE."),
        };
        return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title><style>{Style}</style></head>"
            + $"<body><h1>{title}</h1><p>{body}</p></body></html>";
    }

    public static string Status(CallbackPageKind kind) => kind == CallbackPageKind.NotFound ? "404 Not Found" : "200 OK";

    /// <summary>Allows the page's own inline style, by its hash, and nothing else.</summary>
    public static string ContentSecurityPolicy(CallbackPageKind kind) =>
        $"default-src 'none'; style-src 'sha256-{Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Style)))}'; "
        + "base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
}
