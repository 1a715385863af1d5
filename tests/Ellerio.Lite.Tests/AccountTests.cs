/*
 * Tests sign-in, session restore, entitlement checks, promotions, analytics and sign-out against
 * an AuthStub server that runs on a free loopback port. Each test builds an AccountSetup, which
 * sets ELLERIO_AUTH_URL to that server and wires one HttpClient, SecureSessionStore, TestBrowser,
 * AuthService and LiteAccount together. When the service asks the TestBrowser to open the
 * authorize URI, a background request carries the flow on to the service's loopback callback.
 * Tests then check the service state, the saved session file and what the stub server recorded.
 * Disposing the setup puts the environment variables back and removes the temporary folders.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Web;
using Ellerio.Lite.Account;
using Ellerio.Lite.Stubs;

namespace Ellerio.Lite.Tests;

/// <summary>Plays the browser: follows the authorize redirect to the loopback callback, or answers it with an error.</summary>
internal sealed class TestBrowser(string? error = null) : IBrowserLauncher
{
    public Task<HttpResponseMessage>? Page { get; private set; }

    /// <summary>
    /// Open returns at once and leaves the browser's work on a task in Page, so a test can await
    /// Page after SignInAsync to inspect the page the callback served.
    /// </summary>
    public void Open(Uri uri) => Page = Task.Run(async () =>
    {
        // Automatic redirects are off so that the first response's Location header, the callback
        // URL, can be read and requested by hand.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Without an error, the server's redirect target is used as it is; with one, the server is
        // never asked and the callback gets redirect_to plus the error, e.g. "access_denied" gives
        // redirect_to + "?error=access_denied".
        var callback = error is null
            ? (await http.GetAsync(uri)).Headers.Location!
            : new Uri(HttpUtility.ParseQueryString(uri.Query)["redirect_to"] + "?error=" + error);
        return await http.GetAsync(callback);
    });
}

/// <summary>The auth stand-in on a free loopback port, and the program's own account objects pointed at it.</summary>
internal sealed class AccountSetup : IDisposable
{
    public Sandbox Box { get; } = new();
    public AuthStub Server { get; }
    public HttpClient Http { get; }
    public SecureSessionStore Store { get; }
    public TestBrowser Browser { get; }
    public AuthService Auth { get; }
    public LiteAccount Account { get; }

    public AccountSetup(string? browserError = null)
    {
        // The trailing slash lets relative request paths such as auth/v1/user resolve under this
        // address.
        var address = $"http://127.0.0.1:{FreePort()}/";
        // The stub reads its offer from this file, which
        // PromotionIsShownOnlyWhenApprovedAndCurrent rewrites between calls.
        Server = AuthStub.Start(address, Path.Combine(Box.Root, "promotion.json"));
        // Box is built before this body runs and has already saved this variable, so its Dispose
        // restores the earlier value.
        Environment.SetEnvironmentVariable("ELLERIO_AUTH_URL", address);
        Http = AuthService.CreateHttpClient();
        // Every AuthService from NewAuth shares this store, so a new service sees the session the
        // first one saved.
        Store = new SecureSessionStore(Path.Combine(Box.Data, "account.session"));
        Browser = new TestBrowser(browserError);
        Auth = NewAuth();
        Account = new LiteAccount(Http, Auth, Box.Data);
    }

    /// <summary>
    /// Each call gives a fresh AuthService on the same client, store and browser, with its own
    /// callback port, which behaves like the app starting again.
    /// </summary>
    public AuthService NewAuth() => new(Http, Store, Browser, new NullLog(), FreePort());

    /// <summary>
    /// Port 0 lets the system pick a free port; the listener is stopped in finally so the port is
    /// free again when the caller binds it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Objects are disposed in reverse order of creation, so the account and service go before the
    /// client they use, and Box goes last, after everything holding files in it.
    /// </summary>
    public void Dispose()
    {
        Account.Dispose();
        Auth.Dispose();
        Http.Dispose();
        Server.Dispose();
        Box.Dispose();
    }
}

public class AccountTests
{
    [Fact]
    public async Task SignInEndsSignedInAndSavesTheSession()
    {
        using var setup = new AccountSetup();

        await setup.Auth.SignInAsync(OAuthProvider.Google);

        Assert.Equal(AuthStatus.SignedIn, setup.Auth.State.Status);
        Assert.Equal(new AccountUser(AuthStub.UserId("google"), "player@google.localhost", "Local google player", null, "google"), setup.Auth.State.User);
        Assert.Equal(setup.Auth.State.User, setup.Store.Load()?.User);
        // Page resolves to the response of the callback request, so OK means the listener served
        // its page.
        Assert.Equal(HttpStatusCode.OK, (await setup.Browser.Page!).StatusCode);
    }

    [Fact]
    public async Task RestoreReusesRefreshesOrDropsTheSavedSession()
    {
        using var setup = new AccountSetup();
        await setup.Auth.SignInAsync(OAuthProvider.Discord);
        var saved = setup.Store.Load()!;

        var restored = setup.NewAuth();
        await restored.RestoreAsync();
        Assert.Equal(saved.User, restored.State.User);

        // The copy has an expiry a minute in the past, so RestoreAsync must refresh instead of
        // reusing the session.
        setup.Store.Save(saved with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var refreshed = setup.NewAuth();
        await refreshed.RestoreAsync();
        Assert.True(refreshed.State.IsSignedIn);
        Assert.NotEqual(saved.RefreshToken, setup.Store.Load()!.RefreshToken);
        // A successful refresh saves an expiry more than 30 minutes ahead.
        Assert.False(setup.Store.Load()!.ExpiresWithin(TimeSpan.FromMinutes(30)));

        // The refresh token was used up by that refresh, so the server refuses it now.
        setup.Store.Save(saved with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var refused = setup.NewAuth();
        await refused.RestoreAsync();
        // A refused refresh leaves the service signed out with no user and removes the saved
        // session.
        Assert.Equal(new AuthState(AuthStatus.SignedOut, null), refused.State);
        Assert.Null(setup.Store.Load());
    }

    [Fact]
    public async Task CheckFollowsTheEntitlementAndAnswersOfflineFromTheLastCheck()
    {
        using var setup = new AccountSetup();
        await setup.Auth.SignInAsync(OAuthProvider.Google);

        Assert.Equal(new LiteAccess(true, false, false), await setup.Account.CheckAsync());
        setup.Server.Grant(AuthStub.UserId("google"));
        // After Grant, a forced check flips the third field to true.
        Assert.Equal(new LiteAccess(true, false, true), await setup.Account.CheckAsync(force: true));
        // With the server gone, the next forced check still reports the grant from the last check
        // and also sets the second field.
        setup.Server.Dispose();
        Assert.Equal(new LiteAccess(true, true, true), await setup.Account.CheckAsync(force: true));
    }

    [Fact]
    public async Task PromotionIsShownOnlyWhenApprovedAndCurrent()
    {
        using var setup = new AccountSetup();
        var file = Path.Combine(setup.Box.Root, "promotion.json");
        // The $$ raw string keeps single braces as JSON and interpolates {{...}}; a null expiry
        // becomes JSON null, otherwise the caller passes the expiry already quoted.
        void Offer(string url, string? expires) => File.WriteAllText(file,
            $$"""{"enabled": true, "expires_at": {{expires ?? "null"}}, "header": "Full", "body": "All of it", "button": "Get", "url": "{{url}}"}""");

        Offer("https://vendor.example/offer", null);
        Assert.Equal(new Promotion("Full", "All of it", "Get", new Uri("https://vendor.example/offer")), await setup.Account.GetPromotionAsync("en"));
        // The same offer on another host is not shown.
        Offer("https://elsewhere.example/offer", null);
        Assert.Null(await setup.Account.GetPromotionAsync("en"));
        // An expiry in the past also hides the offer.
        Offer("https://vendor.example/offer", "\"2020-01-01T00:00:00Z\"");
        Assert.Null(await setup.Account.GetPromotionAsync("en"));
    }

    [Fact]
    public async Task AnalyticsEventReachesTheServer()
    {
        using var setup = new AccountSetup();
        await setup.Auth.SignInAsync(OAuthProvider.Google);

        await setup.Account.SendAnalyticsAsync("boost");

        // Events holds one (user id, event name) pair per event received.
        Assert.Equal([(AuthStub.UserId("google"), "boost")], setup.Server.Events);
    }

    [Fact]
    public async Task SignOutForgetsTheSessionEverywhere()
    {
        using var setup = new AccountSetup();
        await setup.Auth.SignInAsync(OAuthProvider.Google);
        var token = await setup.Auth.GetAccessTokenAsync();

        await setup.Account.SignOutAsync();

        Assert.Equal(AuthStatus.SignedOut, setup.Auth.State.Status);
        Assert.Null(setup.Store.Load());
        // The relative URI resolves against the client's base address, so this reaches the stub's
        // user endpoint.
        using var request = new HttpRequestMessage(HttpMethod.Get, "auth/v1/user");
        request.Headers.Authorization = new("Bearer", token);
        // Unauthorized shows that the server no longer accepts the token, so sign-out reached the
        // server as well as the local store.
        Assert.Equal(HttpStatusCode.Unauthorized, (await setup.Http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public void CallbackParseTakesOnlyAWellFormedCallbackOnItsPath()
    {
        Assert.Equal(new OAuthCallback("abc", null, null), OAuthCallbackListener.Parse("/cb?code=abc", "/cb"));
        // The path must match exactly, and a code is required: a trailing slash, another path, a
        // missing code, an encoded space in the code or a code of 513 characters all give null.
        Assert.Null(OAuthCallbackListener.Parse("/cb/?code=abc", "/cb"));
        Assert.Null(OAuthCallbackListener.Parse("/favicon.ico", "/cb"));
        Assert.Null(OAuthCallbackListener.Parse("/cb", "/cb"));
        Assert.Null(OAuthCallbackListener.Parse("/cb?code=a%20b", "/cb"));
        Assert.Null(OAuthCallbackListener.Parse("/cb?code=" + new string('a', 513), "/cb"));
        Assert.Equal(new OAuthCallback(null, "access_denied", "no"), OAuthCallbackListener.Parse("/cb?error=access_denied&error_description=no", "/cb"));
    }

    [Fact]
    public async Task CancelledSignInShowsTheCancelledPageAndStaysSignedOut()
    {
        using var setup = new AccountSetup("access_denied");

        await setup.Auth.SignInAsync(OAuthProvider.Discord);

        var page = await setup.Browser.Page!;
        Assert.Contains("Sign-in cancelled", await page.Content.ReadAsStringAsync());
        // The page's Content-Security-Policy blocks everything except a style allowed by its hash.
        Assert.StartsWith("default-src 'none'; style-src 'sha256-", page.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal(new AuthState(AuthStatus.SignedOut, null), setup.Auth.State);
        Assert.Null(setup.Store.Load());
    }

    [Fact]
    public void SessionSavedUnderAnotherPurposeLoadsAsNothingAndIsDeleted()
    {
        using var box = new Sandbox();
        var path = Path.Combine(box.Data, "account.session");
        // A file protected under a different purpose string cannot be read by SecureSessionStore,
        // which returns null and deletes the file.
        new ProtectedJsonFile<AccountSession>(path, "another purpose").Save(
            new AccountSession("a", "r", DateTimeOffset.UtcNow, new AccountUser("u", null, null, null, null)));

        Assert.Null(new SecureSessionStore(path).Load());
        Assert.False(File.Exists(path));
    }
}
