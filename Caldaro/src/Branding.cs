using System;
using System.Drawing;
using System.Windows.Forms;

namespace Caldaro
{
    /// <summary>
    /// The window's icon, logo and body font. The brand art is not part of this repository: the
    /// icon is the system's application icon and the logo a blank placeholder image.
    /// </summary>
    internal sealed class BrandAssets : IDisposable
    {
        internal BrandAssets()
        {
            Icon = SystemIcons.Application;
            Logo = new Bitmap(180, 60);
            BodyFont = new Font("Segoe UI", 9.75f);
        }

        internal Icon Icon { get; private set; }
        internal Image Logo { get; private set; }
        internal Font BodyFont { get; private set; }

        public void Dispose()
        {
            Logo.Dispose();
            BodyFont.Dispose();
        }
    }

    /// <summary>The window's colours.</summary>
    internal static class BrandTheme
    {
        internal static Color Background { get { return Color.FromArgb(244, 246, 248); } }
        internal static Color Surface { get { return Color.White; } }
        internal static Color NoticeBackground { get { return Color.FromArgb(255, 244, 229); } }
        internal static Color Border { get { return Color.FromArgb(216, 221, 227); } }
        internal static Color Selection { get { return Color.FromArgb(214, 230, 250); } }
        internal static Color Text { get { return Color.FromArgb(30, 35, 41); } }
        internal static Color SecondaryText { get { return Color.FromArgb(94, 104, 115); } }
        internal static Color Attention { get { return Color.FromArgb(176, 92, 0); } }
        internal static Color AccentHover { get { return Color.FromArgb(232, 239, 248); } }
        internal static Color Available { get { return Color.FromArgb(26, 127, 55); } }
        internal static Color Failure { get { return Color.FromArgb(190, 33, 33); } }
    }

    /// <summary>
    /// Sizes given at 96 dpi, converted for the screen a form is on. AutoScaleMode.Dpi scales the
    /// form's own layout; Configure keeps its client area at least the logical size and lets the
    /// form rescale what autoscaling leaves alone, now and whenever Windows moves it to a screen
    /// with another dpi.
    /// </summary>
    internal static class DisplayScaling
    {
        private const int WindowDpiChanged = 0x02E0;

        internal static int Scale(int value, int dpi)
        {
            return (int)Math.Round(value * (double)dpi / 96.0, MidpointRounding.AwayFromZero);
        }

        internal static void Configure(Form form, Size logicalClientSize, Action<int> applyScale = null)
        {
            int dpi;
            using (Graphics graphics = form.CreateGraphics()) dpi = (int)Math.Round(graphics.DpiX);
            form.ClientSize = new Size(Math.Max(form.ClientSize.Width, Scale(logicalClientSize.Width, dpi)),
                Math.Max(form.ClientSize.Height, Scale(logicalClientSize.Height, dpi)));
            if (applyScale == null) return;
            applyScale(dpi);
            var watcher = new DpiWatcher(applyScale);
            watcher.AssignHandle(form.Handle);
            form.HandleDestroyed += (sender, args) => watcher.ReleaseHandle();
        }

        private sealed class DpiWatcher : NativeWindow
        {
            private readonly Action<int> applyScale;
            internal DpiWatcher(Action<int> applyScale) { this.applyScale = applyScale; }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                // The new dpi is the low word of wParam.
                if (message.Msg == WindowDpiChanged) applyScale((int)(message.WParam.ToInt64() & 0xFFFF));
            }
        }
    }
}
