namespace SelvaLin.Client.Common.Models.Enums
{
    /// <summary>
    /// The client a process runs as. The names are part of file names and of AppName, so they must
    /// not change.
    /// </summary>
    public enum ClientType
    {
        Free,

        PowerPoint,

        Word,

        Excel,
    }
}
