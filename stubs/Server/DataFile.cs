// Stand-in for the backend's store: the data file named on the command line, one JSON object with
// a section per concern (e.g. "appConfig"). It is read again on every request, so a run or a test
// can change it without restarting the server.
using System.Text.Json.Nodes;

namespace SelvaLin.Stubs.Server
{
    public class DataFile
    {
        private readonly string path;

        public DataFile(string path)
        {
            this.path = Path.GetFullPath(path);
        }

        /// <summary>
        /// The folder the data file is in; files served for download live there.
        /// </summary>
        public string Folder => Path.GetDirectoryName(this.path);

        /// <summary>
        /// The named section, or an empty one when the file has none.
        /// </summary>
        public JsonObject Section(string name)
        {
            var root = JsonNode.Parse(File.ReadAllText(this.path)) as JsonObject;
            return root?[name] as JsonObject ?? new JsonObject();
        }
    }
}
