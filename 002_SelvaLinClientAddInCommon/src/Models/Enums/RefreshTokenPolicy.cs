namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Defines the authentication policy for resources that supports anonymous submission. 
    /// User will see a warning when the submission is expected to fail, 
    /// so that user have a chance to replace the resource that need auth or perform a login operation.
    /// </summary>
    public enum RefreshTokenPolicy
    {
        /// <summary>
        /// Never need to refresh in scenaios that does not need error handling with refresh token api.
        /// </summary>
        NoNeedRefresh,

        /// <summary>
        /// Required when user operation is performance sensitive. 
        /// Use the local info to submit the request asynchronously without validating the accessToken in advance.
        /// Perform token refresh operation only when the submission failed due to authentica failure.
        /// </summary>
        AsyncRefresh,

        /// <summary>
        /// User is not perceptible for token refresh. 
        /// Refresh the token first and then perform the submittion base in the latest accesstoken.
        /// This policy would cose up to 1 second to get the refreshed accesstoken thus might result performance jam and bad user experience.
        /// </summary>
        SyncRefresh
    }
}
