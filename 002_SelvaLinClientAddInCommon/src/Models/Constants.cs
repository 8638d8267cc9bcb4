/*
 * Shared string constants: a product name and the name of the device id header.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public class Constants
    {
        public const string ProductName = "MSSelvaLin";

        public const string DeviceIdHeaderName = "DeviceId";
    }
}
