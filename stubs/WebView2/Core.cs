// Stand-in for the WebView2 core types (NuGet Microsoft.Web.WebView2), which need the Edge
// WebView2 runtime on Windows: see WebView2.cs beside this file.
using System.Net.Http;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2
{
    private static readonly HttpClient Http = new HttpClient();
    private readonly Action<string> _show;

    internal CoreWebView2(Action<string> show) => _show = show;

    internal Uri Source { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    /// <summary>Raises NavigationStarting, then fetches the page unless cancelled; a 2xx answer is a success.</summary>
    public async void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = new Uri(uri);
        bool ok;
        try
        {
            using var res = await Http.GetAsync(uri);
            ok = res.IsSuccessStatusCode;
            _show(await res.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            ok = false;
            _show(ex.Message);
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
    }

    internal void NavigateToString(string htmlContent)
    {
        _show(htmlContent);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
    }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;
    public CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
    public string TryGetWebMessageAsString() => _message;
}
