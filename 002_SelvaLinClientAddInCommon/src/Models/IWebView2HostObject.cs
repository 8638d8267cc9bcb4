/*
 * Gives a host object a Name and says whether it can be reused.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public interface IWebView2HostObject
    {
        string Name { get; }

        bool CanReuse { get; }
    }
}
