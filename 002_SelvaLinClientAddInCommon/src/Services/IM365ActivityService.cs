using SelvaLin.Client.AddIn.Common.Models.Enums;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// A null result from GetM365UserFormTypeAsync means no dialog applies.
    /// </summary>
    public interface IM365ActivityService
    {
        /// <summary>
        /// 获取M365User对应的是哪个弹窗
        /// </summary>
        Task<CommonSelvaLinFormType?> GetM365UserFormTypeAsync();

        /// <summary>
        /// 用户是否是M365用户, 判断O365的订阅状态
        /// </summary>
        /// <returns></returns>
        bool IsM365Member();

        /// <summary>
        /// 判断是否M365是否许可为Empty
        /// </summary>
        /// <returns></returns>
        bool IsLicensingEmpty();

        /// <summary>
        /// 当前office版本是否满足M365的要求，校验ppt 双功能 和 excel 1.4
        /// </summary>
        /// <returns></returns>
        bool IsOfficeVersionSatisfied();
    }
}
