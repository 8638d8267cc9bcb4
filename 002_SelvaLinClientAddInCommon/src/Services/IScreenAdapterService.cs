/*
 * Contract for screen and DPI adaptation: a global scale factor, client sizes for specific forms,
 * and placement points such as the screen center or the owner's bottom-right corner. It also
 * converts between point pixels and per-screen coordinates. Screens are addressed by an int index,
 * and GetScreenIndexFromWindow maps a window handle to one.
 */
using SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo;
using System.Collections.Generic;
using System.Drawing;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public interface IScreenAdapterService
    {
        float ScreenScale { get; }

        Point GetCenterScreenLocation(Size clientSize);

        Point GetBottomRightCornerFormLocation(int hwnd, Size clientSize);

        Size GetContentPaneFormClientSize();

        Size GetMessageDialogClientSize(int height);

        Size GetClientSizeWithFixedSize(int width, int height);

        Size GetImageEnhanceFormClientSize();

        Size GetMemberFormClientSize();

        Size GetTaskPaneVectorDetailFormClientSize();

        Size GetTaskPaneTemplateDetailFormClientSize();

        Size GetTopic2PPTFormClientSize();

        int GetExcelTaskPaneWidth();

        int GetPowerPNTAndWordTaskPaneWidth();

        Size GetFeedbackFormClientSize();

        Point GetWelcomeFormLocation(int hwnd, Size clientSize);

        Point GetBannerFormLocation(int hwnd);

        List<ScreenInfo> GetCurrentScreensInfo();

        Rectangle ConvertPointPixelRectToSpecificScreenRect(Rectangle rectangle, int screenIdx);

        Point ConvertPointPixelToSpecificScreenPoint(Point point, int screenIdx);

        Point ConvertSpecificScreenPointToPointPixel(Point point, int screenIdx);

        /// <summary>
        /// Returns Point?, unlike the index-based conversions, so a caller must handle a null
        /// result.
        /// </summary>
        Point? ConvertPointPixelsToScreenPoint(Point point);

        int GetScreenIndexFromWindow(int hwnd);

        /// <summary>
        /// Gives a ratio relative to the primary screen as a double, whereas ScreenScale is a
        /// float.
        /// </summary>
        double GetScaleRatioCompareByPrimaryScreen(int screenIdx);
    }
}
