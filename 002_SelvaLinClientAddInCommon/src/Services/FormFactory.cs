/*
 * CreateForm takes the first config whose FormType matches, builds a SelvaLinForm with the shared
 * WebView2 factory, runs the config's OnInit and records the form in a list. A Disposed handler
 * takes the form out of that list again. GetForm, Clear and the PostMessage overloads all read the
 * list, so a window is found and receives posts only while it is held there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Opens each window from the config of its form type and keeps the open ones, to find them
    /// again and post to their pages. Used on the UI thread.
    /// </summary>
    public class FormFactory : IFormFactory
    {
        private readonly IEnumerable<IBaseFormConfig> formConfigs;
        private readonly IWebView2Factory webView2Factory;
        private readonly ILogger<FormFactory> logger;
        /// <summary>
        /// Forms are kept in creation order, so GetForm's LastOrDefault returns the newest matching
        /// window.
        /// </summary>
        private readonly List<SelvaLinForm> forms = new List<SelvaLinForm>();

        public FormFactory(IEnumerable<IBaseFormConfig> formConfigs, IWebView2Factory webView2Factory, ILogger<FormFactory> logger)
        {
            this.formConfigs = formConfigs ?? throw new ArgumentNullException(nameof(formConfigs));
            this.webView2Factory = webView2Factory ?? throw new ArgumentNullException(nameof(webView2Factory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A type that allows one window at a time gives back its open one, unless its config
        /// closes the old window for a new one.
        /// </summary>
        public ISelvaLinForm CreateForm(int formType, int? ownerHwnd)
        {
            var config = this.formConfigs.FirstOrDefault(c => c.FormType == formType);
            // An unknown form type is logged and gives null, so callers must check the result.
            if (config == null)
            {
                this.logger.LogWarning("No form config for form type {FormType}", formType);
                return null;
            }

            if (!config.IsMultipleForm)
            {
                var openForm = this.GetForm(formType);
                if (openForm != null && !config.NeedCloseOldForm)
                {
                    return openForm;
                }

                // This is reached with no open window, where the null check skips the call, or
                // when the config asks for the old window to be replaced.
                openForm?.Close();
            }

            var form = new SelvaLinForm(config, this.webView2Factory, ownerHwnd);
            // The handler is subscribed before the form is listed, so a disposal from any path
            // removes it from the list.
            form.Disposed += (sender, e) => this.forms.Remove(form);
            // OnInit runs before the form is listed or shown, so a config can set its size and
            // position first.
            config.OnInit?.Invoke(form);
            this.forms.Add(form);
            return form;
        }

        public ISelvaLinForm GetForm(int formType, int? ownerHwnd = null)
        {
            // A null ownerHwnd matches any owner. Say type 5 is opened for owner 100 and then for
            // owner 200: GetForm(5) gives the owner-200 window and GetForm(5, 100) gives the
            // first.
            return this.forms.LastOrDefault(form => form.FormType == formType && !form.IsDisposed && (!ownerHwnd.HasValue || form.OwnerHwnd == ownerHwnd));
        }

        public void Clear()
        {
            // A copy is walked because closing a form can dispose it, and the Disposed handler
            // then removes it from the list mid-loop.
            foreach (var form in this.forms.ToList())
            {
                form.Close();
            }
        }

        public void PostMessage(int formType, MessageType messageType, object data = null)
        {
            this.PostMessage(new List<int> { formType }, messageType, data);
        }

        public void PostMessage(List<int> formTypes, MessageType messageType, object data = null)
        {
            // Every held form of the listed types gets the message, not only the newest one.
            foreach (var form in this.forms.Where(form => formTypes.Contains(form.FormType)).ToList())
            {
                form.PostMessage(messageType, data);
            }
        }

        public void PostMessageToAllForms(MessageType messageType, object data = null)
        {
            foreach (var form in this.forms.ToList())
            {
                form.PostMessage(messageType, data);
            }
        }
    }
}
