/*
 * Contract for tracked background jobs. Each job wraps a function that returns a WebView2Response
 * and is given an id string. It can then be fetched by that id and cancelled through it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Responses;

namespace SelvaLin.Client.AddIn.Common.Services;

/// <summary>
/// download__url=> load__resource=> load=> complete
/// fault ° canceled
/// </summary>
public interface ITaskManagement
{
    string CreateTask(
        Func<Task<WebView2Response>> func,
        CancellationTokenSource tokenSource);

    /// <summary>
    /// This overload takes the id from the caller and adds a limitProgress that defaults to 100.
    /// </summary>
    string CreateTask(
        string taskId,
        Func<Task<WebView2Response>> func,
        CancellationTokenSource tokenSource,
        uint limitProgress = 100);

    TaskModel GetTask(string id);

    TaskModel GetTask(string id, uint mockStep);

    void CancelTask(string id);
}
