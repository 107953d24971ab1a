using WiFiStudio.Core;

namespace WiFiStudio.Tests;

public class AccountTests
{
    private static readonly string Later = Date(DateTimeOffset.UtcNow.AddDays(60));
    private const string Me = """{"user":{"email":"a@b.co"},"access":{"inspect":true},"licence":{"plan":"pro"}}""";
    private const string Start = """{"login_id":"l1","device_secret":"s1","user_code":"ABC-123","expires_in":600,"interval":2}""";

    private static string Date(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:ssK");

    private static AccountManager Manager(MemorySessionStore store, Handler http, AccountGate? gate = null) =>
        new(gate ?? new AccountGate(), store, new HttpAccountTransport(new Uri("https://account.test"), http), pollDelayScale: 0.001);

    private static MemorySessionStore Stored(int verifiedDaysAgo = 1, int expiresInDays = 60) =>
        new(new AccountSession("old", DateTimeOffset.UtcNow.AddDays(expiresInDays), "a@b.co", DateTimeOffset.UtcNow.AddDays(-verifiedDaysAgo), true));

    [Fact]
    public async Task EmailSignInShowsTheCodeSavesTheSessionAndUnlocks()
    {
        var store = new MemorySessionStore();
        var http = new Handler(r => r.Path switch
        {
            "/app/auth/start" => (200, Start),
            "/app/auth/poll" => (200, $$"""{"state":"approved","session_token":"tok","email":"a@b.co","expires_at":"{{Later}}"}"""),
            "/account/me" => (200, Me),
            _ => (404, "{}"),
        });
        var gate = new AccountGate();
        using var manager = Manager(store, http, gate);
        var events = new List<SignInEvent>();
        manager.SignInChanged += events.Add;

        await manager.StartSignInAsync("a@b.co");
        await manager.PollCompletion;

        Assert.Equal("ABC-123", events.First(e => e.Kind == "waiting").Code);
        Assert.Equal("tok", store.Session!.Token);
        Assert.True(gate.IsUnlocked);
        Assert.Equal("pro", gate.Snapshot.Plan);
    }

    [Theory]
    [InlineData("not-an-email", 200, "Enter a valid email address.")]
    [InlineData("a@b.co", 400, "Slow down there")]
    [InlineData("a@b.co", 500, "Can't reach Wi-Fi Studio. Check your internet connection and try again.")]
    public async Task StartRefusalsShowOneMessage(string email, int status, string message)
    {
        var http = new Handler(_ => (status, """{"error":"Slow down there"}"""));
        using var manager = Manager(new MemorySessionStore(), http);
        var events = new List<SignInEvent>();
        manager.SignInChanged += events.Add;

        await manager.StartSignInAsync(email);

        Assert.Equal(message, Assert.Single(events).Message);
        Assert.NotEqual(AccountState.SigningIn, manager.Gate.Snapshot.State);
    }

    [Theory]
    [InlineData("slow_down,denied", "Sign-in was cancelled from the email link.", "2,4")]
    [InlineData("expired", "That sign-in link has expired. Send a new one.", "2")]
    public async Task PollAnswersEndTheAttempt(string states, string message, string waits)
    {
        var answers = new Queue<string>(states.Split(','));
        var http = new Handler(r => r.Path == "/app/auth/start" ? (200, Start) : (200, $$"""{"state":"{{answers.Dequeue()}}"}"""));
        var store = new MemorySessionStore();
        using var manager = Manager(store, http);
        var events = new List<SignInEvent>();
        var scheduled = new List<double>();
        manager.SignInChanged += events.Add;
        manager.PollScheduled += scheduled.Add;

        await manager.StartSignInAsync("a@b.co");
        await manager.PollCompletion;

        Assert.Equal(message, events.Last().Message);
        Assert.Equal(waits, string.Join(",", scheduled));
        Assert.Equal(AccountState.SignedOut, manager.Gate.Snapshot.State);
        Assert.Null(store.Session);
    }

    [Fact]
    public async Task LoadChecksTheStoredSession()
    {
        var http = new Handler(r => (200, Me));
        using var manager = Manager(Stored(), http);

        await manager.LoadAsync();

        Assert.Equal(AccountState.SignedIn, manager.Gate.Snapshot.State);
        Assert.False(manager.Gate.Snapshot.Offline);
        Assert.Equal("/account/me", Assert.Single(http.Requests).Path);
    }

    [Fact]
    public async Task UnauthorizedSignsOutAndDeletesTheSession()
    {
        var store = Stored();
        using var manager = Manager(store, new Handler(_ => (401, "{}")));

        await manager.LoadAsync();

        Assert.Equal(AccountState.SignedOut, manager.Gate.Snapshot.State);
        Assert.Null(store.Session);
        Assert.Equal(1, store.DeleteCount);
    }

    [Theory]
    [InlineData(13, AccountState.SignedIn)]
    [InlineData(15, AccountState.OfflineExpired)]
    public async Task WithoutNetworkTheOfflineGraceHoldsFourteenDays(int verifiedDaysAgo, AccountState expected)
    {
        var store = Stored(verifiedDaysAgo);
        using var manager = Manager(store, new Handler(_ => throw new HttpRequestException("offline")));

        await manager.LoadAsync();

        Assert.Equal(expected, manager.Gate.Snapshot.State);
        Assert.True(manager.Gate.Snapshot.Offline);
        Assert.NotNull(store.Session);
    }

    [Fact]
    public async Task ATokenNearItsEndIsRefreshed()
    {
        var store = Stored(expiresInDays: 10);
        var http = new Handler(r => r.Path == "/app/auth/refresh"
            ? (200, $$"""{"session_token":"new","expires_at":"{{Later}}"}""") : (200, Me));
        using var manager = Manager(store, http);

        await manager.LoadAsync();

        Assert.Equal("new", store.Session!.Token);
        Assert.NotNull(store.Session.LastRefreshAt);
    }

    [Fact]
    public async Task SignOutForgetsTheSessionAndTellsTheServer()
    {
        var store = Stored();
        var http = new Handler(_ => (200, Me));
        using var manager = Manager(store, http);
        await manager.LoadAsync();

        await manager.SignOutAsync();

        Assert.Null(store.Session);
        Assert.False(manager.Gate.IsUnlocked);
        Assert.Contains(http.Requests, r => r is { Method: "POST", Path: "/auth/logout" });
    }

    [Theory]
    [InlineData(true, "https://api.signal-desk.example/app/auth/open#c=abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ", true)]
    [InlineData(true, "https://elsewhere.example/app/auth/open#c=abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ", false)]
    [InlineData(false, "https://api.signal-desk.example/app/auth/open#c=abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ", false)]
    public async Task WorkspaceOpensThroughAnAllowedHandoffOnly(bool signedIn, string handoff, bool used)
    {
        var http = new Handler(r => r.Path == "/app/auth/handoff" ? (200, $$"""{"url":"{{handoff}}"}""") : (200, Me));
        using var manager = Manager(signedIn ? Stored() : new MemorySessionStore(), http);
        await manager.LoadAsync();

        var url = await manager.BrowserUrlAsync("inspect", ProductInfo.InspectUrl);

        Assert.Equal(used ? handoff : ProductInfo.InspectUrl, url);
    }
}
