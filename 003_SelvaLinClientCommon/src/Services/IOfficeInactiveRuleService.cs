namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Office add-ins leave a heartbeat; the service holds back work that would disturb Office
    /// while the heartbeat is recent.
    /// </summary>
    public interface IOfficeInactiveRuleService
    {
        /// <summary>
        /// Records that an add-in is working now.
        /// </summary>
        void WriteHeartbeatFile();

        /// <summary>
        /// True when no add-in has written a heartbeat within the timeout.
        /// </summary>
        bool IsOfficeInactive(double busyStatusTimeoutMinute);
    }
}
