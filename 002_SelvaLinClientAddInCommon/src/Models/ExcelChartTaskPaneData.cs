/*
 * JSON payload that carries a single chartType string for the Excel chart task pane.
 */
using Newtonsoft.Json;
namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ExcelChartTaskPaneData
    {
        [JsonProperty("chartType")]
        public string ChartType { get; set; }
    }
}
