// Заглушка (stand-in) элемента WebView2 среды Microsoft Edge WebView2: вместо страницы рисует её адрес.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Color.White; // фон страницы по умолчанию
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Completes at once; the real method starts the browser process and completes its task
        /// later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(environment, Invalidate);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
