/*
 * Two login states; Logout is 0, so an unset value reads as logged out.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum LoginStatus
    {
        Logout,
        Login
    }
}
