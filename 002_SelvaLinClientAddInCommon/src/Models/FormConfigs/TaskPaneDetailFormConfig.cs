/*
 * Gives the task pane detail window its settings. The top-most choice comes from the plugin info
 * service, and OnInit centres the form and takes a size the screen adapter makes for this form,
 * rather than a fixed width and height.
 */
using System;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// Detail of an item picked in the task pane, centred on screen; top-most as the user set it.
    /// </summary>
    public class TaskPaneDetailFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IPluginInfoService pluginInfoService;

        public TaskPaneDetailFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.TaskPaneDetail;
            // The address is joined from PageEndpoint now and is not read again.
            this.Url = this.appInfo.PageEndpoint + "/taskPaneDetail.html";
            // This is read once at construction, so a later change to FormTopMostStatus reaches
            // only configs built afterwards; SelvaLinForm copies the value into TopMost.
            this.IsTopMost = this.pluginInfoService.FormTopMostStatus;
            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                // No width or height is given here; the adapter supplies the whole size.
                form.ClientSize = this.screenAdapterService.GetTaskPaneTemplateDetailFormClientSize();
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
