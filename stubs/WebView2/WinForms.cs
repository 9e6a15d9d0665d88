// Stand-in for the WebView2 control of Microsoft.Web.WebView2.WinForms (its renderer, the Edge
// WebView2 Runtime, exists only on Windows): only the members Jalnedex.Desktop calls. The page
// text shows in a read-only text box that fills the control.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
                Controls.Add(view);
                CoreWebView2 = new CoreWebView2(view);
            }
            return Task.FromResult(0);
        }
    }
}
