// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the renderer's control: it paints the
// address it loaded and the outcome as text.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // A page starts white, as the renderer's does.
        public WebView2() { BackColor = Color.White; ForeColor = Color.Black; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; ForeColor = Color.Silver; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // No script engine: every script answers JSON null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        public void Reload()
        {
            if (CoreWebView2 != null && Source != null) CoreWebView2.Navigate(Source.AbsoluteUri);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(12, 12, Width - 24, Height - 24), ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
