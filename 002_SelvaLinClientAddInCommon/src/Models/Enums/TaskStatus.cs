/*
 * Task states, separate from System.Threading.Tasks.TaskStatus; Processing is 0 and is the
 * default.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums;

public enum TaskStatus
{
    Processing,
    Completed,
    Canceled,
    Failed
}
