namespace SelvaLin.Client.AddIn.Common.Models.Component
{
    /// <summary>
    /// A component's content as the backend returns it.
    /// </summary>
    public class ComponentSchema
    {
    }
}
