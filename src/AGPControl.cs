using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORLERO
{
    /// <summary>
    /// A control of the template's control.xml. Types: table, report, field, other and simple
    /// (a node module each), batch (run before the project is created), function (a JS module
    /// copied as is), copy, folder (an output folder) and system (no file).
    /// </summary>
    public class AGPControl
    {
        public string CtrlID { get; set; } = string.Empty;
        public string CtrlType { get; set; } = string.Empty;
        public string CtrlIFolder { get; set; } = string.Empty;
        public string CtrlIFiles { get; set; } = string.Empty;
        public string CtrlOFolderID { get; set; } = string.Empty;
        public string CtrlOFolder { get; set; } = string.Empty;
        public string CtrlOFile { get; set; } = string.Empty;
        public string CtrlCond { get; set; } = string.Empty;
        public string CtrlTagExt { get; set; } = string.Empty;

        // The extension that added it
        public string CtrlExt { get; set; } = string.Empty;
        [JsonIgnore] public bool CtrlGen { get; set; }
        // Its input files
        [JsonIgnore] public List<string> SessionList { get; set; } = new List<string>();
    }
}
