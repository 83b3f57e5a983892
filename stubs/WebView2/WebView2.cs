// Stand-in for Microsoft.Web.WebView2 (Core and WinForms), the Windows-only browser control, which
// this machine does not have. The window opens with it: the control shows the address it is
// navigated to, and the page itself is opened at that address in any browser.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static string GetAvailableBrowserVersionString() => "stand-in";

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public sealed class CoreWebView2
    {
        internal Action<string> Shown;
        public string Source { get; private set; }

        public void Navigate(string uri) { Source = uri; Shown?.Invoke(uri); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2 { Shown = uri => Text = "Open " + uri + " in a browser." };
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
            => TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, System.Drawing.Color.White);
    }
}
