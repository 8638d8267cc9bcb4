using System.Collections.Generic;
using System.Drawing;

namespace SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo
{
    public class FormSizeAndPositionInfo
    {
        /// <summary>
        /// Owner window handle this memory belongs to; a different handle discards the saved size
        /// and position.
        /// </summary>
        public int? HWND { get; set; }

        /// <summary>
        /// Memory the form size.
        /// </summary>
        public Size? FormSize { get; set; }

        /// <summary>
        /// Memory the form position.
        /// </summary>
        public Point? FormPosition { get; set; }

        /// <summary>
        /// Memory the screens position and size.
        /// </summary>
        public List<ScreenInfo> ScreensInfo { get; set; } = new List<ScreenInfo>();
    }
}
