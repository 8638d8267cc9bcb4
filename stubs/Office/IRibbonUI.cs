// Stand-in for Office's IRibbonUI (office.dll, Microsoft.Office.Core): the ribbon Office hands to
// the add-in's onLoad callback. Only the members the add-in uses.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComVisible(true)]
    public interface IRibbonUI
    {
        /// <summary>
        /// Makes the custom tab with this id the selected one.
        /// </summary>
        void ActivateTab(string controlId);

        /// <summary>
        /// Asks Office to call every control's get* callbacks again.
        /// </summary>
        void Invalidate();

        /// <summary>
        /// Asks Office to call the get* callbacks of the control with this id again.
        /// </summary>
        void InvalidateControl(string controlId);
    }
}
