namespace SelvaLin.Client.Common.Models.Enums
{
    /// <summary>
    /// Outcome of a download or install step of <see cref="Services.UpdateService"/>.
    /// </summary>
    public enum UpdateResult
    {
        Success,

        NotAvailable,

        DownloadFail,

        DownloadSucess,

        FileNotFound,

        InstallFail,
    }
}
