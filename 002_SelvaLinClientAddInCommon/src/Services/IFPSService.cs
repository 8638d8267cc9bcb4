/*
 * Decides FPS visibility by content category and records the date of use.
 */
namespace SelvaLin.Client.AddIn.Common.Services;

public interface IFPSService
{
    //fps能够显示的必要条件，type属于 LLM-Chart-2-img第一批符合条件的图表类型
    bool IfShowFPS(string contentCategory);

    //用户使用功能时调用此，当日期变更时将指定操作数记为第一次为某种操作
    void UpdateFPSDate();
}
