/*
 * Manages a signed-in account over HTTP. HttpAccountTransport sends JSON requests, each with its
 * own deadline, and returns the status code with the parsed body. AccountManager uses it to load
 * and verify the stored session, refresh its token, run an email sign-in whose approval is polled,
 * sign out and build browser handoff links. All mutable state is guarded by the sync lock, but
 * network calls run outside it. A result is applied only if the session token or sign-in
 * generation captured before the call still matches.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WiFiStudio.Core;

public sealed class HttpAccountTransport : IAccountTransport,IDisposable
{
    public const string ProductionBase="https://api.signal-desk.example";
    private readonly HttpClient client;
    public HttpAccountTransport(Uri? baseUri=null,HttpMessageHandler? handler=null)
    {
        // The default handler turns off cookies and redirects; a caller-supplied handler replaces
        // it whole, so those settings then do not apply.
        var effective=handler??new HttpClientHandler{UseCookies=false,AllowAutoRedirect=false};
        // The client-wide timeout is disabled because RequestAsync applies its own per-call
        // deadline instead.
        client=new(effective){BaseAddress=baseUri??new(ProductionBase),Timeout=System.Threading.Timeout.InfiniteTimeSpan};
    }
    public async Task<AccountResponse> RequestAsync(string path,string method,object? body,string? bearer,int timeoutSeconds,CancellationToken ct)
    {
        // The linked source ends the exchange on caller cancellation or after timeoutSeconds. For
        // example, 15 caps both sending and reading the body at 15 seconds.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var request=new HttpRequestMessage(new HttpMethod(method),path);
        request.Headers.TryAddWithoutValidation("User-Agent","Wi-Fi Studio/1.1.5 (Windows)");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl=new(){NoStore=true};
        if(bearer!=null)request.Headers.Authorization=new("Bearer",bearer);
        if(body!=null)request.Content=new StringContent(JsonSerializer.Serialize(body,Json.Options),Encoding.UTF8,"application/json");
        using var response=await client.SendAsync(request,deadline.Token);
        string raw=await response.Content.ReadAsStringAsync(deadline.Token);
        // A body that is not JSON leaves root as default, so non-JSON error pages still report
        // their status. Clone keeps the element valid after the document is disposed.
        JsonElement root=default;try{using var document=JsonDocument.Parse(raw);root=document.RootElement.Clone();}catch(JsonException){}
        // Error statuses do not throw here; callers inspect Status. Network failures and timeouts
        // propagate as exceptions.
        return new((int)response.StatusCode,root);
    }
    public void Dispose()=>client.Dispose();
}

public sealed class AccountManager : IDisposable
{
    private const string NetworkError="Can't reach Wi-Fi Studio. Check your internet connection and try again.";
    private readonly ISessionStore store;
    private readonly IAccountTransport transport;
    private readonly IClock clock;
    private readonly IAccountLogger logger;
    private readonly double pollDelayScale;
    private readonly int unknownRetryMs;
    private readonly object sync=new();
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Cancels the active sign-in poll loop; linked to lifetime and null when no sign-in is
    /// pending.
    /// </summary>
    private CancellationTokenSource? poll;
    private AccountSession? session;
    /// <summary>
    /// Stops overlapping checks: a CheckAsync that starts while another runs returns at once.
    /// </summary>
    private bool checkInFlight;
    private DateTimeOffset? lastCheckAt,lastSendAt;
    private string? lastEmail;
    /// <summary>
    /// Bumped by StopPending. Each sign-in captures it, and any later continuation holding a
    /// different value drops its result.
    /// </summary>
    private int generation;
    private System.Threading.Timer? periodic;
    public AccountGate Gate{get;}
    public event Action<AccountSnapshot>? Changed;
    public event Action<SignInEvent>? SignInChanged;
    public event Action<double>? PollScheduled;
    /// <summary>
    /// Replaced by each successful sign-in start so callers can await the latest poll loop.
    /// </summary>
    public Task PollCompletion{get;private set;}=Task.CompletedTask;
    const string HandoffPrefix="https://api.signal-desk.example/app/auth/open#c=";

    public AccountManager(AccountGate gate,ISessionStore store,IAccountTransport transport,IClock? clock=null,IAccountLogger? logger=null,double pollDelayScale=1,int unknownRetryMs=30_000){Gate=gate;this.store=store;this.transport=transport;this.clock=clock??new SystemClock();this.logger=logger??new NullAccountLogger();this.pollDelayScale=pollDelayScale;this.unknownRetryMs=unknownRetryMs;}
    private void Publish(AccountSnapshot s){Gate.Set(s);Changed?.Invoke(s);}
    private void Emit(SignInEvent e)=>SignInChanged?.Invoke(e);
    /// <summary>
    /// Bumping generation first means a poll continuation past its cancellation check still sees
    /// the mismatch under the lock.
    /// </summary>
    private void StopPending(){generation++;poll?.Cancel();poll?.Dispose();poll=null;}

    public async Task LoadAsync()
    {
        // Created once, this timer runs CheckAgainAsync every CheckIntervalHours and discards the
        // returned task.
        lock(sync){periodic??=new(_=>CheckAgainAsync(),null,TimeSpan.FromHours(AccountPolicy.CheckIntervalHours),TimeSpan.FromHours(AccountPolicy.CheckIntervalHours));
        // If the store throws, the state becomes Unknown and a full reload is retried after
        // unknownRetryMs (30 s by default), repeating until it succeeds or the manager is
        // disposed.
        try
        {
            session=store.Load();
            // With no stored session nothing is sent; the CheckAsync below returns at once because
            // session is null.
            if(session==null){Publish(new(AccountState.SignedOut,null,null,false,null,false));return;}
            var offline=AccountPolicy.OfflineSnapshot(session,clock.Now);
            // The stored session is shown as signed in while verification runs; if the offline
            // rules reject it, Unknown is published instead.
            Publish(offline.State==AccountState.SignedIn?offline:new(AccountState.Unknown,null,null,false,null,true));
        }catch{Publish(new(AccountState.Unknown,null,null,false,null,false));logger.Write("check","store_unavailable");_=RetryLoadAsync();return;}
        }
        await CheckAsync();
    }
    /// <summary>
    /// Cancellation by Dispose ends the retry quietly.
    /// </summary>
    private async Task RetryLoadAsync(){try{await Task.Delay(unknownRetryMs,lifetime.Token);await LoadAsync();}catch(OperationCanceledException){}}

    /// <summary>
    /// Unknown means loading never succeeded, so the store is read again before checking.
    /// </summary>
    public Task CheckAgainAsync()=>Gate.Snapshot.State==AccountState.Unknown?LoadAsync():CheckAsync();
    public Task WakeAsync()=>CheckAgainAsync();
    /// <summary>
    /// A check runs only if none has started yet or the last one started more than an hour ago.
    /// </summary>
    public Task NetworkBecameSatisfiedAsync()=>lastCheckAt==null||clock.Now-lastCheckAt>TimeSpan.FromHours(1)?CheckAsync():Task.CompletedTask;

    public async Task CheckAsync()
    {
        string? token;
        // The token is captured so the response can later be matched against the session current
        // at that time.
        lock(sync){if(checkInFlight||session==null)return;checkInFlight=true;lastCheckAt=clock.Now;token=session.Token;}
        AccountResponse? parsed=null;
        try{parsed=await transport.RequestAsync("/account/me","GET",null,token,15,lifetime.Token);}catch{}
        bool retry=false,shouldRefresh=false;
        lock(sync)
        {
            checkInFlight=false;
            // If a refresh, sign-in or sign-out replaced the token meanwhile, this response is
            // discarded, and the check repeats if a session still exists.
            if(session?.Token!=token)retry=session!=null;
            else
            {
                // Only a 401 for the still-current token signs out, so a stale rejection cannot
                // end a newer session.
                if(parsed?.Status==401){Clear401("check");return;}
                // Any other status, or a failed request (parsed null), falls back to the offline
                // snapshot of the stored session.
                if(parsed?.Status!=200){Publish(AccountPolicy.OfflineSnapshot(session!,clock.Now));logger.Write("check","offline",parsed?.Status);return;}
                var account=parsed.Json;
                // Email keeps its stored value if the response lacks one; Inspect and Plan are
                // overwritten even when absent.
                var updated=session with
                {
                    Email=Json.Text(Json.Child(account,"user"),"email")??session.Email,
                    Inspect=AccountPolicy.IsJsonTrue(Json.Child(Json.Child(account,"access"),"inspect")),
                    Plan=Json.Text(Json.Child(account,"licence"),"plan"),
                    LastVerifiedAt=clock.Now
                };
                // Session is replaced only after the save succeeds, keeping memory and store in
                // step; a failed save keeps the old session and publishes the offline snapshot.
                try{store.Save(updated);session=updated;Publish(AccountPolicy.VerifiedSnapshot(updated));logger.Write("check",updated.Inspect?"inspect":"no_inspect",200);
                    // LastRefreshAt counts only if the current expiry equals the one recorded at
                    // the last refresh within 1 s. For example, expiries 10:00:00.4 and 10:00:00.0
                    // match, meaning the token was not replaced since.
                    var refreshed=updated.LastRefreshExpiry!=null&&Math.Abs((updated.LastRefreshExpiry.Value-updated.ExpiresAt).TotalSeconds)<1?updated.LastRefreshAt:null;
                    shouldRefresh=AccountPolicy.ShouldRefresh(updated,clock.Now,refreshed);
                }
                catch{logger.Write("check","store_error",200);Publish(AccountPolicy.OfflineSnapshot(session!,clock.Now));}
            }
        }
        // The follow-up runs after the lock is released, since awaiting inside a lock is not
        // allowed.
        if(retry)await CheckAsync();else if(shouldRefresh)await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        string? token;AccountResponse parsed;
        lock(sync)token=session?.Token;if(token==null)return;
        // A network failure only logs; the current token stays in use.
        try{parsed=await transport.RequestAsync("/app/auth/refresh","POST",null,token,15,lifetime.Token);}
        catch{logger.Write("refresh","network_error");return;}
        lock(sync)
        {
            if(session?.Token!=token)return;
            if(parsed.Status==401){Clear401("refresh");return;}
            var tokenText=Json.Text(parsed.Json,"session_token");var expiry=AccountPolicy.ParseDate(Json.Text(parsed.Json,"expires_at"));
            // A malformed success is ignored and the existing token kept.
            if(parsed.Status!=200||string.IsNullOrEmpty(tokenText)||expiry==null){logger.Write("refresh","error",parsed.Status);return;}
            // LastRefreshExpiry is set equal to the new ExpiresAt; CheckAsync compares these two.
            var next=session with{Token=tokenText,ExpiresAt=expiry.Value,LastRefreshAt=clock.Now,LastRefreshExpiry=expiry};
            try{store.Save(next);session=next;logger.Write("refresh","success",200);}
            catch{logger.Write("refresh","store_error",200);}
        }
    }
    /// <summary>
    /// Called with the lock held. Memory is cleared and any sign-in cancelled first, so the user is
    /// signed out locally even if deleting the store fails.
    /// </summary>
    private void Clear401(string eventName)
    {
        session=null;StopPending();
        try{store.Delete();}catch{logger.Write(eventName,"store_error",401);}
        Publish(new(AccountState.SignedOut,null,null,false,null,false));logger.Write(eventName,"unauthorized",401);
    }

    public async Task StartSignInAsync(string email)
    {
        email=email.Trim();
        int g;
        lock(sync)
        {
            // An invalid address only emits a message; any pending sign-in keeps running.
            if(!AccountPolicy.ValidEmail(email)){Emit(new("message","Enter a valid email address.",null,null,null));return;}
            // Starting cancels any previous poll and captures the new generation.
            StopPending();g=generation;lastEmail=email;Publish(new(AccountState.SigningIn,null,null,false,null,false));
        }
        AccountResponse? start=null;
        try{start=await transport.RequestAsync("/app/auth/start","POST",Json.Obj(("email",email),("client",ProductInfo.Client),("client_version",ProductInfo.Version)),null,15,lifetime.Token);}
        catch{}
        lock(sync)
        {
            // A later start, cancel, sign-out or 401 changed the generation, so this response is
            // dropped.
            if(g!=generation)return;
            var j=start?.Json ?? default;
            string?id=Json.Text(j,"login_id"),secret=Json.Text(j,"device_secret"),code=Json.Text(j,"user_code");
            var expires=Json.Number(j,"expires_in");var interval=Json.Number(j,"interval");
            if(start?.Status!=200||id==null||secret==null||code==null||expires==null||!(expires.Value>0)||interval==null)
            {
                // Only 400 and 429 may show the server's error text; every other failure shows the
                // generic network message.
                bool known=start?.Status is 400 or 429;
                EndPending(known?Json.Text(j,"error")??NetworkError:NetworkError,"error",start?.Status);return;
            }
            // lastSendAt lets SendAgainAsync resend only after 60 seconds, the same time sent in
            // the waiting event.
            var now=clock.Now;lastSendAt=now;poll=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            Emit(new("waiting",null,email,code,now.AddSeconds(60)));logger.Write("signin","waiting",200);
            // The interval is at least 2 s (a value of 1 becomes 2); the deadline is now plus
            // expires_in.
            PollCompletion=PollAsync(g,id,secret,now.AddSeconds(expires.Value),Math.Max(2,interval.Value),poll.Token);
        }
    }

    private async Task PollAsync(int g,string id,string secret,DateTimeOffset expires,double interval,CancellationToken ct)
    {
        // Returns to the caller at once, so even the first PollScheduled call happens outside the
        // caller's locked section.
        await Task.Yield();
        try
        {
        while(!ct.IsCancellationRequested)
        {
            // The handler sees the unscaled interval while the wait is scaled: interval 5 with
            // scale 0.01 waits 50 ms.
            PollScheduled?.Invoke(interval);await Task.Delay(TimeSpan.FromSeconds(interval*pollDelayScale),ct);
            lock(sync)
            {
                if(g!=generation)return;
                if(clock.Now>=expires){EndPending("That sign-in link has expired. Send a new one.","expired");return;}
            }
            AccountResponse? parsed=null;
            // Cancelling the poll token aborts the request and ends the loop silently; other
            // failures, including timeouts, leave parsed null.
            try{parsed=await transport.RequestAsync("/app/auth/poll","POST",Json.Obj(("login_id",id),("device_secret",secret)),null,15,ct);}
            catch(OperationCanceledException)when(ct.IsCancellationRequested){return;}
            catch{}
            bool succeeded=false;
            lock(sync)
            {
                if(g!=generation)return;
                string?state=parsed?.Status==200?Json.Text(parsed.Json,"state"):null;
                // A non-200 response or missing state shows the network message but keeps polling.
                if(state==null){Emit(new("message",NetworkError,null,null,null));logger.Write("signin",parsed==null?"network_error":"error",parsed?.Status);continue;}
                // Each slow_down doubles the wait (2, 4, 8 s); unrecognised states just poll
                // again.
                if(state=="slow_down")interval*=2;
                else if(state=="denied"){EndPending("Sign-in was cancelled from the email link.","denied");return;}
                else if(state=="expired"){EndPending("That sign-in link has expired. Send a new one.","expired");return;}
                else if(state=="approved")
                {
                    var tokenText=Json.Text(parsed!.Json,"session_token");var email=Json.Text(parsed.Json,"email");var exp=AccountPolicy.ParseDate(Json.Text(parsed.Json,"expires_at"));
                    if(string.IsNullOrEmpty(tokenText)||email==null||exp==null){EndPending(NetworkError,"invalid_response");return;}
                    // The new session holds only token, expiry and email; the CheckAsync below
                    // fills in the rest.
                    var created=new AccountSession(tokenText,exp.Value,email,null,false,null,null,null);
                    // StopPending bumps the generation, so no other continuation of this attempt
                    // applies results after approval.
                    try{store.Save(created);session=created;StopPending();logger.Write("signin","approved",200);Emit(new("approved",null,null,null,null));succeeded=true;}
                    catch{EndPending(NetworkError,"store_error");return;}
                }
            }
            if(succeeded){await CheckAsync();return;}
            parsed=null;
        }
        }catch(OperationCanceledException)when(ct.IsCancellationRequested){}
    }

    /// <summary>
    /// Expects the lock held; status defaults to 200 in the log entry.
    /// </summary>
    private void EndPending(string message,string outcome,int? status=200){StopPending();Publish(new(AccountState.SignedOut,null,null,false,null,false));logger.Write("signin",outcome,status);Emit(new("message",message,null,null,null));}
    /// <summary>
    /// The lock is re-entrant, so StartSignInAsync's first locked step runs while this lock is
    /// still held.
    /// </summary>
    public Task SendAgainAsync(){lock(sync)return lastEmail==null||lastSendAt==null||clock.Now-lastSendAt<TimeSpan.FromSeconds(60)?Task.CompletedTask:StartSignInAsync(lastEmail);}
    /// <summary>
    /// Reverts to signed out only if a sign-in was in progress, but always emits ended.
    /// </summary>
    public void CancelSignIn(){lock(sync){StopPending();if(Gate.Snapshot.State==AccountState.SigningIn)Publish(new(AccountState.SignedOut,null,null,false,null,false));Emit(new("ended",null,null,null,null));}}
    public async Task SignOutAsync()
    {
        // Setting the gate before taking the lock closes it at once even if the lock is busy;
        // listeners are notified by Publish below.
        Gate.Set(new(AccountState.SignedOut,null,null,false,null,false));
        string?token;
        lock(sync){StopPending();lastEmail=null;lastSendAt=null;token=session?.Token;session=null;Publish(new(AccountState.SignedOut,null,null,false,null,false));
            try{store.Delete();}catch{logger.Write("signout","store_error");}logger.Write("signout","local");}
        // Remote logout is best effort with a 3 s limit, after local state is already gone; its
        // outcome is only logged.
        if(token!=null)try{var response=await transport.RequestAsync("/auth/logout","POST",null,token,3,lifetime.Token);logger.Write("signout","remote",response.Status);}catch{logger.Write("signout","remote_error");}
    }

    public async Task<string> BrowserUrlAsync(string target,string fallback)
    {
        if(target!="inspect"&&target!="survey")return fallback;
        // A token is used only while the gate is unlocked; otherwise the fallback is returned
        // without a request.
        string?token;lock(sync)token=Gate.IsUnlocked?session?.Token:null;
        if(token==null)return fallback;
        try
        {
            var parsed=await transport.RequestAsync("/app/auth/handoff","POST",Json.Obj(("to",target)),token,10,lifetime.Token);
            string?value=parsed.Status==200?Json.Text(parsed.Json,"url"):null;
            logger.Write("handoff",value!=null&&HandoffUrlAllowed(value)?"ok":"fallback",parsed.Status);
            // A missing URL, an error status or a URL that fails the prefix check all yield the
            // fallback.
            return value!=null&&HandoffUrlAllowed(value)?value:fallback;
        }catch{logger.Write("handoff","network_error");return fallback;}
    }
    /// <summary>
    /// After the fixed prefix, exactly 43 letters, digits, underscores or hyphens must remain; \z
    /// also rejects a trailing newline.
    /// </summary>
    public static bool HandoffUrlAllowed(string url)=>url.StartsWith(HandoffPrefix,StringComparison.Ordinal)&&Regex.IsMatch(url[HandoffPrefix.Length..],"\\A[A-Za-z0-9_-]{43}\\z");
    /// <summary>
    /// Cancelling lifetime ends poll loops, load retries and in-flight requests.
    /// </summary>
    public void Dispose(){lock(sync){StopPending();lifetime.Cancel();periodic?.Dispose();lifetime.Dispose();}}
}
