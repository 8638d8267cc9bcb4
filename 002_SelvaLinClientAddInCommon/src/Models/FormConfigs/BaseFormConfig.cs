/*
 * Supplies the default form settings that each form config here extends: form type 0, no URL, and
 * a form that is not a dialog, not memorable and not top-most, reuses its WebView2 and closes an
 * older form. OnInit, BeforeShow and OnShow default to null, and subclasses override only what
 * differs.
 */
using System;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public abstract class BaseFormConfig : IBaseFormConfig
    {
        #region public functions

        public virtual int FormType => default;

        public virtual string Url => default;

        public virtual bool IsDialogForm => false;

        public virtual bool IsMemorable => false;

        public virtual bool IsTopMost => false;

        public virtual bool ReuseWebView2 => true;

        public virtual bool NeedCloseOldForm => true;

        public virtual bool IsMultipleForm => false;

        /// <summary>
        /// The default handler returns true for every form, and each read of the property returns a
        /// new lambda.
        /// </summary>
        public virtual Func<ISelvaLinForm, bool> CustomHandleWebView2Error => (form) => true;

        public virtual FormSizeAndPositionInfo FormSizeAndPositionInfo { get; set; }

        public virtual Action<ISelvaLinForm> OnInit { get; }

        public virtual Action<ISelvaLinForm> BeforeShow { get; }

        public virtual Action<ISelvaLinForm, string> OnShow { get; }

        #endregion
    }
}
