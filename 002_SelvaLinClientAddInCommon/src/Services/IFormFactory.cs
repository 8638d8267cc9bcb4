using System.Collections.Generic;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Forms are keyed by an integer form type.
    /// </summary>
    public interface IFormFactory
    {
        /// <summary>
        /// 创建一个指定类型的Form
        /// </summary>
        /// <param name="ownerHwnd">
        /// <para>创建的Form支持DPIAware的核心参数：基于拥有者窗口界面的DPI值调整</para>
        /// <para>此参数的值应为调用该方法的Form的hwnd（通过该方法创建的Form）或者可通过Common库拿到的application的hwnd</para>
        /// </param>
        /// <returns>如果创建成功，则返回Form；如果不能创建，则返回null</returns>
        ISelvaLinForm CreateForm(int formType, int? ownerHwnd);

        /// <summary>
        /// 获取一个指定类型的Form
        /// 需要self create的Form需要构造函数中传入ownerHwnd，直接获取会抛异常
        /// </summary>
        ISelvaLinForm GetForm(int formType, int? ownerHwnd = null);

        /// <summary>
        /// 清空所有Form
        /// </summary>
        void Clear();

        /// <summary>
        /// 向Form发消息
        /// </summary>
        void PostMessage(int formType, MessageType messageType, object data = null);

        /// <summary>
        /// 向Form发消息
        /// </summary>
        void PostMessage(List<int> formTypes, MessageType messageType, object data = null);

        /// <summary>
        /// 向所有Form发消息
        /// </summary>
        void PostMessageToAllForms(MessageType messageType, object data = null);
    }
}
