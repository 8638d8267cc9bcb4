using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common
{
    /// <summary>
    /// Class ChartMetaData.
    /// </summary>
    public class ChartMetaData
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        [JsonProperty("data")]
        public object[] Data { get; set; }

        /// <summary>
        /// Gets or sets the row.
        /// </summary>
        /// <value>The row.</value>
        [JsonProperty("row")]
        public int Row { get; set; }

        /// <summary>
        /// Gets or sets the column.
        /// </summary>
        /// <value>The column.</value>
        [JsonProperty("column")]
        public int Column { get; set; }
    }
}
