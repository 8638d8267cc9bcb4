/*
 * Raises NewMessage with a string key when a site message arrives.
 */
namespace SelvaLin.Client.AddIn.Common.Services;

public delegate void NewMessageHandler(string key);

public interface ISiteInMessageService
{
    event NewMessageHandler NewMessage;
}
