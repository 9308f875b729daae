/*
 * Supplies the steps a generation runs through on the shared project held in AGPVars.PROJ.
 * Template and extension zips are unpacked into folders, and extension controls are merged into
 * Project.Controls. Each control's input files are read into Project.FileCache and checked against
 * the GenCache record to set CtrlGen, then merged into a node module in the cache folder. Units
 * are enumerated for the project, each table and each field. A test run lists them with their
 * destinations; a real run appends a generateFile line to objNodeJsScript, or writes language and
 * copy files directly, for each unit that is unlisted or marked ItemGen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace DORLERO
{
    public partial class AGP
    {
        #region fields
        /// <summary>
        /// Every helper reads and writes the project held in AGPVars.PROJ, so changes made here are
        /// visible to the rest of the program.
        /// </summary>
        public AGPProject Project { get { return AGPVars.PROJ; } }
        public IntPtr lhWnd = IntPtr.Zero;
        /// <summary>
        /// The generateFile(...) calls collected by GenUnit, one for each unit written in a real
        /// run.
        /// </summary>
        private List<string> objNodeJsScript = new List<string>();
        private List<string> objNodeJsBatchScript = new List<string>();
        private List<string> ExceptionFileList = new List<string>();
        /// <summary>
        /// Input files already read into Project.FileCache; CtrlCreateCache checks it so that a
        /// file shared by several controls is read from disk only once while it stays listed here.
        /// </summary>
        private List<string> FileCacheList = new List<string>();
        private int script_cnt = 0;
        private int script_cnt_all = 0;
        /// <summary>
        /// Counts the generateFile lines GenUnit adds; test runs and jsdata units do not add to it.
        /// </summary>
        private int gen_file_count = 0;
        #endregion

        #region template and cache
        /// <summary>
        /// Returns the folder AddFolder gives for the file's name and item, or empty with ProjErr
        /// set. With extract and not git, the folder is emptied and the zip file is unpacked into
        /// it. With git, the folder is returned as is.
        /// </summary>
        private string GetTemplateFolder(string file, string item, bool isExtension, bool create, bool extract, bool git)
        {
            string folder = AddFolder(common.GetFileNameWithoutExtension(file), item, isExtension);
            if (string.IsNullOrEmpty(folder))
            {
                Project.ProjErr = "Cannot create the folder for " + common.GetFileName(file) + ".";
                return string.Empty;
            }
            if (extract && !git)
            {
                try
                {
                    // Deleting first matters because ExtractToDirectory throws if a file it writes
                    // already exists. Any delete or extract error is reported in ProjErr, and an
                    // empty string is returned.
                    Directory.Delete(folder, true);
                    common.ForceFolder(folder);
                    ZipFile.ExtractToDirectory(file, folder);
                }
                catch (Exception ex)
                {
                    Project.ProjErr = "Extract " + common.GetFileName(file) + " failed. Error: " + ex.Message;
                    return string.Empty;
                }
            }
            return folder;
        }

        // -1: file or folder missing; 0: same time and size as recorded; 1: recorded but different; 2: not recorded
        private int CheckCache(string group, string name, string path)
        {
            DateTime time, cachedTime;
            long size, cachedSize;
            // FileTimeSize fails only when the path is neither a file nor a folder, so -1 is
            // returned before the record is consulted.
            if (!FileTimeSize(path, out time, out size)) return -1;
            if (!Project.GenCache.GetCache(group, name, out cachedTime, out cachedSize)) return 2;
            // Both time and size must match. A folder is recorded with size 0, so for a folder
            // only the write time counts. Example: a file rewritten with the same length but a
            // later time gives 1.
            return (time == cachedTime && size == cachedSize) ? 0 : 1;
        }

        /// <summary>
        /// Records the path's current time and size under group and name, replacing any earlier
        /// record. A missing path records nothing and leaves an earlier record in place.
        /// </summary>
        private void WriteCache(string group, string name, string path)
        {
            DateTime time;
            long size;
            if (FileTimeSize(path, out time, out size)) Project.GenCache.AddCache(group, name, time, size);
        }

        /// <summary>
        /// Fills the time and size from a file, or only the time from a folder, where size stays 0.
        /// Returns false with MinValue and 0 when the path is neither.
        /// </summary>
        private bool FileTimeSize(string path, out DateTime time, out long size)
        {
            time = DateTime.MinValue;
            size = 0;
            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                time = fi.LastWriteTime;
                size = fi.Length;
            }
            else if (Directory.Exists(path))
                time = Directory.GetLastWriteTime(path);
            else
                return false;
            return true;
        }

        // -1: ver older than minVer; 2: ver newer than the program; else 0
        private int CheckVersion(string ver, string minVer)
        {
            Version v = ToVersion(ver);
            if (v.CompareTo(ToVersion(minVer)) < 0) return -1;
            if (v.CompareTo(ToVersion(AGPVars.ProductFullVersion)) > 0) return 2;
            return 0;
        }

        private Version ToVersion(string s)
        {
            Version v = new Version(s);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Copies src into dest recursively, calling ForceFolder on each target folder. With
        /// overwrite false, existing targets are kept and only new files are copied. Files in dest
        /// that are absent from src are never removed.
        /// </summary>
        private void CopyAllFilesAndFolders(string src, string dest, bool overwrite)
        {
            common.ForceFolder(dest);
            foreach (string file in Directory.GetFiles(src))
            {
                string target = Path.Combine(dest, common.GetFileName(file));
                if (overwrite || !File.Exists(target)) File.Copy(file, target, true);
            }
            foreach (string dir in Directory.GetDirectories(src))
                CopyAllFilesAndFolders(dir, Path.Combine(dest, common.GetFileName(dir)), overwrite);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark; with append false, the file's content is
        /// replaced.
        /// </summary>
        private void SaveDataToFile(string file, string text, bool append)
        {
            using (StreamWriter sw = new StreamWriter(file, append, new UTF8Encoding(false)))
                sw.Write(text);
        }

        // The extension's controls replace the template's controls of the same ID or are added
        private bool MergeExtension(string folder, string name)
        {
            List<AGPControl> controls = null;
            Dictionary<string, string> meta = null;
            // Returns false, with Project.Controls unchanged, if the extension's control.xml
            // cannot be loaded.
            if (!Project.LoadControls(Path.Combine(folder, "control.xml"), ref controls, ref meta, true)) return false;
            foreach (AGPControl ctrl in controls)
            {
                // CtrlExt is what later lookups pass to GetCurrentTemplateFolder for this
                // control's input files.
                ctrl.CtrlExt = name;
                int i = Project.Controls.FindIndex(c => c.CtrlID == ctrl.CtrlID);
                // A replaced control keeps the template control's position; a new ID goes to the
                // end. Example: template [a, b] with extension [b', c] gives [a, b', c].
                if (i >= 0) Project.Controls[i] = ctrl; else Project.Controls.Add(ctrl);
            }
            return true;
        }

        // The extension's zip extracted, or its Git folder copied, into its folder
        private void WriteExtensionCache(string name)
        {
            // An unknown extension name does nothing.
            AGPExtension ext = Project._Extensions.FirstOrDefault(e => e.Name == name);
            if (ext == null) return;
            // The zip path is Folder, as ProperFolderName formats it, followed by Template.
            string src = common.ProperFolderName(ext.Folder) + ext.Template;
            string folder = AddFolder(Project.Template, name, true);
            if (common.UseGitSource())
            {
                // With Git sources the zip is not read. Instead, the folder beside it named after
                // the zip minus its extension is copied with overwrite. Example: ".../ext/x.zip"
                // copies ".../ext/x".
                CopyAllFilesAndFolders(Path.Combine(common.GetFilePath(src), common.GetFileNameWithoutExtension(src)), folder, true);
            }
            else
            {
                // The folder is deleted before unpacking because ExtractToDirectory will not
                // overwrite existing files.
                Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(src, folder);
            }
        }

        // 0: no input files; 2: an input file is missing (ProjErr); else 1
        private int CtrlCreateScript(ref AGPControl ctrl)
        {
            // SessionList is rebuilt on every call. A call that stops at a missing file leaves
            // only the files found before it.
            ctrl.SessionList = new List<string>();
            string folder = common.ProperFolderName(common.GetCurrentTemplateFolder(ctrl.CtrlExt)) + ctrl.CtrlIFolder;
            // Empty entries from doubled or trailing commas are dropped, and names are trimmed.
            // For example, "a.html, b.html" gives two files under the control's input folder.
            foreach (string name in ctrl.CtrlIFiles.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string file = common.ProperFolderName(folder) + name.Trim();
                if (!File.Exists(file))
                {
                    Project.ProjErr = "Template file " + name.Trim() + " of control '" + ctrl.CtrlID + "' not found. Generation aborted.";
                    return 2;
                }
                ctrl.SessionList.Add(file);
            }
            return (ctrl.SessionList.Count > 0) ? 1 : 0;
        }

        private string GetTmpFileName(AGPControl ctrl)
        {
            // A function control's module keeps its input file name. Other controls get UnitID
            // plus ".js", e.g. CtrlID "list" with CtrlTagExt "x" gives "list_x.js", placed in the
            // cache folder.
            string name = (ctrl.CtrlType == "function") ? ctrl.CtrlIFiles : UnitID(ctrl) + ".js";
            return common.ProperFolderName(Project.GenCache.CacheFolder) + name;
        }

        // CtrlGen: the module is not cached as it was written, or an input file is newer
        private void CtrlCreateCache(AGPControl ctrl)
        {
            string tmpFile = GetTmpFileName(ctrl);
            // CheckCache returns 0 only for an existing, recorded module whose time and size
            // match. A missing (-1), changed (1) or unrecorded (2) module needs regenerating.
            ctrl.CtrlGen = CheckCache(Project.GenCacheExt, common.GetFileName(tmpFile), tmpFile) != 0;
            foreach (string file in ctrl.SessionList)
            {
                if (!FileCacheList.Contains(file))
                {
                    // The text is kept under the file's full path for MergePhase, and
                    // FileCacheList stops it from being read again.
                    Project.FileCache[file] = File.ReadAllText(file);
                    FileCacheList.Add(file);
                }
                // An input file edited after the module was last written also forces regeneration,
                // even when the cache record matches.
                if (File.Exists(tmpFile) && File.GetLastWriteTime(file) > File.GetLastWriteTime(tmpFile))
                    ctrl.CtrlGen = true;
            }
        }

        // A function control's module is copied as is; others become a module returning the text
        private void MergePhase(AGPControl ctrl, string tmpFile)
        {
            if (ctrl.CtrlType == "function")
            {
                // The function module is copied from the template folder's root by its CtrlIFiles
                // name, not from CtrlIFolder, and SessionList is not used.
                File.Copy(common.ProperFolderName(common.GetCurrentTemplateFolder(ctrl.CtrlExt)) + ctrl.CtrlIFiles, tmpFile, true);
                return;
            }
            // The module declares ewOut, appends each input file's script from CreateSyscodeScript
            // in SessionList order, and returns ewOut. CtrlCreateCache must have filled
            // Project.FileCache for these files first, or the indexer throws.
            StringBuilder sb = new StringBuilder("module.exports = function() {\r\nvar ewOut = \"\";\r\n");
            foreach (string file in ctrl.SessionList)
                sb.Append(CreateSyscodeScript(Project.FileCache[file], true, false, "ewOut"));
            sb.Append("return ewOut;\r\n}\r\n");
            SaveDataToFile(tmpFile, sb.ToString(), false);
        }
        #endregion

        #region project
        private void CheckProjectID()
        {
            if (string.IsNullOrEmpty(Project.ProjID))
            {
                // A project without an ID gets a new GUID once. IsDirty marks the project for
                // saving, so the ID persists.
                Project.ProjID = Guid.NewGuid().ToString();
                AGPVars.IsDirty = true;
            }
        }

        private void LoadTableVariables(AGPTable tbl)
        {
            // Only blank names are filled, so names already set survive. FldVar defaults to
            // FldParm after FldParm itself has been filled.
            if (string.IsNullOrEmpty(tbl.TblVar)) tbl.TblVar = AGPVars.strfieldName(tbl.TblName, "t");
            foreach (AGPField fld in tbl._Fields)
            {
                if (string.IsNullOrEmpty(fld.FldParm)) fld.FldParm = AGPVars.strfieldName(fld.FldName, "f");
                if (string.IsNullOrEmpty(fld.FldVar)) fld.FldVar = fld.FldParm;
            }
        }

        private void ValidateProject()
        {
            if (string.IsNullOrEmpty(Project.ProjVar)) Project.ProjVar = AGPVars.strfieldName(Project.ProjName, "p");
            // Variables are filled for every table before CheckTblVar runs, whatever each table's
            // TblGen is.
            foreach (AGPTable tbl in Project.DB._Tables) LoadTableVariables(tbl);
            CheckTblVar();
            // ProjErr is set but the method returns normally, so it is up to the caller to check
            // ProjErr.
            if (!Project.DB._Tables.Any(t => t.TblGen))
                Project.ProjErr = "No table selected for generation. Generation aborted.";
        }

        // TblSeq and FldSeq renumbered 1..n in their order
        private void SortSeq()
        {
            Project.DB.DBSeq = 1;
            int i = 0;
            // ToList takes the order before any sequence changes. Gaps are removed: TblSeq 5, 2, 9
            // become 2, 1, 3. Equal values keep their list order because OrderBy is stable.
            foreach (AGPTable tbl in Project.DB._Tables.OrderBy(t => t.TblSeq).ToList())
            {
                tbl.TblSeq = ++i;
                int j = 0;
                foreach (AGPField fld in tbl._Fields.OrderBy(f => f.FldSeq).ToList()) fld.FldSeq = ++j;
            }
        }

        private object GetV(string name)
        {
            AGPSetting setting = Project.AppSettings.FirstOrDefault(s => s.Name == name);
            // Null for an unknown name; callers pass the result through Convert.ToString, which
            // turns null into an empty string.
            return (setting == null) ? null : setting.Value;
        }

        private void SetV(string name, object value)
        {
            AGPSetting setting = Project.AppSettings.FirstOrDefault(s => s.Name == name);
            if (setting == null)
            {
                setting = new AGPSetting { Name = name };
                Project.AppSettings.Add(setting);
            }
            // Values are stored as text, and a new name is appended to AppSettings. Every call
            // marks the project dirty, even when the value does not change.
            setting.Value = Convert.ToString(value);
            AGPVars.IsDirty = true;
        }

        private bool GetVBoolean(string name)
        {
            string value = Convert.ToString(GetV(name));
            // Only "1" or "true" in any letter case count as true; an unknown name gives false.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private void SetDefaultLogo()
        {
            // An existing logo setting is left alone; the default is images/logo.png under the
            // install path.
            if (string.IsNullOrEmpty(Convert.ToString(GetV("Logo"))))
                SetV("Logo", Path.Combine(common.GetInstallPath(), "images", "logo.png"));
        }

        private void SaveToJsonFile(string file)
        {
            // The whole project is written as indented JSON, replacing the file.
            SaveDataToFile(file, JsonConvert.SerializeObject(Project, Formatting.Indented), false);
        }
        #endregion

        #region generation list
        private IEnumerable<AGPControlListItem> GenerateListItems()
        {
            // Project-level items come first, then each table's items in _Tables order. The
            // sequence is lazy, so it reflects the lists as they are when it is enumerated.
            return Project.ControlList.Items.Concat(Project.DB._Tables.SelectMany(t => t.ControlList.Items));
        }

        private void ClearGenerateList()
        {
            Project.ControlList.Clear();
            foreach (AGPTable tbl in Project.DB._Tables) tbl.ControlList.Clear();
        }

        // Without GenAll, only units whose output does not exist yet are generated
        private void BuildGenerateList()
        {
            // ItemDest is filled by UnitSkipped during a test run. A listed unit whose output file
            // already exists stays off unless GenAllFiles is set.
            foreach (AGPControlListItem item in GenerateListItems())
                item.ItemGen = AGPVars.GenAllFiles || !File.Exists(item.ItemDest);
        }

        private void SaveControlList()
        {
            // Saves only when something has marked the project dirty and it has a file.
            // BackupProject runs first, with a backup folder beside the project file and 3 passed
            // along.
            if (AGPVars.IsDirty && !string.IsNullOrEmpty(Project.ProjFile))
            {
                BackupProject(Project.ProjFile, Path.Combine(common.GetFilePath(Path.GetFullPath(Project.ProjFile)), "backup"), 3);
                Project.Save(Project.ProjFile);
            }
        }

        private int GetGenCount()
        {
            return GenerateListItems().Count(i => i.ItemGen);
        }

        private void ShowProgress(int pct)
        {
            AGPVars.STATUS.SetProgress(pct);
        }

        private void UpdateProgress()
        {
            AGPVars.gen_count++;
            // The percentage uses integer division and is capped at 100: gen_count 3 of
            // gen_count_all 8 shows 37. With gen_count_all 0, the count still rises but nothing is
            // shown, which avoids dividing by zero.
            if (AGPVars.gen_count_all > 0) ShowProgress(Math.Min(100, AGPVars.gen_count * 100 / AGPVars.gen_count_all));
        }
        #endregion

        #region names
        private AGPControl GetCtrl(string id)
        {
            // Returns the first control with that ID, or null.
            return Project.Controls.FirstOrDefault(c => c.CtrlID == id);
        }

        // The folder control's folder
        private string GetFolderByID(string id)
        {
            AGPControl ctrl = GetCtrl(id);
            // Empty when the ID is unknown or names a control that is not of type folder.
            return (ctrl != null && ctrl.CtrlType == "folder") ? ctrl.CtrlOFolder : string.Empty;
        }

        private string GetFolder(string ofolderid, string ofolder)
        {
            if (string.IsNullOrEmpty(ofolderid)) return ofolder;
            string folder = GetFolderByID(ofolderid);
            // With no folder ID, ofolder is used alone. Otherwise the folder control's folder is
            // combined with ofolder, e.g. "js" with "lib". An unknown ID leaves just ofolder,
            // since combining with an empty folder returns it unchanged.
            return string.IsNullOrEmpty(ofolder) ? folder : Path.Combine(folder, ofolder);
        }

        // Destination + folder + file; the folder is created unless testrun
        private string OutDSN(string folder, string file, bool testrun)
        {
            // A null folder counts as empty. GetFullPath makes the result absolute against the
            // current directory when Destination is relative.
            string dir = Path.GetFullPath(Path.Combine(Project.Destination, folder ?? string.Empty));
            if (!testrun) common.ForceFolder(dir);
            return common.ProperFolderName(dir) + file;
        }

        private string GetFileNameByCtrl(AGPControl ctrl, string tblVar, string fldVar)
        {
            // Example: "{TblVar}list.js" with table variable "orders" gives "orderslist.js".
            // Passing empty strings simply removes the placeholders.
            return ctrl.CtrlOFile.Replace("{TblVar}", tblVar).Replace("{FldVar}", fldVar);
        }

        private string GetFileNameByCtrlID(string id)
        {
            AGPControl ctrl = GetCtrl(id);
            return (ctrl == null) ? string.Empty : GetFileNameByCtrl(ctrl, string.Empty, string.Empty);
        }

        private string GetCtrlIFiles(string id)
        {
            AGPControl ctrl = GetCtrl(id);
            return (ctrl == null) ? string.Empty : ctrl.CtrlIFiles;
        }

        private void CreateOutputFolders()
        {
            // Every folder control's output folder is made under Destination, even one that no
            // unit writes to.
            foreach (AGPControl ctrl in Project.Controls.Where(c => c.CtrlType == "folder"))
                common.ForceFolder(Path.Combine(Project.Destination, ctrl.CtrlOFolder));
        }

        // Comma-separated names, each may start with "!": a bool property of fld (when given),
        // else of the current table, else a setting; all must hold
        private bool CheckCond(string cond, AGPField fld)
        {
            // An empty condition always holds.
            if (string.IsNullOrEmpty(cond)) return true;
            foreach (string item in cond.Split(','))
            {
                string name = item.Trim();
                // Example: "!Multi, FldGenerate" holds when the setting Multi is false and the
                // field's FldGenerate is true.
                bool not = name.StartsWith("!");
                if (not) name = name.Substring(1).Trim();
                bool value;
                // A field property is tried only when fld is given. A property that is missing or
                // not bool falls through to AGPTable, and then to the settings. The table step
                // also needs a current table.
                PropertyInfo prop = (fld == null) ? null : typeof(AGPField).GetProperty(name);
                if (prop != null && prop.PropertyType == typeof(bool))
                    value = (bool)prop.GetValue(fld, null);
                else if ((prop = typeof(AGPTable).GetProperty(name)) != null && prop.PropertyType == typeof(bool) && Project.DB.CurrentTable != null)
                    value = (bool)prop.GetValue(Project.DB.CurrentTable, null);
                else
                    value = GetVBoolean(name);
                // value == not covers both failures: a plain name that is false, or a negated name
                // that is true. The first failure ends the check.
                if (value == not) return false;
            }
            return true;
        }
        #endregion

        #region units
        // Test run: the unit is listed (and counted by the caller). Real run: true for a listed
        // unit without ItemGen, which is not written; a listed unit with ItemGen, or an unlisted
        // one, is written.
        private bool UnitSkipped(AGPControlList list, string id, string file, string dest, string remark, bool testrun)
        {
            // A new item is listed with ItemGen true, while an existing item keeps its flag
            // through Add. Either way its destination is recorded, and false is returned so the
            // caller counts the unit.
            if (testrun)
                list.Add(id, file, true, remark).ItemDest = dest;
            return !testrun && list.ItemExist(id) && !list.Item(id).ItemGen;
        }

        // A unit's generateFile line
        private int GenUnit(AGPControlList list, string id, AGPControl ctrl, string file, string tblName, string fldName, bool testrun)
        {
            // OutDSN creates the output folder unless this is a test run.
            string dest = OutDSN(GetFolder(ctrl.CtrlOFolderID, ctrl.CtrlOFolder), file, testrun);
            if (UnitSkipped(list, id, file, dest, string.Empty, testrun)) return 0;
            if (testrun || ctrl.CtrlID == "jsdata") return 1; // GenDB writes jsdata
            // The module is passed by UnitID as a bare identifier, while paths and names are
            // escaped into string literals.
            objNodeJsScript.Add("generateFile(\"" + AGPVars.JsEscape(dest) + "\", \"" + AGPVars.JsEscape(file) + "\", " +
                UnitID(ctrl) + ", \"" + AGPVars.JsEscape(ctrl.CtrlID) + "\", \"" +
                AGPVars.JsEscape(tblName) + "\", \"" + AGPVars.JsEscape(fldName) + "\");\r\n");
            gen_file_count++;
            UpdateProgress();
            return 1;
        }

        // The control's module name
        private string UnitID(AGPControl ctrl)
        {
            // Example: CtrlID "edit" with CtrlTagExt "v2" gives "edit_v2"; without a tag extension
            // the result is just "edit".
            return ctrl.CtrlID + (string.IsNullOrEmpty(ctrl.CtrlTagExt) ? string.Empty : "_" + ctrl.CtrlTagExt);
        }

        private int GenTableScript(AGPTable tbl, bool testrun)
        {
            int cnt = 0;
            // The controls are snapshotted with ToList. Which controls apply to the table is left
            // to GenTableUnit, given each control's ID, type and condition.
            foreach (AGPControl ctrl in Project.Controls.ToList())
            {
                if (GenTableUnit(tbl, ctrl.CtrlID, ctrl.CtrlType, ctrl.CtrlCond))
                    cnt += GenUnit(tbl.ControlList, UnitID(ctrl), ctrl, GetFileNameByCtrl(ctrl, tbl.TblVar, string.Empty), tbl.TblName, string.Empty, testrun);
            }
            return cnt;
        }

        private int GenFieldScript(AGPField fld, bool testrun)
        {
            int cnt = 0;
            // Reads the current table, so Project.DB.CurrentTable has to be set first through
            // SetTableSeq or SetTableItem.
            AGPTable tbl = Project.DB.CurrentTable;
            foreach (AGPControl ctrl in Project.Controls.Where(c => c.CtrlType == "field").ToList())
            {
                // The ":" plus FldVar suffix gives each field its own list item, e.g.
                // "edit:fName".
                if (CheckCond(ctrl.CtrlCond, fld))
                    cnt += GenUnit(tbl.ControlList, UnitID(ctrl) + ":" + fld.FldVar, ctrl, GetFileNameByCtrl(ctrl, tbl.TblVar, fld.FldVar), tbl.TblName, fld.FldName, testrun);
            }
            return cnt;
        }

        // System controls make no file
        private int GenOtherScript(bool testrun, string types, bool checkCond)
        {
            int cnt = 0;
            // Types are compared exactly as split, with no trimming or case folding.
            List<string> typeList = types.Split(',').ToList();
            foreach (AGPControl ctrl in Project.Controls.Where(c => typeList.Contains(c.CtrlType) && c.CtrlType != "system").ToList())
            {
                // With checkCond false, each control's condition is ignored.
                if (!checkCond || CheckCond(ctrl.CtrlCond, null))
                    cnt += GenUnit(Project.ControlList, UnitID(ctrl), ctrl, GetFileNameByCtrl(ctrl, string.Empty, string.Empty), string.Empty, string.Empty, testrun);
            }
            return cnt;
        }

        // Each language file of the project written as <name>.json (its phrases)
        private int GenMisc(bool testrun)
        {
            int cnt = 0;
            // Only the default language file is written unless MultiLanguage is on.
            string langs = Project.MultiLanguage ? Project.LanguageFiles : Project.DefaultLanguageFile;
            foreach (string item in langs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string lang = AGPVars.doublequote(item, 0);
                // The output name swaps .xml for .json, e.g. "english.xml" becomes "english.json",
                // and the item's ID is "_language:" plus that name.
                string file = lang.Replace(".xml", ".json");
                string id = "_language:" + file;
                string dest = OutDSN(GetFolderByID("_language"), file, testrun);
                if (UnitSkipped(Project.ControlList, id, file, dest, string.Empty, testrun))
                    continue;
                if (!testrun)
                {
                    AGPVars.STATUS.SendMessage("Generating " + file + "...\r\n", false);
                    // Phrases are looked up by the language file's name; a file that was never
                    // loaded yields an empty JSON object.
                    SaveDataToFile(dest, JsonConvert.SerializeObject(Project.Language.GetPhrases(lang), Formatting.Indented), false);
                    UpdateProgress();
                }
                // cnt counts written units in a real run and listed units in a test run.
                cnt++;
            }
            return cnt;
        }

        // Copy controls' files (all of CtrlIFolder when CtrlIFiles is empty) to their output folder
        private int CopySource(bool testrun, int total)
        {
            int cnt = 0;
            foreach (AGPControl ctrl in Project.Controls.Where(c => c.CtrlType == "copy"))
            {
                string src = common.ProperFolderName(common.GetCurrentTemplateFolder(ctrl.CtrlExt)) + ctrl.CtrlIFolder;
                // A control whose input folder does not exist is skipped without an error.
                if (!Directory.Exists(src)) continue;
                // With no CtrlIFiles, every file under the folder is taken recursively by its path
                // relative to that folder, e.g. "img\a.png", so subfolders are kept in the output.
                List<string> files = string.IsNullOrEmpty(ctrl.CtrlIFiles) ?
                    Directory.GetFiles(src, "*", SearchOption.AllDirectories).Select(f => f.Substring(common.ProperFolderName(src).Length)).ToList() :
                    ctrl.CtrlIFiles.Split(',').Select(f => f.Trim()).ToList();
                foreach (string file in files)
                {
                    // Backslashes become slashes, so a relative path gives one ID form.
                    string id = ctrl.CtrlID + ":" + file.Replace('\\', '/');
                    string dest = OutDSN(GetFolder(ctrl.CtrlOFolderID, ctrl.CtrlOFolder), file, testrun);
                    if (UnitSkipped(Project.ControlList, id, file, dest, "Copy", testrun))
                        continue;
                    if (!testrun)
                    {
                        // The file's own subfolder under the output folder is created before
                        // copying.
                        common.ForceFolder(common.GetFilePath(dest));
                        File.Copy(common.ProperFolderName(src) + file, dest, true);
                        // cnt is not reset between controls, so progress runs across all copy
                        // controls: the third file of a total of 40 shows 7.
                        if (total > 0) ShowProgress(Math.Min(100, (cnt + 1) * 100 / total));
                    }
                    cnt++;
                }
            }
            return cnt;
        }
        #endregion
    }
}
