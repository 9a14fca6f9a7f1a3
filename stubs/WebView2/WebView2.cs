// Stand-in for the WebView2 browser control (NuGet Microsoft.Web.WebView2), which needs the Edge
// WebView2 runtime on Windows. Built instead of the package off Windows, with only what MainForm
// calls: it fetches pages with HttpClient and shows their text; it runs no script.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox _view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

    public WebView2() => Controls.Add(_view);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _view.Bounds = ClientRectangle;
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(text => _view.Text = text);
        return Task.CompletedTask;
    }

    public Uri Source
    {
        get => CoreWebView2?.Source;
        set => CoreWebView2.Navigate(value.AbsoluteUri);
    }

    public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);
}
