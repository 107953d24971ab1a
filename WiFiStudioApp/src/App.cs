using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;
using WiFiStudio.Core;
using WiFiStudio.Server;
using WiFiStudio.Wlan;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Timer = System.Windows.Threading.DispatcherTimer;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace WiFiStudio.App;

/// <summary>The tray shell: one instance, tray-only, autostart.</summary>
public partial class App : Application
{
    private const string MutexName = "Local\\WeltaVan.WiFiStudio.Windows.v1";

    // A second launch has to reach the instance already running: a mutex only
    // ever reported "already running" and left the user with nothing on screen.
    private const string ShowEventName = "Local\\WeltaVan.WiFiStudio.Windows.v1.Show";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Marks "the window has been shown at least once", so a sign-in start (which
    // carries --background) stays in the tray while a manual start shows window.
    private const string ShownMarker = "window-shown";

    private readonly AccountGate gate = new();
    private readonly RadioLease radio = new();
    private readonly CachingLinkSource linkCache = new();
    private readonly LateWlan radioApi = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly UnobservedTaskLog unobserved = new();

    private Mutex? mutex;
    private EventWaitHandle? showEvent;
    private NotifyIcon? tray;
    private LocalServer? server;
    private NativeWlanClient? wlan; // owned by radioApi; disposed there
    private AccountManager? account;
    private HttpAccountTransport? transport;
    private SignInWindow? window;
    private StatusWindow? statusWindow;
    private Timer? retry, statusTimer, sensorTimer;
    private ScanService? scans;
    private MeasureEngine? engine;
    private string? clash;
    private string? failure;
    private bool starting, sensorBusy;
    private bool ready;
    private bool locationAuthorised = true, locationKnown;
    private string wifiLine = "Wi-Fi status is loading";
    private bool showWindow;
    private int sensorPhase;
    private int sampling; // one radio sample at a time	
    private AssureCoordinator? assure;
    private PairWindow? pairWindow;
    private int locationRequested;

    public App()
    {
        // Everything is caught and logged - including async faults the window
        // never observed, and an unhandled exception that arrives as a plain
        // object - so a failure always leaves a trail.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)), "AppDomain");
        // Marking the exception handled keeps the dispatcher running, so the tray survives an
        // error raised in a click handler.
        DispatcherUnhandledException += (_, e) =>
        {
            Report(e.Exception, "Dispatcher");
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // The task is marked observed before logging, so it counts as observed even if logging
            // fails.
            e.SetObserved(); // keeps the host process alive; never let a logger throw
            try
            {
                var fault = unobserved.Entry(e.Exception);
                if (fault is not null) AppLog.Write(fault.Message, fault.Error);
            }
            catch { /* the handler must not throw */ }
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The --dns-check start returns before any tray, mutex or server exists. With ShutdownMode
        // set to OnExplicitShutdown, the process stays alive until something calls Shutdown.
        if (HasArg("--dns-check"))
        {
            DnsCheck.Run();
            return;
        }
        AppLog.Write($"OnStartup, before the single-instance check");
        try
        {
            if (HasArg("--selftest"))
            {
                SelfTest.Run();
                return;
            }
            // The tray is created before the instance check, so even a second launch briefly shows
            // an icon. The listener is started before the show event exists and polls until it
            // appears.
            CreateTray();
            ListenForShow();
            _ = AfterInstanceCheckAsync();
        }
        catch (Exception ex)
        {
            Report(ex, "startup");
        }
    }

    private async Task AfterInstanceCheckAsync()
    {
        try
        {
            // Yielding at ApplicationIdle lets the tray icon draw before the instance check, which
            // can stall for seconds, begins.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            if (!await TryBecomeOwnerAsync())
            {
                SignalRunningInstance();
                Shutdown();
                return;
            }
            showWindow = ShouldShowWindow();
            if (showWindow) Present();

            retry = new Timer { Interval = TimeSpan.FromSeconds(30) };
            retry.Tick += async (_, _) => { if (server is null) await StartServerAsync(); };
            retry.Start();

            statusTimer = new Timer { Interval = TimeSpan.FromSeconds(5) };
            statusTimer.Tick += (_, _) => RefreshMenu();
            statusTimer.Start();

            await ContinueAsync();
        }
        catch (Exception ex)
        {
            Report(ex, "startup");
        }
    }

    /// <summary>Returns false when another instance already owns the app. A
    /// second launch then signals that instance and shuts down.</summary>
    private async Task<bool> TryBecomeOwnerAsync()
    {
        AppLog.Write("start single-instance check");
        var watch = Stopwatch.StartNew();
        // The wait can be slow when the previous process is still releasing.
        // The tray stays up either way; only the second launch waits for this.
        var check = Task.Run(AcquireMutex);
        var finished = await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(2)));
        if (finished != check)
        {
            AppLog.Write($"single-instance check still running after {watch.ElapsedMilliseconds} ms; tray stays up");
            failure ??= "The single-instance check is taking too long. Wi-Fi Studio is still running.";
            RefreshMenu();
            // A second launch passes the same check, so a "couldn't determine"
            // result must not mean the app does not start.
            _ = check.ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    AppLog.Write("single-instance check failed", t.Exception?.GetBaseException());
                    return;
                }
                if (t.Result)
                {
                    AppLog.Write($"single-instance check finished after the timeout ({watch.ElapsedMilliseconds} ms)");
                    return;
                }
                // Shutdown and the signal must run on the UI thread. The continuation runs on the
                // default scheduler and so has to marshal back here.
                _ = Dispatcher.BeginInvoke(() =>
                {
                    AppLog.Write("this launch lost the single-instance check");
                    SignalRunningInstance();
                    Shutdown();
                });
            }, TaskScheduler.Default);
            // A timed-out check returns true so this launch carries on as the owner. If the check
            // later reports that another instance holds the mutex, the continuation below signals
            // that instance and shuts this one down.
            return true;
        }
        try
        {
            var owns = await check;
            AppLog.Write($"done single-instance check ({watch.ElapsedMilliseconds} ms)");
            return owns;
        }
        catch (Exception ex)
        {
            // An unexpected mutex failure must not kill the only copy.
            AppLog.Write("single-instance check failed; continuing", ex);
            return true;
        }
    }

    private bool AcquireMutex()
    {
        EventWaitHandle? show = null;
        try
        {
            // The show event is created before the mutex is tested, so a second launch that finds
            // the mutex taken can open it. Only the owner hands it to the listener thread, which
            // polls the field: a second launch waiting on the same auto-reset event could take its
            // own signal.
            show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            mutex = new Mutex(false, MutexName, out var createdNew);
            try
            {
                // WaitOne(0) never blocks. It runs on a pool thread, and a mutex taken there is
                // abandoned once that thread retires, so whether this launch created the name is
                // what tells it that no other instance holds it.
                if (createdNew && mutex.WaitOne(0))
                {
                    showEvent = show;
                    AppLog.Write("single instance acquired");
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous process died without releasing it. We now own it.
                showEvent = show;
                AppLog.Write("single instance was abandoned; taking over");
                return true;
            }
            show.Dispose();
            AppLog.Write("another instance is running");
            return false;
        }
        catch (Exception ex)
        {
            showEvent = show;
            AppLog.Write("single-instance check failed; continuing", ex);
            return true; // fail open rather than refusing to start at all
        }
    }

    /// <summary>Asks a running copy to present its window. Empty "already running"
    /// with nothing visible was the reported complaint: a second launch looked
    /// like the app had crashed.</summary>
    private void SignalRunningInstance()
    {
        try
        {
            using var signal = EventWaitHandle.OpenExisting(ShowEventName);
            signal.Set();
            AppLog.Write("asked the running instance to show its window");
        }
        catch (Exception ex)
        {
            AppLog.Write("could not signal the running instance", ex);
            Report(ex, "already running");
        }
    }

    /// <summary>Listens for a second launch on a background thread and marshals
    /// the request to the UI thread.</summary>
    private void ListenForShow()
    {
        _ = Task.Run(() =>
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    // The field is read once into a local because AcquireMutex sets it from
                    // another thread.
                    var signal = showEvent;
                    if (signal is null)
                    {
                        // The tray comes up before the mutex is taken, so a
                        // second launch may land before the handle exists.
                        Thread.Sleep(200);
                        continue;
                    }
                    // The 500 ms timeout lets the loop see the lifetime cancellation without
                    // needing a separate wake-up.
                    if (signal.WaitOne(500))
                        _ = Dispatcher.BeginInvoke(Present);
                }
            }
            catch (Exception ex) when (!lifetime.IsCancellationRequested)
            {
                AppLog.Write("show listener stopped", ex);
            }
        });
    }

    /// <summary>The tray stays up after the first window closes: closing it must
    /// not lose the account, the local server or the tracking session. Quit is
    /// an explicit tray action. A background start (sign-in) keeps the window
    /// shut until someone opens it by hand; that decision is "have we shown the
    /// window before", read from a marker the first Present writes.</summary>
    private bool ShouldShowWindow()
    {
        var background = HasArg("--background");
        var seen = File.Exists(Path.Combine(AppStorage.DirectoryPath, ShownMarker));
        // A window is shown on every manual start. A --background start shows one only if the
        // marker file is missing, that is, the first time ever. For example, the first sign-in
        // after install still opens the window once.
        var show = !background || !seen;
        AppLog.Write(show ? "opening a window" : "background start; window already shown once");
        return show;
    }

    private void CreateTray()
    {
        var watch = Stopwatch.StartNew();
        tray = new NotifyIcon
        {
            Icon = TrayArtwork.Create(),
            Text = ProductInfo.Name,
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        tray.ContextMenuStrip.Opening += (_, _) => RefreshMenu();
        // A double-click answers "where is the app?": an already-open window
        // comes forward rather than being ignored.
        tray.DoubleClick += (_, _) => Present();
        AppLog.Write($"tray icon visible ({watch.ElapsedMilliseconds} ms)");
        RefreshMenu();
    }

    /// <summary>Everything that reads or talks is started off the UI thread, and
    /// only after the window has had its first frame.</summary>
    private async Task ContinueAsync()
    {
        try
        {
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            AppLog.Write("dispatcher idle; Wi-Fi setup starts off the UI thread");

            try
            {
                await Task.Run(() =>
                {
                    NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("network notifications unavailable", ex);
            }
            try { SystemEvents.PowerModeChanged += PowerModeChanged; }
            catch (Exception ex) { AppLog.Write("power notifications unavailable", ex); }

            await OpenWlanAsync();
            await BuildServicesAsync();
            await StartServerAsync();

            if (account is not null)
            {
                var watch = Stopwatch.StartNew();
                AppLog.Write("start account load");
                try
                {
                    await account.LoadAsync();
                    AppLog.Write($"done account load ({watch.ElapsedMilliseconds} ms)");
                }
                catch (Exception ex) { Note("account load", ex); }
            }
            // A paired sensor gets its first reading and poll right away, rather than waiting up
            // to 60 s for the twelfth tick.
            if (assure?.IsPaired == true)
                _ = SensorStartAsync(); // first reading at once, no second-tick wait

            // Permission is asked after the window is up and the services are
            // built.
            EnsureLocation();
            _ = SampleLoopAsync(lifetime.Token);

            await Dispatcher.InvokeAsync(() =>
            {
                sensorTimer = new Timer { Interval = TimeSpan.FromSeconds(5) };
                sensorTimer.Tick += async (_, _) => await SensorTickAsync();
                sensorTimer.Start();

                // Ready is latched here, or later by AdoptWlan when a late radio clears its timeout.
                // A failure recorded earlier in startup leaves the menu showing that failure
                // instead of the account state.
                ready = failure is null;
                RefreshMenu();
                ApplyStatus();
                if (showWindow && !gate.IsUnlocked) ShowSignIn();
            });
            AppLog.Write(failure is null ? "startup complete" : "startup complete with " + failure);
        }
        catch (Exception ex)
        {
            Note("startup continuation", ex);
            await Dispatcher.InvokeAsync(RefreshMenu);
        }
    }

    private async Task OpenWlanAsync()
    {
        var watch = Stopwatch.StartNew();
        AppLog.Write("start wlan open");

        // The constructor touches the WLAN API, which can block indefinitely.
        var open = Task.Run(() => new NativeWlanClient());
        var finished = await Task.WhenAny(open, Task.Delay(TimeSpan.FromSeconds(8)));
        if (finished != open)
        {
            AppLog.Write($"wlan open still running after {watch.ElapsedMilliseconds} ms; tray stays up");
            failure ??= "Wi-Fi is taking too long to start. The tray is still running.";
            _ = open.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                    _ = Dispatcher.BeginInvoke(() => AdoptWlan(t.Result));
                else if (t.IsFaulted)
                    Note("wlan open", t.Exception?.GetBaseException());
            }, TaskScheduler.Default);
            await Dispatcher.InvokeAsync(RefreshMenu);
            return;
        }
        try
        {
            AdoptWlan(await open);
            AppLog.Write($"done wlan open ({watch.ElapsedMilliseconds} ms)");
        }
        catch (Exception ex) { Note("wlan open", ex); }
    }

    /// <summary>Publishes an opened WLAN client. On the UI thread only - the
    /// services and the authorisation check above read these fields.</summary>
    private void AdoptWlan(NativeWlanClient client)
    {
        // The slow WLAN open can finish through the timeout continuation after another client has
        // been adopted. Only the first client is kept and any later one is disposed, so one native
        // handle is ever live.
        if (radioApi.Inner is not null) // lost a race; never two radios
        {
            client.Dispose();
            return;
        }
        radioApi.Inner = client;
        wlan = client;
        // Only the WLAN timeout message is cleared once the radio arrives; a failure from any
        // other step stays on show. Startup has latched ready once the sensor timer exists, so a
        // late radio sets it here.
        if (failure is not null && failure.StartsWith("Wi-Fi is taking too long", StringComparison.Ordinal))
        {
            failure = null;
            if (sensorTimer is not null) ready = true;
        }
        AppLog.Write("wlan handle ready");
        EnsureLocation();
        RefreshMenu();
    }

    private void EnsureLocation()
    {
        // Without a radio there is nothing to authorise. The flag is not set here, so a later
        // AdoptWlan can still make the request.
        if (radioApi.Inner is null) return;
        // The Exchange lets the location prompt run once per process, whether it comes from
        // ContinueAsync or from a late AdoptWlan.
        if (Interlocked.Exchange(ref locationRequested, 1) != 0) return;
        _ = RequestLocationAsync();
    }

    private async Task BuildServicesAsync()
    {
        var watch = Stopwatch.StartNew();
        AppLog.Write("start account and sensor setup");
        try
        {
            await Task.Run(() =>
            {
                var clock = new SystemClock();
                transport = new HttpAccountTransport();
                account = new AccountManager(gate, new DpapiSessionStore(), transport);
                scans = new ScanService(radioApi, gate, radio, clock, new VendorLookup());
                AppLog.Write("start device-id");
                var deviceId = AppStorage.DeviceId();
                AppLog.Write("done device-id");
                engine = new MeasureEngine(radioApi, new WiFiGatewayFinder(), new WindowsPingSampler(), clock,
                    deviceId, radio);
                assure = new AssureCoordinator(linkCache, new WindowsSensorProbes(new WindowsPingSampler()),
                    new WlanNeighbourScanner(radioApi), new AssureClient(new HttpClientHandler()), new DpapiSensorStore(),
                    new LeaseRadioGate(radio), clock, new VendorLookup());
                assure.LogFolder = AppLog.Folder;
            });
            if (account is not null)
                account.Changed += _ => Dispatcher.BeginInvoke(RefreshMenu);
            // A Sign in clicked before the account existed left a note that now no longer holds.
            if (account is not null && failure == "Sign-in is still starting.") failure = null;
            if (assure is not null)
                assure.Notice += text => _ = Dispatcher.BeginInvoke(() =>
                    tray?.ShowBalloonTip(4000, "Wi-Fi Studio", text, ToolTipIcon.Info));
            AppLog.Write($"done account and sensor setup ({watch.ElapsedMilliseconds} ms)");
        }
        catch (Exception ex) { Note("account and sensor setup", ex); }
    }

    private async Task RequestLocationAsync()
    {
        if (radioApi.Inner is null) return;
        var watch = Stopwatch.StartNew();
        AppLog.Write("start location request");
        try
        {
            // RequestOnceAsync is started on the UI thread, presumably because the permission
            // prompt needs it. The 10 s WaitAsync bounds only the waiting; the request itself may
            // keep running.
            await Dispatcher.InvokeAsync(() => radioApi.Inner!.Location.RequestOnceAsync()).Task.Unwrap()
                .WaitAsync(TimeSpan.FromSeconds(10));
            AppLog.Write($"done location request ({watch.ElapsedMilliseconds} ms)");
        }
        catch (TimeoutException)
        {
            AppLog.Write($"location request timed out ({watch.ElapsedMilliseconds} ms)");
            failure ??= "Location permission did not finish. Wi-Fi Studio is still running.";
            await Dispatcher.InvokeAsync(RefreshMenu);
        }
        catch (Exception ex)
        {
            AppLog.Write("location request failed", ex);
        }
    }

    private async Task SampleLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Both the radio and the coordinator have to exist before a sample is taken. The
            // CompareExchange claims the sampling flag, so a slow read from an earlier pass stops
            // a new one from starting.
            if (radioApi.Inner is not null && assure is not null
                && Interlocked.CompareExchange(ref sampling, 1, 0) == 0)
            {
                var read = Task.Run(() =>
                {
                    var sample = new WlanSensorLinkSource(radioApi).Read();
                    linkCache.Publish(sample);
                    return (line: assure.View.WifiLine ?? "Wi-Fi",
                        authorised: radioApi.LocationAuthorised);
                }, ct);
                // Never affect Wi-Fi from the UI thread, and never ask twice.
                if (await Task.WhenAny(read, Task.Delay(3000, ct)) == read)
                {
                    try
                    {
                        var sample = await read;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            wifiLine = sample.line;
                            locationAuthorised = sample.authorised;
                            locationKnown = true;
                        });
                    }
                    catch (Exception ex) { AppLog.Write("wifi sample", ex); }
                    finally { Interlocked.Exchange(ref sampling, 0); }
                }
                else
                {
                    AppLog.Write("wifi sample timed out");
                    // After a timeout the read task is abandoned rather than awaited, so this
                    // continuation is the only thing that clears the flag. Without it, sampling
                    // would stay stuck at 1 and no later sample would ever run.
                    _ = read.ContinueWith(t =>
                    {
                        if (t.IsFaulted) AppLog.Write("wifi sample", t.Exception?.GetBaseException());
                        Interlocked.Exchange(ref sampling, 0);
                    }, TaskScheduler.Default);
                }
            }
            try { await Task.Delay(5000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task StartServerAsync()
    {
        // The starting flag and the null services guard against the 30 s retry timer overlapping a
        // start still in progress, or firing before BuildServicesAsync has run.
        if (starting || scans is null || engine is null) return;
        starting = true;
        var watch = Stopwatch.StartNew();
        AppLog.Write("start local server");
        try
        {
            server = await LocalServer.StartAsync(scans, gate, engine, radio, 7099);
            clash = null;
            AppLog.Write($"done local server ({watch.ElapsedMilliseconds} ms)");
        }
        catch (IOException)
        {
            clash = PortClashProbe.Message(await PortClashProbe.ProbeAsync());
            AppLog.Write("local server port in use: " + clash);
        }
        catch (Exception ex) { Note("local server", ex); }
        finally
        {
            starting = false;
            await Dispatcher.InvokeAsync(RefreshMenu);
        }
    }

    private void RefreshMenu()
    {
        var menu = tray?.ContextMenuStrip;
        if (menu is null) return;
        // Menu items are disposed before being cleared because Clear alone does not release them,
        // and the menu is rebuilt every 5 s as well as each time it opens.
        foreach (var item in menu.Items.Cast<ToolStripItem>().ToArray()) item.Dispose();
        menu.Items.Clear();

        var snapshot = gate.Snapshot;
        // The order of precedence is a port clash, then the first failure, then startup progress,
        // then account state. Location is checked last, and only once a sample has actually
        // reported it.
        var status = clash ?? failure ?? (!ready
            ? "Starting…"
            : !gate.IsUnlocked
                ? snapshot.State == AccountState.WrongEdition ? "Inspect is not included"
                : snapshot.State == AccountState.Offline ? "Internet connection needed"
                : "Signed out"
                : locationKnown && !locationAuthorised ? "Location needed" : "Ready");

        menu.Items.Add(new ToolStripMenuItem(status) { Enabled = false });
        menu.Items.Add(new ToolStripMenuItem(wifiLine) { Enabled = false });
        if (snapshot.Email is not null)
            menu.Items.Add(new ToolStripMenuItem(
                "Signed in as " + snapshot.Email + (snapshot.Offline ? " (offline)" : "")) { Enabled = false });
        if (!gate.IsUnlocked) Item("Sign in…", ShowSignIn);
        if (snapshot.SessionExists) Item("Sign out", async () => { if (account is not null) await account.SignOutAsync(); });

        menu.Items.Add(new ToolStripSeparator());
        AddSensor(menu);
        Item("Open Inspect", () => OpenSignedIn("inspect", ProductInfo.InspectUrl));
        Item("Open Survey", () => OpenSignedIn("survey", ProductInfo.SurveyUrl));
        Item("Create a free account…", () => Open("https://weltavan.netlify.app/inspect-download/?src=windows-app"));
        Item("Open Location settings…", () => Open("ms-settings:privacy-location"));
        var autostart = Item("Start at sign-in", ToggleAutostart);
        using (var key = Registry.CurrentUser.OpenSubKey(RunPath))
            autostart.Checked = key?.GetValue("WiFiStudio") is not null;

        menu.Items.Add(new ToolStripSeparator());
        Item("Open log folder", OpenLogFolder);
        Item("About", () => MessageBox.Show(
            $"Wi-Fi Studio for Windows\nVersion 1.1.5\n" +
            $"Assure sensor win-1.1.5\nby The WiFi Connection\n\n" +
            $"Wi-Fi connection and nearby networks only. No location coordinates are collected." +
            $"\n\nLog:\n{AppLog.CurrentFile}", "About Wi-Fi Studio"));
        Item("Quit", () => Shutdown());
        ApplyStatus();

        ToolStripMenuItem Item(string title, Action action)
        {
            var item = new ToolStripMenuItem(title);
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
    }

    private void ApplyStatus()
    {
        if (statusWindow is null) return;
        var snapshot = gate.Snapshot;
        // The status window puts failure before clash, which is the reverse of the tray menu's
        // order.
        var status = failure ?? clash ?? (ready
            ? snapshot.Email is not null ? "Signed in as " + snapshot.Email : "Wi-Fi Studio is running"
            : "Starting Wi-Fi Studio…");
        var detail = wifiLine + "\n\nWi-Fi Studio is running in the system tray.\nLog: " + AppLog.CurrentFile;
        statusWindow.Set(status, detail, ready && !gate.IsUnlocked);
    }

    private void AddSensor(ContextMenuStrip menu)
    {
        if (assure is null) return;
        var view = assure.View;
        var sub = new ToolStripMenuItem("Assure sensor") { AccessibleName = "Assure sensor" };
        var last = view.LastReadingAt is null ? "no reading yet" : "last reading " + HM(view.LastReadingAt);
        sub.DropDownItems.Add(new ToolStripMenuItem(view.Paired
            ? view.PairLine + " · " + last : "Not paired") { Enabled = false });
        if (!view.Paired)
            sub.DropDownItems.Add(MenuItem("Pair with code…", ShowPair));
        else
            sub.DropDownItems.Add(MenuItem("Unpair…", ConfirmUnpair));
        sub.DropDownItems.Add(MenuItem("Open Assure", () => Open("https://weltavan.netlify.app/assure/")));
        menu.Items.Add(sub);

        var remote = MenuItem("Allow remote scans", () => assure.SetAllowRemoteScans(!assure.View.AllowRemoteScans));
        remote.Checked = view.AllowRemoteScans;
        menu.Items.Add(remote);
        var scanLine = view.LastScanAt is null ? "Last nearby scan: none yet"
            : "Last nearby scan " + HM(view.LastScanAt);
        var roamLine = view.LastRoam is null ? "Last roam: none yet"
            : "Last roam " + HM(view.LastRoam.At) + ": " + SensorQueue.FormatRoam(view.LastRoam);
        menu.Items.Add(new ToolStripMenuItem(scanLine + " · " + roamLine) { Enabled = false });
        menu.Items.Add(MenuItem("Scan nearby networks now", () =>
        {
            if (assure is not null) _ = ScanNearbyAsync();
        }));
        if (!string.IsNullOrEmpty(view.Banner))
            menu.Items.Add(new ToolStripMenuItem(view.Banner) { Enabled = false });
    }

    private async Task ScanNearbyAsync()
    {
        if (assure is null) return;
        try { await Task.Run(() => assure.ScanNearbyAsync(CancellationToken.None)); }
        catch (Exception ex) { Note("nearby scan", ex); }
        await Dispatcher.InvokeAsync(RefreshMenu);
    }

    private static ToolStripMenuItem MenuItem(string title, Action action)
    {
        var item = new ToolStripMenuItem(title) { AccessibleName = title };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Timestamps are Unix milliseconds, shown in local time. A null value gives an empty string.
    /// </summary>
    private static string HM(long? ms)
    {
        if (ms is null) return "";
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).ToLocalTime();
        return local.ToString("HH:mm");
    }

    private void ShowPair()
    {
        if (assure is null) return;
        if (pairWindow is null)
        {
            pairWindow = new PairWindow(assure) { Icon = TrayArtwork.WindowImage() };
            pairWindow.Closed += (_, _) => pairWindow = null;
        }
        pairWindow.Show();
        pairWindow.Activate();
    }

    private void ConfirmUnpair()
    {
        if (assure is null) return;
        if (MessageBox.Show("This PC stops sending readings. Remove the sensor in Assure as well.",
            "Unpair", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            assure.Unpair();
    }

    private async Task SensorStartAsync()
    {
        try
        {
            if (assure is not null)
            {
                await assure.ReadAsync(CancellationToken.None);
                await assure.PollAsync(CancellationToken.None);
            }
        }
        catch (Exception ex) { AppLog.Write("first reading", ex); }
        await Dispatcher.InvokeAsync(RefreshMenu);
    }

    private async Task SensorTickAsync()
    {
        // The sensorBusy flag is read and written only on the UI thread, so a slow tick simply
        // skips the next 5 s ticks instead of running alongside them.
        if (assure is null || sensorBusy) return;
        sensorBusy = true;
        try
        {
            // A network exchange never belongs on the UI thread; the window
            // stays responsive and the tray keeps working.
            await Task.Run(async () =>
            {
                await assure.WatchAsync(CancellationToken.None);
                // Ticks are 5 s apart, so polling every 6th tick is about every 30 s and reading
                // every 12th is about every 60 s. sensorPhase is changed only inside this
                // serialised task.
                sensorPhase++;
                if (sensorPhase % 6 == 0) await assure.PollAsync(CancellationToken.None);
                if (sensorPhase % 12 == 0) await assure.ReadAsync(CancellationToken.None);
            });
            RefreshMenu();
        }
        catch (Exception ex) { AppLog.Write("sensor tick", ex); }
        finally { sensorBusy = false; }
    }

    private static void Open(string uri) =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    private static void OpenLogFolder()
    {
        Directory.CreateDirectory(AppLog.Folder);
        Open(AppLog.Folder);
    }

    /// <summary>Opens a workspace, signed in when an exchange is possible. The
    /// exchange falls back to the plain address on any failure, so this is
    /// never worse than a static link.</summary>
    private async void OpenSignedIn(string target, string fallback)
    {
        var url = fallback;
        try { if (account is not null) url = await account.BrowserUrlAsync(target, fallback); }
        catch { /* keep the fallback */ }
        Open(url);
    }

    private static void ToggleAutostart()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunPath);
        var name = "WiFiStudio";
        if (key.GetValue(name) is not null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        // The path is quoted so a path containing spaces still parses. --background is what
        // ShouldShowWindow uses to tell a sign-in start apart.
        key.SetValue(name, $"\"{Environment.ProcessPath}\" --background");
    }

    private void Present()
    {
        try
        {
            if (statusWindow is null)
            {
                statusWindow = new StatusWindow(ShowSignIn) { Icon = TrayArtwork.WindowImage() };
                statusWindow.Closed += (_, _) => statusWindow = null;
            }
            ApplyStatus();
            statusWindow.Show();
            statusWindow.WindowState = WindowState.Normal;
            statusWindow.Activate();
            // Written after the window is in front.
            Directory.CreateDirectory(AppStorage.DirectoryPath);
            // The marker is written on every presentation. Only its existence is read, so the
            // timestamp is informational.
            File.WriteAllText(Path.Combine(AppStorage.DirectoryPath, ShownMarker),
                DateTimeOffset.Now.ToString("o"));
            AppLog.Write("window shown");
            if (ready && !gate.IsUnlocked) ShowSignIn();
        }
        catch (Exception ex)
        {
            Report(ex, "window");
        }
    }

    private void ShowSignIn()
    {
        if (account is null)
        {
            failure ??= "Sign-in is still starting.";
            RefreshMenu();
            return;
        }

        if (window is null)
        {
            window = new SignInWindow(account) { Icon = TrayArtwork.WindowImage() };
            window.Closed += (_, _) => window = null;
        }
        window.Show();
        window.Activate();
    }

    private async void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume) return;
        if (account is not null) await account.WakeAsync();
        if (assure is not null)
        {
            try { await assure.ReadAsync(CancellationToken.None); }
            catch (Exception ex) { AppLog.Write("resume reading", ex); }
        }
    }

    private async void NetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable && account is not null)
            await account.NetworkBecameSatisfiedAsync();
    }

    private void Note(string step, Exception? ex)
    {
        // The ??= keeps the first failure, so a later error never hides the one that started the
        // trouble.
        failure ??= step + " failed. Wi-Fi Studio is still running.";
        AppLog.Write(step + " failed", ex);
        // BeginInvoke can throw while the dispatcher is shutting down. The log line above has
        // already been written by then.
        try { _ = Dispatcher.BeginInvoke(() => { RefreshMenu(); ApplyStatus(); }); }
        catch { /* the window may already be gone */ }
    }

    private void Report(Exception ex, string source)
    {
        AppLog.Write(source, ex);
        // Several tests run in one process; a dialog there blocks the whole
        // run behind a modal window nobody can see from the screen capture.
        if (HasArg("--selftest")) return;
        try
        {
            MessageBox.Show(
                $"Wi-Fi Studio hit a problem ({source}).\n\n{ex.Message}\n\nThe log is here:\n{AppLog.CurrentFile}",
                ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* the log is the floor */ }
    }

    private static bool HasArg(string name) =>
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    protected override void OnExit(ExitEventArgs e)
    {
        var summary = unobserved.Summary();
        if (summary is not null) AppLog.Write(summary);
        AppLog.Write("exit");
        // Cancelling first stops the sample loop and the show listener before the handles they use
        // are disposed below.
        lifetime.Cancel();
        retry?.Stop();
        statusTimer?.Stop();
        sensorTimer?.Stop();
        try { SystemEvents.PowerModeChanged -= PowerModeChanged; } catch { }
        try { NetworkChange.NetworkAvailabilityChanged -= NetworkChanged; } catch { }
        window?.Close();
        statusWindow?.Close();
        pairWindow?.Close();
        account?.Dispose();
        assure?.Dispose();
        // Disposal is blocked on synchronously because OnExit cannot await, and the port has to be
        // released before the process ends.
        if (server is not null) server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // The WLAN client is disposed through radioApi only, because wlan points to the same
        // adopted instance.
        radioApi.Dispose();
        transport?.Dispose();
        if (tray is not null)
        {
            tray.Visible = false;
            tray.Icon?.Dispose();
            tray.Dispose();
        }
        // The show event and mutex are released last, so a new launch can only take over once
        // everything else has shut down.
        showEvent?.Dispose();
        mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Stands in for the WLAN client until it has opened, so the
    /// services can be built before the radio is ready.</summary>
    private sealed class LateWlan : IWlanClient
    {
        public volatile NativeWlanClient? Inner;

        public bool LocationAuthorised => Inner?.LocationAuthorised ?? false;

        public Task<WlanScan> ScanAsync(bool trigger, CancellationToken cancellationToken) =>
            Inner?.ScanAsync(trigger, cancellationToken)
            ?? Task.FromResult(new WlanScan(Array.Empty<BssNetwork>(), false, false, "Wi-Fi is still starting."));

        /// <summary>
        /// This returns null while the radio has not opened yet. The null-forgiving operator only
        /// silences the compiler; it does not stop the null.
        /// </summary>
        public LinkSample Sample() => Inner?.Sample()!;

        public void Dispose() => Inner?.Dispose();
    }
}
