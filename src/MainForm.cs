/*
 * Hosts the local service's web dashboard in an embedded WebView2 inside a WinForms window, and
 * keeps the process alive in the notification area when the window is closed. The constructor
 * reads a tray flag, builds the tray icon and starts the asynchronous browser setup. That setup
 * shows an inline loading page and then runs two tasks on one shared cancellation token: one
 * starts or resumes the Windows service, and the other polls the service over HTTP until it
 * answers and then navigates to the dashboard. If that dashboard load fails, the loading page
 * returns and both tasks start again. Exiting from the tray cancels the token, asks the service to
 * shut down and then stops it; links to outside sites go to the default browser.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Linq;

namespace Vallaza.Agent.Service
{
    /// <summary>
    /// 로컬 서비스의 대시보드(http://localhost:8765)를 내장 WebView2로 큼직하게 보여주는 GUI.
    /// 서비스가 아직 준비되지 않았으면 즉시 로딩 페이지를 보여주고,
    /// 백그라운드에서 서비스 시작을 보장/폴링해 준비되면 자동으로 대시보드로 전환합니다.
    /// </summary>
    public class MainForm : Form
    {
        // ==== 서비스 이름 고정 ====
        private const string ServiceNameExact = "Vallaza.Agent.Service";
        /// <summary>
        /// Kept without a trailing slash, so every path appended later starts with exactly one
        /// slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Created in TryEmbedBrowser; ShowLoadingPage and WaitAndNavigateAsync return early while
        /// it is still null.
        /// </summary>
        private WebView2         _web;

        /// <summary>
        /// Shared by KickBackendAsync and WaitAndNavigateAsync, and cancelled on exit and in
        /// Dispose. It is only created after WebView2 setup succeeds, so it can be null, which is
        /// why every use is null-conditional.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set just before the WebView is pointed at the dashboard, so NavigationCompleted can tell
        /// a failed dashboard load apart from the loading page's own navigations.
        /// </summary>
        private bool                   _navigatingLive;

        // ===== Tray / 타입 유지 =====
        private NotifyIcon  _tray;
        private ContextMenuStrip _trayMenu;
        /// <summary>
        /// Set from the command line, cleared by ShowFromTray, and checked by the Shown handler.
        /// </summary>
        private bool        _startInTray;
        /// <summary>
        /// Set only by ExitFromTrayAsync; it lets OnFormClosingToTray allow a real close instead of
        /// hiding the window.
        /// </summary>
        private bool        _reallyExit;

        // ===== 외부 링크 중복 열기 방지
        private static string   _lastOpenedUrl;
        /// <summary>
        /// Last URL handed to the shell and when, read by OpenOnce to drop repeats; static, so the
        /// record is shared by every instance.
        /// </summary>
        private static DateTime _lastOpenedAt;

        public MainForm(string baseUrl = "http://localhost:8765")
        {
            _baseUrl = baseUrl.TrimEnd('/');
            // Any of the three spellings counts, compared case-insensitively against whole
            // arguments.
            _startInTray = HasCmd("--tray") || HasCmd("/tray") || HasCmd("-tray");

            Text = "Vallaza Agent GUI";
            Width = 1050;
            Height = 900;
            StartPosition = FormStartPosition.CenterScreen;

            // Built before the browser so the tray icon exists even when WebView2 setup fails.
            InitTray();

            // An async void method: it returns at its first await, and the rest continues later on
            // the UI thread with its exceptions caught inside.
            TryEmbedBrowser();
            if (_startInTray)
            {
                ShowInTaskbar = false;
                // Opacity 0 keeps the window from flashing on screen before the Load handler hides
                // it.
                Opacity = 0;
                Load += (_, __) => Hide();
            }

            // Turns a user close into hiding to the tray; see OnFormClosingToTray.
            FormClosing += OnFormClosingToTray;
            // Focus is taken only on a normal start; a tray start stays hidden.
            Shown += (_, __) => { if (!_startInTray) Activate(); };
        }

        // =========================
        // ================= Tray
        // =========================
        private void InitTray()
        {
            try
            {
                _trayMenu = new ContextMenuStrip();
                // The item lambda only brings the window back; the second item runs the full
                // shutdown path.
                _trayMenu.Items.Add("대시보드 열기", null, (_, __) => ShowFromTray());
                _trayMenu.Items.Add("종료", null, async (_, __) => await ExitFromTrayAsync());

                _tray = new NotifyIcon
                {
                    Text = "Vallaza Agent",
                    Icon = LoadAppIcon(),
                    Visible = true,
                    ContextMenuStrip = _trayMenu
                };
                // Double-clicking the icon does the same as the first menu item.
                _tray.DoubleClick += (_, __) => ShowFromTray();
            }
            catch (Exception)
            {
                // 트레이 구성 실패해도 앱은 동작
            }
        }
        private System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                // Vallaza.ico next to the executable comes first, then the executable's own icon,
                // then the stock application icon.
                var vallazaIco = System.IO.Path.Combine(AppContext.BaseDirectory, "Vallaza.ico");
                // The icon is requested at 16×16, and the closest image stored in the file is
                // used.
                if (System.IO.File.Exists(vallazaIco))
                    return new System.Drawing.Icon(vallazaIco, new System.Drawing.Size(16,16));
            }
            catch { }
            try
            {
                var exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                // The icon taken from the executable is rescaled to the same 16×16 tray size.
                if (exeIcon != null) return new System.Drawing.Icon(exeIcon, new System.Drawing.Size(16,16));
            }
            catch { }
            // Stock system icon, reached when both earlier attempts fail or throw.
            return System.Drawing.SystemIcons.Application;
        }


        /// <summary>
        /// Reverses the hidden state set by the constructor or OnFormClosingToTray: shows the
        /// window, restores it from minimized, puts it back in the taskbar, makes it opaque and
        /// brings it to the front. Clearing _startInTray keeps the Shown handler from leaving it
        /// inactive.
        /// </summary>
        private void ShowFromTray()
        {
            try
            {
                _startInTray = false;
                Show();
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
                Opacity = 1;
                Activate();
                BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the token is cancelled first so the polling loops stop, and the tray icon
        /// is removed. _reallyExit is set before anything closes the form, so the closing handler
        /// lets the close through. A shutdown request goes to the service, and then the Windows
        /// service is stopped. The finally block ends the process even if a step throws.
        /// </summary>
        private async Task ExitFromTrayAsync()
        {
            try
            {
                try { _cts?.Cancel(); } catch { }
                try
                {
                    if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
                }
                catch { }
                // Must be true before Application.Exit raises FormClosing, or the form would only
                // hide again.
                _reallyExit = true;

                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };
                    // The response and any error or timeout are ignored; the service stop below
                    // does not depend on this request.
                    _ = await http.PostAsync(_baseUrl + "/shutdown", null);
                }
                catch { }

                // Off the UI thread, so the window does not freeze during the waits.
                await Task.Run(() => StopServiceIfRunningAsync(ServiceNameExact, TimeSpan.FromSeconds(20)));
            }
            finally
            {
                // Application.Exit closes the forms; Environment.Exit(0) then ends the process
                // even if other threads are still running.
                try { Application.Exit(); } catch { }
                try { Environment.Exit(0); } catch { }
            }
        }

        /// <summary>
        /// Returns true only once the service is seen stopped. There are three stages: a direct
        /// Stop waited up to `wait`; if that throws or times out, an elevated `sc.exe stop` waited
        /// at most min(15 s, wait); then a 3 s status poll every 300 ms. With the 20 s passed by
        /// ExitFromTrayAsync, the worst case is about 20 + 15 + 3 seconds.
        /// </summary>
        private static async Task<bool> StopServiceIfRunningAsync(string svcName, TimeSpan wait)
        {
            try
            {
                using var sc = new ServiceController(svcName);
                var st = sc.Status;
                // A service that is already stopped returns true at once, with no stop request.
                if (st != ServiceControllerStatus.Stopped)
                {
                    try { sc.Stop(); } catch { }
                    // WaitForStatus throws when the wait runs out; the catch falls through to the
                    // sc.exe stage.
                    try { sc.WaitForStatus(ServiceControllerStatus.Stopped, wait); return true; }
                    catch { /* timeout */ }
                }
                else return true;
            }
            catch { /* 서비스 매니저 접근 실패 -> sc.exe fallback */ }

            try
            {
                // The "runas" verb asks Windows for elevation, which works only with
                // UseShellExecute set to true.
                var psi = new ProcessStartInfo("sc.exe", $"stop \"{svcName}\"")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var p = Process.Start(psi))
                    p?.WaitForExit((int)Math.Min(15000, wait.TotalMilliseconds));
            }
            catch { }

            // Final poll. If the service cannot be opened at all, the loop breaks and the method
            // returns false.
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(3);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    using var sc = new ServiceController(svcName);
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                }
                catch { break; }
                await Task.Delay(300);
            }
            return false;
        }

        /// <summary>
        /// Only CloseReason.UserClosing is cancelled and turned into hiding; closes for any other
        /// reason, such as Windows shutting down, go ahead.
        /// </summary>
        private void OnFormClosingToTray(object sender, FormClosingEventArgs e)
        {
            // On a real exit the tray icon is removed so it does not stay behind in the
            // notification area.
            if (_reallyExit) { CleanupTray(); return; }

            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                Opacity = 0;
                try { _tray?.ShowBalloonTip(1500, "Vallaza Agent", "앱이 트레이에서 계속 실행됩니다. (우클릭 → 종료)", ToolTipIcon.Info); } catch { }
            }
        }

        /// <summary>
        /// Can run more than once (exit path, closing handler, Dispose), so every step is wrapped
        /// to tolerate an already disposed object.
        /// </summary>
        private void CleanupTray()
        {
            try
            {
                if (_tray != null)
                {
                    _tray.Visible = false;
                    _tray.Dispose();
                }
            }
            catch { }
            try { _trayMenu?.Dispose(); } catch { }
        }

        /// <summary>
        /// Stops the background loops through the token before releasing the tray and the browser
        /// control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _cts?.Cancel(); } catch { }
                CleanupTray();
                try { _web?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        // =========================
        // ========= WebView2
        // =========================
        private async void TryEmbedBrowser()
        {
            // The WebView, or the fallback panel when setup fails, is placed inside this panel.
            var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.WhiteSmoke };
            Controls.Add(host);

            _web = new WebView2 { Dock = DockStyle.Fill };

            try
            {
                // User data folder for WebView2 under LocalApplicationData; CreateDirectory does
                // nothing if the folder already exists.
                var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vallaza", "WebView2Profile");
                Directory.CreateDirectory(profileRoot);
                // A null browser folder means the installed WebView2 Runtime is used, with
                // profileRoot as its user data folder.
                var env = await CoreWebView2Environment.CreateAsync(null, profileRoot, null);
                // CoreWebView2 is only usable after this completes; the hooks below and the
                // loading page depend on it.
                await _web.EnsureCoreWebView2Async(env);

                // 페이지와 openShortcut 핸들러
                HookQrShortcut(_web);
                // Hooks are installed before any navigation, so even the first dashboard load
                // follows the link rules.
                HookExternalOpen(_web);

                // 1) 초기화가 끝나자마자 ‘로딩중’을 즉시 표시
                ShowLoadingPage("초기화 중입니다...");

                // 2) 서비스 기동 보장 + 실제 페이지 준비 폴링 시작
                _cts = new CancellationTokenSource();
                // Both are started and not awaited; each catches its own errors, and they stop
                // when the shared token is cancelled.
                _ = KickBackendAsync(_cts.Token);             // 서비스 기동(보조)
                _ = WaitAndNavigateAsync(_cts.Token); // 핑 확인 후 실제 페이지로

                // This event also fires for the loading page shown with NavigateToString; the
                // _navigatingLive check limits the retry to dashboard loads.
                _web.CoreWebView2.NavigationCompleted += async (_, e) =>
                {
                    if (_navigatingLive && !e.IsSuccess)
                    {
                        // 실패하면 다시 로딩 화면 표시 후 폴링 재개
                        BeginInvoke(new Action(() => ShowLoadingPage("서비스가 아직 준비 중입니다...")));
                        // Reset so that the loading page's own completion is not taken as another
                        // dashboard failure.
                        _navigatingLive = false;
                        // 폴링 재개
                        await Task.Delay(800);
                        // The `?? true` treats a missing token source as cancelled, so nothing
                        // restarts after exit.
                        if (!(_cts?.IsCancellationRequested ?? true))
                        {
                            // Both tasks restart on the same token. The poll ends after its next
                            // success, so each failure starts a single new round of polling.
                            _ = KickBackendAsync(_cts.Token);
                            _ = WaitAndNavigateAsync(_cts.Token);
                        }
                    }
                };

                // The WebView joins the host only after setup succeeds; on failure the catch block
                // fills the host instead.
                host.Controls.Add(_web);
            }
            catch (Exception ex)
            {
                // Fallback UI: a message, a hint, the exception text and a button that opens the
                // dashboard in the default browser.
                try { _web?.Dispose(); } catch { }
                host.Controls.Clear();

                var panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(18),
                    ColumnCount = 1,
                    RowCount = 4
                };
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // The fourth row, which holds the button, takes the remaining height.
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

                var msg = new Label
                {
                    Text = "내장 브라우저(WebView2)를 초기화할 수 없습니다.",
                    AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold)
                };
                var hint = new Label
                {
                    Text = "가장 흔한 원인: WebView2 Runtime 미설치 또는 프로필 폴더 권한 문제\n아래 버튼으로 기본 브라우저에서 대시보드를 여세요.",
                    AutoSize = true
                };
                var box = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    Height = 90,
                    Text = ex.Message,
                    ScrollBars = ScrollBars.Vertical
                };
                var openBtn = new Button
                {
                    Text = "대시보드 열기",
                    AutoSize = true
                };
                openBtn.Click += (__,___) =>
                {
                    // Shell execution of the http URL opens it in the default browser; any failure
                    // is ignored.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_baseUrl + "/") { UseShellExecute = true }); } catch { }
                };

                panel.Controls.Add(msg, 0, 0);
                panel.Controls.Add(hint, 0, 1);
                panel.Controls.Add(box, 0, 2);
                panel.Controls.Add(openBtn, 0, 3);

                host.Controls.Add(panel);
            }
        }

        // ====== 로딩 페이지(즉시 표시용) ======
        private void ShowLoadingPage(string message)
        {
            // The interpolated HTML uses doubled braces for literal CSS braces, and {message} is
            // its only inserted value.
            if (_web == null) return;
            var html = $@"
<!doctype html>
<html lang='ko'>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width,initial-scale=1' />
<title>로딩중...</title>
<style>
  html,body{{height:100%;margin:0}}
  body{{display:flex;align-items:center;justify-content:center;background:#0f172a;color:#e2e8f0;font-family:-apple-system,BlinkMacSystemFont,Segoe UI,Roboto,Helvetica,Arial}}
  .box{{text-align:center;max-width:520px;padding:28px 24px;border-radius:16px;background:#111827;box-shadow:0 10px 30px rgba(0,0,0,.35)}}
  .spinner{{width:52px;height:52px;border:6px solid rgba(255,255,255,.15);border-top-color:#fff;border-radius:50%;margin:0 auto 16px;animation:spin 1s linear infinite}}
  .title{{font-size:18px;font-weight:700}}
  .dots::after{{content:'...';animation:dot 1.2s steps(4,end) infinite}}
  .sub{{opacity:.8;font-size:13px;margin-top:6px}}
  .hint{{opacity:.65;font-size:12px;margin-top:18px}}
  button{{margin-top:14px;padding:8px 12px;border:0;border-radius:10px;background:#374151;color:#e5e7eb;cursor:pointer}}
  button:hover{{background:#4b5563}}
  @keyframes spin{{to{{transform:rotate(360deg)}}}}
  @keyframes dot{{0%{{content:''}}25%{{content:'.'}}50%{{content:'..'}}75%{{content:'...'}}}}
</style>
</head>
<body>
  <div class='box'>
    <div class='spinner'></div>
    <div class='title'>{message}<span class='dots'></span></div>
    <div class='sub'>잠시만 기다려 주세요. 서비스가 시작되면 자동으로 연결됩니다.</div>
    <div class='hint'>문제가 계속되면 아래 버튼으로 다시 시도하세요.</div>
    <button onclick='location.reload()'>다시 시도</button>
  </div>
</body>
</html>";
            try
            {
                // Called from both the UI thread and background continuations, so the call is
                // moved to the UI thread when needed.
                if (InvokeRequired) BeginInvoke(new Action(() => _web.NavigateToString(html)));
                else _web.NavigateToString(html);
            }
            catch { }
        }

        // ====== 핑 성공 후 실제 페이지로 이동 ======
        private async Task WaitAndNavigateAsync(CancellationToken ct)
        {
            // Each round sends GETs to the three paths at once. Any status from 200 to 399 counts
            // as up, and one success points the WebView at the dashboard root and ends the loop.
            // Otherwise the next round waits 150 ms during the first 2 s and 400 ms after that.
            // There is no overall limit; only a success or cancellation ends it.
            if (_web == null) return;
            string[] probes = new[] { "/status", "/ping", "/" };
            // One client serves every probe, and each request times out after 250 ms.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(250) };

            var started = DateTime.UtcNow;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var tasks = probes.Select(async p =>
                    {
                        try
                        {
                            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + p);
                            // ResponseHeadersRead lets the status code be checked without waiting
                            // for the body.
                            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                            return (int)res.StatusCode >= 200 && (int)res.StatusCode < 400;
                        }
                        catch { return false; }
                    }).ToArray();

                    // Waits for all three probes, so a path that fails fast does not hide one that
                    // answers a little later; the 250 ms timeout bounds the round.
                    await Task.WhenAll(tasks);

                    // Every task has already finished, so reading Result does not block.
                    if (tasks.Any(t => t.Result))
                    {
                        // Set before the navigation is queued, so the NavigationCompleted handler
                        // already sees it.
                        _navigatingLive = true;
                        try
                        {
                            // BeginInvoke needs a window handle; without one, Source is set
                            // directly.
                            if (this.IsHandleCreated)
                                BeginInvoke(new Action(() =>
                                {
                                    if (_web != null)
                                        _web.Source = new Uri(_baseUrl + "/");
                                }));
                            else
                                _web.Source = new Uri(_baseUrl + "/");
                        }
                        catch { }
                        break;
                    }
                }
                catch { }

                var elapsed = (DateTime.UtcNow - started).TotalSeconds;
                // For example, at 1.5 s elapsed the wait is 150 ms, and at 3 s it is 400 ms. A
                // cancelled delay is swallowed, and the loop condition then ends the loop.
                try { await Task.Delay(elapsed < 2 ? 150 : 400, ct); } catch { }
            }
        }

        // ====== service start/kick ======
        private async Task KickBackendAsync(CancellationToken ct)
        {
            // Returns quietly when the service cannot be opened or its status cannot be read, for
            // example when it is not installed.
            try
            {
                using var sc = new ServiceController(ServiceNameExact);
                try { var _ = sc.Status; }
                catch { return; }

                // A stopped service is started and a paused one continued. Start-pending and
                // running services are left alone.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
                {
                    // If the direct call is refused, an elevated sc.exe start or continue is tried,
                    // waiting at most 8 s.
                    var verb = sc.Status == ServiceControllerStatus.Paused ? "continue" : "start";
                    try { if (verb == "continue") sc.Continue(); else sc.Start(); }
                    catch
                    {
                        try
                        {
                            var psi = new ProcessStartInfo("sc.exe", $"{verb} \"{ServiceNameExact}\"")
                            {
                                UseShellExecute = true,
                                Verb = "runas",
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            };
                            using (var p = Process.Start(psi)) p?.WaitForExit(8000);
                        }
                        catch { }
                    }

                    // After the request, the status is checked every 300 ms for up to 10 s until
                    // it reads Running. A cancelled delay throws into the outer catch.
                    var until = DateTime.UtcNow + TimeSpan.FromSeconds(10);
                    while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
                    {
                        try { sc.Refresh(); if (sc.Status == ServiceControllerStatus.Running) break; }
                        catch { break; }
                        await Task.Delay(300, ct);
                    }
                }
            }
            catch { /* 로컬 서비스 매니저 접근 실패시 별도 처리 불필요 */ }
        }

        // ====== QR openShortcut hook ======
        private void HookQrShortcut(WebView2 web)
        {
            // Handles string web messages holding JSON such as {"type":"openShortcut","name":"X"};
            // the type is matched case-insensitively. The named shortcut is looked up in a
            // Shortcuts folder beside the executable and opened through the shell. Malformed JSON,
            // a missing property or a missing file ends handling without an error.
            web.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                try
                {
                    var msg = e.TryGetWebMessageAsString();
                    if (string.IsNullOrWhiteSpace(msg)) return;
                    using var doc = System.Text.Json.JsonDocument.Parse(msg);
                    if (!doc.RootElement.TryGetProperty("type", out var typeEl)) return;
                    if (!string.Equals(typeEl.GetString(), "openShortcut", StringComparison.OrdinalIgnoreCase)) return;
                    if (!doc.RootElement.TryGetProperty("name", out var nameEl)) return;
                    var name = nameEl.GetString() ?? "";
                    // The name must be a bare file name: "a\\b" or "..\\x" differs from its
                    // GetFileName result and is rejected.
                    if (name != System.IO.Path.GetFileName(name)) return;

                    var baseDir = AppContext.BaseDirectory;
                    var folder = System.IO.Path.Combine(baseDir, "Shortcuts");
                    var urlPath = System.IO.Path.Combine(folder, name + ".url");
                    var lnkPath = System.IO.Path.Combine(folder, name + ".lnk");
                    string targetPath = null;
                    // When both exist, the .url file is chosen over the .lnk file.
                    if (System.IO.File.Exists(urlPath)) targetPath = urlPath;
                    else if (System.IO.File.Exists(lnkPath)) targetPath = lnkPath;
                    if (targetPath == null) return;

                    // The shell opens the shortcut with its own folder as the working directory.
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = targetPath,
                        UseShellExecute = true,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath)
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception) { }
            };
        }

        // ====== 외부 링크는 기본 브라우저로 =====
        private void HookExternalOpen(WebView2 web)
        {
            // 새 창 요청(target=_blank 등) → 항상 새 창 차단하고, 외부면 기본 브라우저로
            web.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                // Every request is marked handled, so no separate WebView2 window ever opens;
                // internal addresses load in the same view.
                string uri = e.Uri ?? string.Empty;

                // 외부(웹)만 기본 브라우저로, 나머지는 같은 창에서
                if (!IsExternalUrl(uri) ||
                     uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                     uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                     uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    try { web.CoreWebView2.Navigate(uri); } catch { }
                    e.Handled = true;
                    return;
                }

                // Outside http or https addresses go to the default browser through OpenOnce.
                try { OpenOnce(uri); } catch { }
                e.Handled = true;
            };

            // Covers ordinary link clicks and redirects: an outside address is cancelled here and
            // opened in the default browser.
            web.CoreWebView2.NavigationStarting += (s, e) =>
            {
                string url = e.Uri ?? string.Empty;
                if (IsExternalUrl(url))
                {
                    try { OpenOnce(url); } catch { }
                    e.Cancel = true;
                }
            };
        }

        private bool IsExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (url.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase)) return false;
            if (url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase)) return false;
            if (url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)) return false;
            if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return false;   // 예: about:blank
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return false;  // 로컬 파일도 내부에서 처리
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return false;    // 인라인 컨텐츠 안전
            if (url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) return false;    // 가상 파일 URL 안정화
            return true; // 그 외는 외부로 취급
        }

        /// <summary>
        /// Accepts only absolute http or https URLs. The normalized form of a URL is compared with
        /// the last one opened, and the same URL within 800 ms is ignored, so repeated requests
        /// open one browser tab.
        /// </summary>
        private static void OpenOnce(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target)
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                return;
            url = target.AbsoluteUri;

            var now = DateTime.UtcNow;
            if (_lastOpenedUrl != null
                && string.Equals(_lastOpenedUrl, url, StringComparison.OrdinalIgnoreCase)
                && (now - _lastOpenedAt) < TimeSpan.FromMilliseconds(800))
                return;
            _lastOpenedUrl = url;
            _lastOpenedAt = now;

            try
            {
                var psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch
            {
                try
                {
                    // The URL is placed inside quotes on the cmd line, so a URL containing a quote
                    // is not passed on; the empty "" is the window title that start expects.
                    if (url.IndexOf('"') >= 0) return;
                    Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" \"{url}\"") { CreateNoWindow = true, UseShellExecute = false });
                }
                catch { }
            }
        }
        /// <summary>
        /// Checks every command-line argument, including the executable path at index 0, for an
        /// exact case-insensitive match.
        /// </summary>
        private static bool HasCmd(string flag)
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                foreach (var a in args) if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }
    }
}
