/*
 * Lists where a user action can come from: ribbon tabs, context menus, task panes, float buttons,
 * editors and first-run or notification flows. Values are implicit and count up from 0, so
 * inserting a member renumbers every member after it.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum ActionOrigin
    {
        /// <summary>
        /// Default value (0).
        /// </summary>
        taskPane,
        HomeTab,
        /// <summary>
        /// SelvaLinTab, value 2, is the fallback Utils uses for an empty or unparsable ribbon Tag;
        /// Tags are matched to these names case-sensitively and the names come back through
        /// ToString, so renaming a member changes both.
        /// </summary>
        SelvaLinTab,
        FileTab,
        PDFTab,
        InsertTab,
        DesignTab,
        PictureFormatTab,
        WindowsContextMenu,
        ContextMenuSlideGap,
        ContextMenuThumbnail,
        siteInMessage,
        smartChartEditor,
        RibbonEditorTool,
        TaskPaneEditorTool,
        ComponentTaskpane,
        ChartTaskpane,
        TableTaskpane,
        PageLayoutExcelTab,
        DataTab,
        TableToolsDesignExcelTab,
        TableToolsDesignPowerpointTab,
        ExcelChartToolsDesignNewTab,
        RelationComponentItemCount,
        FRE,
        NewPresentationShowTaskPane,
        NewSlideShowTaskPane,
        SameAuthorShowTaskPane,
        DifferentAuthorShowTaskPane,
        RelationComponentFloatButtonShowTaskPane,
        TableFloatButtonShowTaskPane,
        SettingTaskPaneShowTaskPane,
        SettingNavigationBarShowTaskPane,
        FilterFloatButtonShowPanel,
        ReleaseNotification,
        ExcelChartFloatButtonShowTaskPane,
        ExcelChartRibbonShowTaskPane,
        NewDocumentShowTaskPane,
        ToolBoxFloatButton,
        PictureFloatButton,
        ContextMenuPicture
    }
}
