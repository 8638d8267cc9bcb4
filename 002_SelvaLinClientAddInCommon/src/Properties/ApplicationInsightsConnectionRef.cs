namespace SelvaLin.Client.AddIn.Common.Properties
{
    /// <summary>
    /// Base64 of the built-in Application Insights connection string, used when the app setting is
    /// blank.
    /// </summary>
    public static class ApplicationInsightsConnectionRef
    {
        public const string ApplicationInsightsConnectionString = "";
    }
}
