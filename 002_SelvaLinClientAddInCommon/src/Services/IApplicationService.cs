/*
 * Exposes the host application's window, version, paths and document custom properties, and also
 * activates, minimizes and saves it.
 */
namespace SelvaLin.Client.AddIn.Common.Services;

/// <summary>
/// 获取Application 的特征信息，如：hwnd
/// </summary>
public interface IApplicationService
{
    bool ApplicationActive { get; }

    /// <summary>
    /// Nullable, so callers must handle a missing window handle.
    /// </summary>
    int? ApplicationHWnd { get; }

    string ApplicationVersion { get; }

    string ApplicationPath { get; }

    string FolderPath { get; }

    string FileName { get; }

    void ActivateApplication();

    void MinimizeApplicationWindow();

    string GetCustomProperty(string key);

    void RemoveCustomProperty(string key);

    void Save(bool isForce = false);
}
