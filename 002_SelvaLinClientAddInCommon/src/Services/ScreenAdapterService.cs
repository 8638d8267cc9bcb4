using SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Sizes are given in logical pixels (96 dpi) and multiplied by ScreenScale. A fixed size is
    /// only scaled; a named window's size is also cut to the working area of the screen under the
    /// cursor, where ownerless windows open. "Point pixels" are this process's coordinates, scaled
    /// as the primary screen is; a screen with another DPI has its own pixels. Screen DPI and
    /// window rectangles come from shcore/user32 on Windows; elsewhere every screen has the DPI
    /// WinForms reports and only this process's WinForms windows are known.
    /// </summary>
    public class ScreenAdapterService : IScreenAdapterService
    {
        public const int BannerWidth = 360;
        public const int BannerHeight = 200;
        private const float DefaultDpi = 96f;
        private const int MessageDialogWidth = 420;
        private const int BannerMargin = 24;
        /// <summary>
        /// Below the owner's title bar and ribbon.
        /// </summary>
        private const int BannerTop = 160;

        public float ScreenScale => GetScreenDpi(Screen.PrimaryScreen) / DefaultDpi;

        public Point GetCenterScreenLocation(Size clientSize)
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            return new Point(area.X + Math.Max((area.Width - clientSize.Width) / 2, 0), area.Y + Math.Max((area.Height - clientSize.Height) / 2, 0));
        }

        public Point GetBottomRightCornerFormLocation(int hwnd, Size clientSize)
        {
            var window = GetWindowRectangle(hwnd);
            return new Point(window.Right - clientSize.Width, window.Bottom - clientSize.Height);
        }

        public Size GetContentPaneFormClientSize() => this.GetFittedClientSize(1200, 760);

        public Size GetMessageDialogClientSize(int height) => this.GetClientSizeWithFixedSize(MessageDialogWidth, height);

        public Size GetClientSizeWithFixedSize(int width, int height)
        {
            var scale = this.ScreenScale;
            return new Size((int)(width * scale), (int)(height * scale));
        }

        public Size GetImageEnhanceFormClientSize() => this.GetFittedClientSize(1080, 720);

        public Size GetMemberFormClientSize() => this.GetFittedClientSize(1000, 680);

        public Size GetTaskPaneVectorDetailFormClientSize() => this.GetFittedClientSize(640, 640);

        public Size GetTaskPaneTemplateDetailFormClientSize() => this.GetFittedClientSize(960, 640);

        public Size GetTopic2PPTFormClientSize() => this.GetFittedClientSize(1100, 740);

        public int GetExcelTaskPaneWidth() => (int)(360 * this.ScreenScale);

        public int GetPowerPNTAndWordTaskPaneWidth() => (int)(320 * this.ScreenScale);

        /// <summary>
        /// Fixed, because the native fallback form lays its controls out on this size.
        /// </summary>
        public Size GetFeedbackFormClientSize() => this.GetClientSizeWithFixedSize(740, 440);

        /// <summary>
        /// Centred on the owner window, kept inside the working area of its screen.
        /// </summary>
        public Point GetWelcomeFormLocation(int hwnd, Size clientSize)
        {
            var window = GetWindowRectangle(hwnd);
            var area = Screen.FromRectangle(window).WorkingArea;
            var x = window.X + (window.Width - clientSize.Width) / 2;
            var y = window.Y + (window.Height - clientSize.Height) / 2;
            return new Point(Math.Max(area.Left, Math.Min(x, area.Right - clientSize.Width)), Math.Max(area.Top, Math.Min(y, area.Bottom - clientSize.Height)));
        }

        /// <summary>
        /// The top-right corner of a BannerWidth × BannerHeight banner inside the owner window,
        /// below its ribbon.
        /// </summary>
        public Point GetBannerFormLocation(int hwnd)
        {
            var window = GetWindowRectangle(hwnd);
            var scale = this.ScreenScale;
            return new Point(window.Right - (int)((BannerWidth + BannerMargin) * scale), window.Top + (int)(BannerTop * scale));
        }

        public List<ScreenInfo> GetCurrentScreensInfo() => Screen.AllScreens.Select(screen => new ScreenInfo(screen.Bounds)).ToList();

        public Rectangle ConvertPointPixelRectToSpecificScreenRect(Rectangle rectangle, int screenIdx)
        {
            var ratio = this.GetScaleRatioCompareByPrimaryScreen(screenIdx);
            return new Rectangle(this.ConvertPointPixelToSpecificScreenPoint(rectangle.Location, screenIdx), new Size((int)Math.Round(rectangle.Width * ratio), (int)Math.Round(rectangle.Height * ratio)));
        }

        public Point ConvertPointPixelToSpecificScreenPoint(Point point, int screenIdx) => ScaleFromScreenOrigin(point, screenIdx, this.GetScaleRatioCompareByPrimaryScreen(screenIdx));

        public Point ConvertSpecificScreenPointToPointPixel(Point point, int screenIdx) => ScaleFromScreenOrigin(point, screenIdx, 1 / this.GetScaleRatioCompareByPrimaryScreen(screenIdx));

        public Point? ConvertPointPixelsToScreenPoint(Point point)
        {
            var screenIdx = Array.FindIndex(Screen.AllScreens, screen => screen.Bounds.Contains(point));
            return screenIdx < 0 ? (Point?)null : this.ConvertPointPixelToSpecificScreenPoint(point, screenIdx);
        }

        public int GetScreenIndexFromWindow(int hwnd)
        {
            var screen = Screen.FromRectangle(GetWindowRectangle(hwnd));
            return Array.FindIndex(Screen.AllScreens, s => s.DeviceName == screen.DeviceName);
        }

        public double GetScaleRatioCompareByPrimaryScreen(int screenIdx) => (double)GetScreenDpi(Screen.AllScreens[screenIdx]) / GetScreenDpi(Screen.PrimaryScreen);

        private Size GetFittedClientSize(int width, int height)
        {
            var size = this.GetClientSizeWithFixedSize(width, height);
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            return new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        }

        private static Point ScaleFromScreenOrigin(Point point, int screenIdx, double ratio)
        {
            var origin = Screen.AllScreens[screenIdx].Bounds.Location;
            return new Point(origin.X + (int)Math.Round((point.X - origin.X) * ratio), origin.Y + (int)Math.Round((point.Y - origin.Y) * ratio));
        }

        private static float GetScreenDpi(Screen screen)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    var center = new Point(screen.Bounds.X + screen.Bounds.Width / 2, screen.Bounds.Y + screen.Bounds.Height / 2);
                    if (GetDpiForMonitor(MonitorFromPoint(center, MONITOR_DEFAULTTONEAREST), MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0)
                    {
                        return dpiX;
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    // Windows before 8.1 has no per-screen DPI: every screen has the system DPI.
                }
            }

            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                return graphics.DpiX;
            }
        }

        /// <summary>
        /// The window's rectangle on the screen; throws for a handle that names no window.
        /// </summary>
        private static Rectangle GetWindowRectangle(int hwnd)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (GetWindowRect(new IntPtr(hwnd), out var rect))
                {
                    return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
            }
            else if (Control.FromHandle(new IntPtr(hwnd)) is Control control)
            {
                return control.Bounds;
            }

            throw new ArgumentException($"No window has the handle {hwnd}.", nameof(hwnd));
        }

        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int MDT_EFFECTIVE_DPI = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point pt, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
    }
}
