/*
 * Moves one project between its stored form and a run: Load and Save map the stored members to and
 * from the project XML with XmlSerializer and both clear AGPVars.IsDirty. The XmlIgnore members
 * are filled during a run, and only those also marked JsonIgnore stay out of the JSON.
 * LoadControls reads a control file into collections the caller owns and reports failure through
 * ControlErrorCode. CheckMasterDetailSequence renumbers TblSeq so that details follow their
 * masters, and SortMenu builds Menu from that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DORLERO
{
    /// <summary>
    /// A project: its own values, database, settings, extensions and generation list, read from
    /// and saved to the project file (XML); the template's controls and the run's state beside
    /// them. The whole is written as JSON for the node scripts.
    /// </summary>
    [XmlRoot("Project")]
    public class AGPProject
    {
        #region stored
        [XmlAttribute] public string ProjName { get; set; } = string.Empty;
        [XmlAttribute] public string ProjVar { get; set; } = string.Empty;
        [XmlAttribute] public string ProjID { get; set; } = string.Empty;
        [XmlAttribute] public string Template { get; set; } = string.Empty;
        [XmlAttribute] public string Destination { get; set; } = string.Empty;
        [XmlAttribute] public string AppRootFolder { get; set; } = string.Empty;
        [XmlAttribute] public bool MultiLanguage { get; set; }
        [XmlAttribute] public string LanguageFiles { get; set; } = string.Empty;
        [XmlAttribute] public string DefaultLanguageFile { get; set; } = string.Empty;
        [XmlAttribute] public bool UseRemoteData { get; set; }
        [XmlAttribute] public string UploadPath { get; set; } = string.Empty;
        /// <summary>
        /// Thumbnail sizes default to 100 x 100 for lists and 400 x 400 for views, and
        /// XmlSerializer leaves these values in place when the project file lacks the attribute.
        /// </summary>
        [XmlAttribute] public int ThumbnailWidth { get; set; } = 100;
        [XmlAttribute] public int ThumbnailHeight { get; set; } = 100;
        [XmlAttribute] public int ThumbnailWidthView { get; set; } = 400;
        [XmlAttribute] public int ThumbnailHeightView { get; set; } = 400;

        [XmlElement("Database")]
        public AGPDatabase DB { get; set; }
        /// <summary>
        /// Settings are written inside one Settings element with a Setting child each, while
        /// extensions appear as repeated Extension elements directly under Project with no wrapper.
        /// </summary>
        [XmlArray("Settings"), XmlArrayItem("Setting")]
        public List<AGPSetting> AppSettings { get; set; } = new List<AGPSetting>();
        [XmlElement("Extension")]
        public List<AGPExtension> _Extensions { get; set; } = new List<AGPExtension>();
        public AGPControlList ControlList { get; set; } = new AGPControlList();
        #endregion

        #region set by GenCheck, in JSON
        [XmlIgnore] public string LanguageIds { get; set; } = string.Empty;
        [XmlIgnore] public string DefaultLanguage { get; set; } = string.Empty;
        [XmlIgnore] public string LanguageJson { get; set; } = string.Empty;
        [XmlIgnore] public List<string> Menu { get; set; } = new List<string>();
        /// <summary>
        /// Controls is a field, not a property: XmlIgnore keeps it out of the project file, but
        /// Json.NET writes public fields by default, so it still reaches the JSON.
        /// </summary>
        [XmlIgnore] public List<AGPControl> Controls = new List<AGPControl>();
        [XmlIgnore] public AGPCodeBase CodeBase { get; set; } = new AGPCodeBase();
        #endregion

        #region run state
        /// <summary>
        /// Members from here on are left out of both the project file and the JSON and live only
        /// for the current run.
        /// </summary>
        [XmlIgnore, JsonIgnore] public string ProjErr { get; set; } = string.Empty;
        [XmlIgnore, JsonIgnore] public string ProjFile { get; set; } = string.Empty;
        [XmlIgnore, JsonIgnore] public bool Cancelled { get; set; }
        [XmlIgnore, JsonIgnore] public AGPCache GenCache { get; set; }
        [XmlIgnore, JsonIgnore] public string GenCacheExt { get; set; } = "js";
        [XmlIgnore, JsonIgnore] public Dictionary<string, string> FileCache { get; set; } = new Dictionary<string, string>();
        [XmlIgnore, JsonIgnore] public AGPLanguage Language { get; set; } = new AGPLanguage();
        [XmlIgnore, JsonIgnore] public int ControlErrorCode { get; set; }
        [XmlIgnore, JsonIgnore] public Dictionary<string, string> ControlFileMetaData = new Dictionary<string, string>();
        #endregion

        #region file
        /// <summary>
        /// Deserializes a new project object without assigning AGPVars.PROJ, and a file that does
        /// not parse makes Deserialize throw InvalidOperationException, which is not caught here.
        /// </summary>
        public static AGPProject Load(string file)
        {
            AGPProject proj;
            using (StreamReader sr = new StreamReader(file))
                proj = (AGPProject)new XmlSerializer(typeof(AGPProject)).Deserialize(sr);
            proj.ProjFile = file;
            // Tables read from the file are flagged TblLoaded, and a project without a Database
            // element keeps DB null and skips this step.
            if (proj.DB != null)
                foreach (AGPTable tbl in proj.DB._Tables) tbl.TblLoaded = true;
            AGPVars.IsDirty = false;
            return proj;
        }

        public void Save(string file)
        {
            using (StreamWriter sw = new StreamWriter(file))
                new XmlSerializer(typeof(AGPProject)).Serialize(sw, this);
            ProjFile = file;
            AGPVars.IsDirty = false;
        }
        #endregion

        #region controls
        [XmlIgnore, JsonIgnore]
        public int ControlCount { get { return Controls.Count; } }

        // 1-based
        public AGPControl ControlItem(int i)
        {
            return Controls[i - 1];
        }

        // ControlErrorCode 1: file missing or not XML; 2: root not "control" or without version
        public bool LoadControls(string file, ref List<AGPControl> controls, ref Dictionary<string, string> meta, bool reset)
        {
            // With reset, or when the caller passes null, new collections replace the caller's;
            // otherwise controls are appended, and metadata keys from an earlier file are
            // overwritten by a later file's attributes of the same name.
            if (reset || controls == null) controls = new List<AGPControl>();
            if (reset || meta == null) meta = new Dictionary<string, string>();
            ControlErrorCode = 0;
            XmlDocument doc = new XmlDocument();
            // Any load failure, whether a missing file or XML that does not parse, gives code 1
            // and leaves the collections as they were after the resets above.
            try
            {
                doc.Load(file);
            }
            catch (Exception)
            {
                ControlErrorCode = 1;
                return false;
            }
            XmlElement root = doc.DocumentElement;
            // Only the root's name and the presence of version are checked here, not the version's
            // value.
            if (root.Name != "control" || !root.HasAttribute("version"))
            {
                ControlErrorCode = 2;
                return false;
            }
            foreach (XmlAttribute attr in root.Attributes) meta[attr.Name] = attr.Value;
            // GetElementsByTagName finds ctrl elements at any depth in document order, and an
            // absent attribute reads as an empty string.
            foreach (XmlElement e in root.GetElementsByTagName("ctrl"))
            {
                controls.Add(new AGPControl
                {
                    CtrlID = e.GetAttribute("id"),
                    CtrlType = e.GetAttribute("type"),
                    CtrlIFolder = e.GetAttribute("ifolder"),
                    CtrlIFiles = e.GetAttribute("ifiles"),
                    CtrlOFolderID = e.GetAttribute("ofolderid"),
                    CtrlOFolder = e.GetAttribute("ofolder"),
                    CtrlOFile = e.GetAttribute("ofile"),
                    CtrlCond = e.GetAttribute("cond"),
                    CtrlTagExt = e.GetAttribute("tagext")
                });
            }
            return true;
        }
        #endregion

        #region tables
        // Drops links to a missing or non-generating master and moves each detail table after its master
        public void CheckMasterDetailSequence()
        {
            // The loop walks a copy so it can move entries in seq. Example: A (seq 1, master C), B
            // (seq 2) and C (seq 3, generating): A sits before C, so it is removed and reinserted
            // after C, giving B, C, A, renumbered 1, 2, 3. A link to a missing or non-generating
            // master is cleared instead, and a table already after its master stays where it is.
            List<AGPTable> seq = DB._Tables.OrderBy(t => t.TblSeq).ToList();
            foreach (AGPTable tbl in seq.ToList())
            {
                if (string.IsNullOrEmpty(tbl.TblMasterTable)) continue;
                AGPTable master = DB._Tables.FirstOrDefault(t => t.TblName == tbl.TblMasterTable);
                if (master == null || !master.TblGen)
                {
                    tbl.TblMasterTable = string.Empty;
                }
                else if (seq.IndexOf(tbl) < seq.IndexOf(master))
                {
                    seq.Remove(tbl);
                    seq.Insert(seq.IndexOf(master) + 1, tbl);
                }
            }
            // Renumbering makes TblSeq run 1..n with no gaps or ties, whatever values it held
            // before.
            for (int i = 0; i < seq.Count; i++) seq[i].TblSeq = i + 1;
        }

        // The TblVars of the generating tables in TblSeq order
        public void SortMenu()
        {
            // Menu holds TblVar values of generating tables only, so running
            // CheckMasterDetailSequence first also puts details after their masters here.
            Menu = DB._Tables.Where(t => t.TblGen).OrderBy(t => t.TblSeq).Select(t => t.TblVar).ToList();
        }
        #endregion
    }
}
