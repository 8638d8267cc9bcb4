// Stand-in for Office's IRibbonControl (office.dll, Microsoft.Office.Core): the ribbon control
// that raised a callback, as Office hands it to the add-in. Only the members the add-in uses.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [ComVisible(true)]
    public interface IRibbonControl
    {
        /// <summary>
        /// The id the control has in the add-in's ribbon XML.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The tag the control has in the add-in's ribbon XML.
        /// </summary>
        string Tag { get; }
    }
}
