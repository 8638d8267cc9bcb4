namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Codes are grouped by leading digits: 1xxxx client-side, 2xxxx login, 3xxxx document and
    /// spreadsheet, 4xxxxx server account responses, 5xxxx PDF. Values are explicit, so keep
    /// existing numbers unchanged when adding members.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// 未知错误，客户端使用
        /// </summary>
        Unknown = 10000,

        /// <summary>
        /// 参数错误
        /// </summary>
        InvalidParameter = 10001,

        /// <summary>
        /// 文件不存在
        /// </summary>
        FileNotExist = 10002,

        /// <summary>
        /// 无效的文档
        /// </summary>
        InvalidFileFormat = 10003,

        /// <summary>
        /// 字体安装错误
        /// </summary>
        FontNotInstalled = 10004,

        /// <summary>
        /// 网络异常
        /// </summary>
        UnavailableNetwork = 10005,

        /// <summary>
        /// 无权访问本地文件
        /// </summary>
        UnauthorizedAccess = 10006,

        /// <summary>
        /// 磁盘已满
        /// </summary>
        DiskFull = 10007,

        /// <summary>
        /// 目录不存在
        /// </summary>
        DirectoryNotExist = 10008,

        /// <summary>
        /// 用户手动取消操作（关闭对话框等）
        /// </summary>
        RequestCanceled = 10009,

        /// <summary>
        /// 重命名文件失败，文件当前正被占用
        /// </summary>
        FailToRenameFile = 10010,

        /// <summary>
        /// 暂未实现的操作
        /// </summary>
        NotImplemented = 10011,

        /// <summary>
        /// 文件太大，无法导出，当前仅用于损坏图片界面检测超过20M提前结束检测
        /// </summary>
        FileSizeTooLarge = 10012,

        /// <summary>
        /// 画布尺寸过大，不支持插入
        /// </summary>
        SheetSizeTooLarge = 10013,

        /// <summary>
        /// 剪贴板操作失败
        /// </summary>
        RequestedClipboardOperationFailed = 10014,

        /// <summary>
        /// 用户主动中断操作
        /// </summary>
        UserActivelyInterruptingOperation = 10015,

        /// <summary>
        /// 缺少兼容的打印驱动
        /// </summary>
        MissingPrinterDriver = 10016,

        /// <summary>
        /// 不支持的文件类型
        /// </summary>
        FileTypeNotSupported = 10017,

        /// <summary>
        /// 用户未登录
        /// </summary>
        UserNotLogined = 20001,

        /// <summary>
        /// 获取Token失败
        /// </summary>
        FailToRefreshToken = 20002,

        /// <summary>
        /// 操作文档发生错误
        /// </summary>
        OfficeError = 30000,

        /// <summary>
        /// 当前页面暂不支持文字转图表
        /// </summary>
        UnavailableSlide = 30001,

        /// <summary>
        /// PPT视图暂不支持该功能
        /// </summary>
        InvalidView = 30002,

        /// <summary>
        /// OP官方插件许可已过期
        /// </summary>
        LicenseExpired = 30003,

        /// <summary>
        /// Excel错误
        /// </summary>
        ExcelError = 33100,

        /// <summary>
        /// 文档内没有活动图表
        /// </summary>
        NoActiveChart = 33101,

        /// <summary>
        /// 图表创建失败
        /// </summary>
        ChartCreateError = 33102,

        /// <summary>
        /// 图表美化失败
        /// </summary>
        ChartBeautifyError = 33103,

        /// <summary>
        /// 当前数据超出图表插件最大支持值，但位于格式范围内
        /// </summary>
        InsideFormatLimit = 33104,

        /// <summary>
        /// 当前数据超出图表插件最大支持值，超出格式限制范围
        /// </summary>
        OutofFormatLimit = 33105,

        /// <summary>
        /// 无效的选区
        /// </summary>
        InvalidSelection = 33106,

        /// <summary>
        /// 受保护的视图
        /// </summary>
        InProtectedView = 33107,

        /// <summary>
        /// 未检测到需要处理的表格
        /// </summary>
        NoDKITableDetected = 33108,

        /// <summary>
        /// 工作簿为空
        /// </summary>
        WorkbookEmpty = 33110,

        /// <summary>
        /// 无权编辑该文件
        /// </summary>
        FileSensitivityNotAllowed = 33111,

        /// <summary>
        /// 有两个以上相同名称的工作簿
        /// </summary>
        DuplicatedWorkbookName = 33112,

        /// <summary>
        /// 不支持的图表类型
        /// </summary>
        ChartTypeError = 33113,

        /// <summary>
        /// 单元格编辑模式
        /// </summary>
        CellEditModeError = 33114,

        /// <summary>
        /// Selection checks for spreadsheet ranges; these continue the 331xx numbering directly
        /// after CellEditModeError.
        /// </summary>
        NoSelection = 33115,
        MultipleSelection = 33116,
        EmptySelection = 33117,
        OverFlowSelection = 33118,
        InvalidDollarAddress = 33119,

        /// <summary>
        /// 无效的工作簿选区
        /// </summary>
        InvalidWorkbookSelection = 33120,

        /// <summary>
        /// 无效的筛选区域
        /// </summary>
        InvalidFilterRange = 33121,

        /// <summary>
        /// 操作区域内有跨级的结果集
        /// </summary>
        PartialResultError = 33122,

        /// <summary>
        /// 不允许选择筛选区域
        /// </summary>
        NotAllowSelectionFilter = 33123,

        /// <summary>
        /// 区域内有单元格选中，不包含表格
        /// </summary>
        NoTableSelection = 33124,

        /// <summary>
        /// 按选中列排序下无法处理合并单元格
        /// </summary>
        FailToSortMergeCell = 33126,

        /// <summary>
        /// 不支持文档保密模式
        /// </summary>
        UnsupportConfidentialFile = 33127,

        /// <summary>
        /// 有重复的图表数据，不能刷新图表
        /// </summary>
        DuplicatedChartDataError = 33128,

        /// <summary>
        /// 插入的组件类型不支持一键应用字体
        /// </summary>
        SelectionTypeNotSupportedForApplyFont = 33129,

        /// <summary>
        /// 调取登录态下载资源失败
        /// </summary>
        EmptyAccessTokenError = 400614,

        /// <summary>
        /// 调取登录态下载资源失败
        /// </summary>
        EmptyRefreshTokenError = 400615,

        /// <summary>
        /// 调取登录态下载资源失败
        /// </summary>
        EmptyLoginIdError = 400616,

        /// <summary>
        /// These six-digit values follow the server's response code layout rather than the client
        /// ranges above.
        /// </summary>
        UserNotValidInAuth = 401001,
        AccessTokenValidationFailed = 401003,
        RefreshTokenExpired = 401004,
        ExceedDownloadLimit = 403101,
        UserNotFoundError = 404001,
        RefreshTokenNotFound = 404023,

        /// <summary>
        /// PDF处理错误
        /// </summary>
        PDFFileError = 50000,

        /// <summary>
        /// Sits between PDFFileError and ShapeNotSupportedForPDFExport in the 5xxxx PDF range.
        /// </summary>
        PDFFilePermissionDisabled = 50001,

        /// <summary>
        /// 当前存在不支持在PDF里展示的图片
        /// </summary>
        ShapeNotSupportedForPDFExport = 50002,
    }
}
