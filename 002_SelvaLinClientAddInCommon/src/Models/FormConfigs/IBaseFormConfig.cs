using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using System;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// Per-form settings read when a form is created and shown; hooks run in the order OnInit,
    /// BeforeShow, OnShow.
    /// </summary>
    public interface IBaseFormConfig
    {
        int FormType { get; }

        string Url { get; }

        // Form的展示配置项
        bool IsDialogForm { get; }

        // 是否需要记住此Form的位置信息
        bool IsMemorable { get; }

        // 在Form关闭的时候，是否需要Dispose掉WebView2
        bool ReuseWebView2 { get; }

        // 是否需要TopMost
        bool IsTopMost { get; }

        // 是否允许存在复数个Form 如：Topic2PPTForm
        bool IsMultipleForm { get; }

        // 打开新的Form是否需要关闭旧的Form 如：FeedbackForm
        bool NeedCloseOldForm { get; }

        /// <summary>
        /// Settable so that remembered size and position can be written back.
        /// </summary>
        FormSizeAndPositionInfo FormSizeAndPositionInfo { get; set; }

        // OnInit 在函数开头执行
        Action<ISelvaLinForm> OnInit { get; }

        // BeforeShow 在代码块最后执行
        Action<ISelvaLinForm> BeforeShow { get; }

        /// <summary>
        /// Action with 2 params, param1 is Form, param2 is Param1 for OnShow
        /// </summary>
        Action<ISelvaLinForm, string> OnShow { get; }

        /// <summary>
        /// Returns whether the error was handled by this form.
        /// </summary>
        Func<ISelvaLinForm, bool> CustomHandleWebView2Error { get; }
    }
}
