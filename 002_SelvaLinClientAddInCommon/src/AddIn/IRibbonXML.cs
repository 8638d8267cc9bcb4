/*
 * Declares a single ribbon operation, FocusOnTab, taking and returning nothing.
 */
namespace SelvaLin.Client.AddIn.Common.AddIn
{
    public interface IRibbonXML
    {
        void FocusOnTab();
    }
}
