/*
 * Contract for stored plug-in settings and usage state. It covers task pane, navigation bar and
 * floating button switches, first start and last FPS dates, the welcome form and font permission
 * flags, topmost form status, version, recent fonts and per-form display records. Reads come as
 * properties or Get methods, and writes come as Update methods that take the new value.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Services;

public interface IPluginInfoService
{
    bool FormTopMostStatus { get; }

    bool EnableToRelationComponentFloatButtonShow { get; }

    bool EnableFilterFloatButtonShow { get; }

    bool EnableBeautifyTableFloatButtonShow { get; }

    bool EnableBeautifyChartFloatButtonShow { get; }

    bool EnableRecognitionFloatButtonShow { get; }

    bool EnableToolBoxFloatButtonShow { get; }

    PluginInfo GetInfo();

    bool GetTaskPaneStatus();

    bool GetNavigationBarStatus();

    bool GetWordTaskPaneEditorToolsStatus();

    /// <summary>
    /// Both date getters return DateTimeOffset?, so a caller must handle a null result.
    /// </summary>
    DateTimeOffset? GetFirstStartTime();

    DateTimeOffset? GetLastFPSDate();

    bool GetWelcomeFormClosedStatus();

    string GetVersion();

    void UpdateOfficeAuthor(string author);

    void UpdateWelcomeFormClosed();

    void UpdateCreateFromTemplateUsed();

    void UpdatePowerPNTTaskPaneStatus(bool status);

    void UpdateToRelationComponentFloatButton(bool status);

    void UpdateBeautifyChartFloatButtonStatus(bool status);

    void UpdateBeautifyTableFloatButtonStatus(bool status);

    void UpdateRecognitionFloatButtonStatus(bool status);

    void UpdateFilterFloatButtonStatus(bool status);

    void UpdateToolBoxFloatButtonShow(bool status);

    void UpdatePowerPNTNavigationBarStatus(bool status);

    void UpdateWordTaskPaneRecommendTemplateStatus(bool status);

    void UpdateWordTaskPaneEditorToolsStatus(bool status);

    void UpdateWordNavigationBarStatus(bool status);

    void UpdateExcelTaskPaneStatus(bool status);

    void UpdateVersion(string version);

    void UpdateUserUploadDataStatus(bool status);

    void UpdateUserReceiveNotificationStatus(bool status);

    void UpdateUserUploadFileInPDFFeature(bool status);

    void UpdateFirstStartTime(DateTimeOffset startTime);

    void UpdateLastFPSDate(DateTimeOffset currentDate);

    void UpdateFormTopMostStatus(bool status);

    void UpdateFontPermissionIsClosed(bool isClosed);

    bool GetFontPermissionIsClosed();

    /// <summary>
    /// Unlike the Update methods above, these take a form kind instead of a bool, string or date.
    /// </summary>
    void UpdateUnlicensedM365Info(CommonSelvaLinFormType formType);

    void UpdateFormTimeAndCount(CommonSelvaLinFormType formType);

    /// <summary>
    /// Adds a single OPBaseFontInfo, while GetRecentUsedFonts returns a list of the same type.
    /// </summary>
    void AddRecentUsedFont(OPBaseFontInfo recentUsedFonts);

    List<OPBaseFontInfo> GetRecentUsedFonts();
}
