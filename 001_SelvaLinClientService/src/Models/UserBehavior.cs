using Newtonsoft.Json;

namespace SelvaLin.Client.Service.Models
{
	/// <summary>
	/// 用户行为
	/// </summary>
	public class UserBehavior
	{
        /// <summary>
        /// 用户SID
        /// </summary>
        [JsonProperty("sid")]
		public string SID { get; set; }

        /// <summary>
        /// PowerPoint程序行为
        /// </summary>
        [JsonProperty("powerPNTBehavior")]
        public UserApplicationBehavior PowerPNTBehavior { get; set; }  

        /// <summary>
        /// Word程序行为
        /// </summary>
        [JsonProperty("wordBehavior")]
        public UserApplicationBehavior WordBehavior { get; set; }

        /// <summary>
        /// Excel程序行为
        /// </summary>
        [JsonProperty("excelBehavior")]
        public UserApplicationBehavior ExcelBehavior { get; set; }
    }
}
