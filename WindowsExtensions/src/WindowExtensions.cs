/*
 * Keeps a WPF Window inside the virtual-screen extent. One method fills zero sizes with defaults
 * and caps them at that extent; the other shifts the window back when it lies too far off.
 */
using System.Windows;

namespace WindowsExtensions {
    public static class WindowExtensions {
        public static void SizeToFitScreen(this Window that, int defaultWidth, int defaultHeight) {

            // Defaults are applied before the caps below, so an oversized default is still cut to
            // the screen.
            if (that.Width == 0) {
                that.Width = defaultWidth;
            }

            if (that.Height == 0) {
                that.Height = defaultHeight;
            }

            if (that.Height > SystemParameters.VirtualScreenHeight) {
                that.Height = SystemParameters.VirtualScreenHeight;
            }

            if (that.Width > SystemParameters.VirtualScreenWidth) {
                that.Width = SystemParameters.VirtualScreenWidth;
            }
        }

        public static void MoveToShowOnScreen(this Window that) {
            // Moves only once the window's centre passes the edge; e.g. screen height 1080, Height
            // 600, Top 800 gives Top 480.
            if (that.Top + (that.Height / 2) > SystemParameters.VirtualScreenHeight) {
                that.Top = SystemParameters.VirtualScreenHeight - that.Height;
            }

            if ((that.Left + that.Width / 2) > SystemParameters.VirtualScreenWidth) {
                that.Left = SystemParameters.VirtualScreenWidth - that.Width;
            }

            if (that.Top < 0) {
                that.Top = 0;
            }

            if (that.Left < 0) {
                that.Left = 0;
            }
        }
    }
}
