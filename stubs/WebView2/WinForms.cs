// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 SDK's control). It shows the screencast frames of its
// chromium page, passes clicks, the wheel, keys and dropped files on to the page, and keeps the page's size at its own.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Image frame;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            AllowDrop = true;
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            var core = await CoreWebView2.Open(environment ?? await CoreWebView2Environment.CreateAsync(), ClientSize.Width, ClientSize.Height);
            core.Frame = delegate (byte[] b)
            {
                Image img;
                using (var ms = new MemoryStream(b)) using (var i = Image.FromStream(ms)) img = new Bitmap(i);
                BeginInvoke(new Action(delegate { var old = frame; frame = img; if (old != null) old.Dispose(); Invalidate(); }));
            };
            CoreWebView2 = core;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) CoreWebView2.Resize(ClientSize.Width, ClientSize.Height);
        }

        void Mouse(string type, MouseEventArgs e, int clicks)
        {
            if (CoreWebView2 == null) return;
            string b = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none";
            CoreWebView2.Input("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = b, clickCount = clicks, deltaX = 0, deltaY = -e.Delta });
        }
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e, Math.Max(1, e.Clicks)); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e, Math.Max(1, e.Clicks)); }
        protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e, 0); }
        protected override void OnMouseWheel(MouseEventArgs e) { Mouse("mouseWheel", e, 0); }

        protected override bool IsInputKey(Keys keyData) { return true; }
        void Key(string type, int code, string text)
        {
            if (CoreWebView2 != null)
                CoreWebView2.Input("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = code, nativeVirtualKeyCode = code, text = text ?? "" });
        }
        protected override void OnKeyDown(KeyEventArgs e) { Key("rawKeyDown", (int)e.KeyCode, null); }
        protected override void OnKeyUp(KeyEventArgs e) { Key("keyUp", (int)e.KeyCode, null); }
        protected override void OnKeyPress(KeyPressEventArgs e) { if (e.KeyChar >= ' ' || e.KeyChar == '\r') Key("char", e.KeyChar, e.KeyChar.ToString()); }

        protected override void OnDragEnter(DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; }
        protected override void OnDragDrop(DragEventArgs e)
        {
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            var pt = PointToClient(new Point(e.X, e.Y));
            if (paths != null && CoreWebView2 != null) CoreWebView2.Drop(paths, pt.X, pt.Y);
        }
    }
}
