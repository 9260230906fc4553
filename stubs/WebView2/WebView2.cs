// Stand-in for the Microsoft.Web.WebView2.WinForms.WebView2 control off Windows: it shows the
// headless page's screencast and passes left clicks on to it. See CoreWebView2Environment.cs.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private Image frame;

        public WebView2() {
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// A null environment throws here in this stub, unlike WebView2, which then creates a
        /// default environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = await environment.CreateView(this);
            }
        }

        internal void ShowFrame(byte[] jpeg) {
            Image previous = frame;
            frame = Image.FromStream(new MemoryStream(jpeg));
            if (previous != null) {
                previous.Dispose();
            }
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (frame != null) {
                e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
            }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (CoreWebView2 != null) {
                CoreWebView2.Resize(ClientSize);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
            if (CoreWebView2 != null && e.Button == MouseButtons.Left) {
                CoreWebView2.Click("mousePressed", e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (CoreWebView2 != null && e.Button == MouseButtons.Left) {
                CoreWebView2.Click("mouseReleased", e.Location);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) {
                CoreWebView2.Close();
            }
            base.Dispose(disposing);
        }
    }
}
