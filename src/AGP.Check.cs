/*
 * Prepares and runs the first pass of app generation for a project. GenCheck first gets the
 * template into a cache folder. It copies it from a git working tree, using the last saved commit
 * to copy only changed files, or takes it from the template file, prompting when that file has
 * changed. It then loads control.xml, language files and table checks, and writes the project JSON
 * and module files into the cache folder. Finally it calls GenerateScript in test-run mode to
 * build the generation list. Most helpers report failure by setting Project.ProjErr, which callers
 * check after each step and which GenCheck turns into a return of 0. Backup rotation, table and
 * field variable de-duplication and the database-copy step also live here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using System.IO;
using System.Security.Cryptography;

namespace DORLERO
{
    public partial class AGP
    {
        /// <summary>
        /// Returns 0 whenever a step fails, with the reason left in Project.ProjErr; otherwise it
        /// returns the count from the test run of GenerateScript. The status window opened below is
        /// closed on every exit path, and Project.GenCache is replaced at the start and released at
        /// the end.
        /// </summary>
        public int GenCheck()
        {
            // Cleared first so that any ProjErr checked later comes only from this run.
            Project.ProjErr = string.Empty;
            if (string.IsNullOrEmpty(Project.Destination))
            {
                Project.ProjErr = "Destination folder is empty. Please check.";
                return 0;
            }
            // With no app root set, the destination folder serves as the root.
            if (String.IsNullOrEmpty(Project.AppRootFolder)) Project.AppRootFolder = Project.Destination;
            AGPVars.GenAllFiles = GetVBoolean("GenAll");

            string spr = "Preparing for generation";
            AGPVars.STATUS.ShowStatus(lhWnd, spr);
            AGPVars.STATUS.DispStatus("Please wait...");
            SetDefaultLogo();

            bool bgit = common.UseGitSource();
            string sGitCache = string.Empty;
            string sTemplate = Project.Template;
            // The cache is named after the template file without its extension, so each template
            // gets its own cache folder.
            string sCacheName = common.GetFileNameWithoutExtension(sTemplate);

            if (Project.GenCache != null) Project.GenCache = null;
            Project.GenCache = new AGPCache(sCacheName);

            string gitCacheFile = "";
            // Git mode: commit.txt in the cache folder holds the commit saved by SaveGitCache
            // after the last successful run. LoadGitCache turns it into a diff listing, which
            // CopyGitSource uses to copy only changed files.
            if (bgit)
            {
                gitCacheFile = common.ProperFolderName(Project.GenCache.CacheFolder) + "commit.txt";
                sGitCache = LoadGitCache(gitCacheFile);
                sTemplate = LoadTemplateDefault(sTemplate);

                AGPVars.TemplateFolder = GetTemplateFolder(sTemplate, "Script", false, true, true, true);
                if (string.IsNullOrEmpty(AGPVars.TemplateFolder))
                {
                    Project.ProjErr = "Get template folder failed. " + Project.ProjErr;
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }

                // Git-sourced files are always kept, with no prompt, since CopyGitSource refreshes
                // them itself.
                AGPVars.p_bKeep = true;
                CopyGitSource(sGitCache, sTemplate, AGPVars.TemplateFolder);
            }
            else
            {
                AGPVars.p_UserKeep = false;
                // A negative result means the template file is missing, 0 means it is unchanged
                // since it was cached, and 1 means it has changed.
                int ichg = CheckCache("template", "template", sTemplate);
                if (ichg < 0)
                {
                    Project.ProjErr = "Template file " + common.GetFileName(sTemplate) + " not found! Generation aborted!";
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }
                AGPVars.p_bKeep = (ichg == 0);
                if (ichg == 1)
                {
                    // The first button, Keep, returns 0. Keeping existing files also stops the
                    // cache record from being rewritten further down, so the change is detected
                    // again on the next run.
                    int irc = AGPVars.STATUS.ShowPrompt("Template changed", "Do you want to keep the existing files in the template folder or overwrite from the zip file?", "Keep,Overwrite");
                    AGPVars.p_bKeep = (irc == 0);
                    AGPVars.p_UserKeep = AGPVars.p_bKeep;
                }

                // The fifth argument is true only when the existing template folder is not being
                // kept.
                AGPVars.TemplateFolder = GetTemplateFolder(sTemplate, "Script", false, true, !(AGPVars.p_bKeep), false);
                if (string.IsNullOrEmpty(AGPVars.TemplateFolder))
                {
                    Project.ProjErr = "Get template folder failed. " + Project.ProjErr;
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }

                // The new template state is recorded unless the user chose Keep at the prompt.
                if (!AGPVars.p_UserKeep)
                {
                    WriteCache("template", "template", sTemplate);
                    Project.GenCache.WriteCacheFile();
                }
                // When the template is not kept, earlier generated cache files with the
                // GenCacheExt extension and their cache entries are removed, so stale output is
                // not reused.
                if (!(AGPVars.p_bKeep))
                {
                    DelFiles(Project.GenCache.CacheFolder, Project.GenCacheExt, new List<string>());
                    Project.GenCache.DeleteCacheGroup(Project.GenCacheExt);
                }
            }

            AGPVars.STATUS.DispStatus("Loading control.xml...");

            // A ControlErrorCode of 2 means the file loaded but was rejected as invalid; any other
            // failure is reported as a load failure.
            if (!(Project.LoadControls(AGPVars.TemplateFolder + "\\control.xml", ref Project.Controls, ref Project.ControlFileMetaData, true)))
            {
                if (Project.ControlErrorCode == 2)
                    Project.ProjErr = "Control file is invalid. Please check if you are using the correct template file.";
                else
                    Project.ProjErr = "Load control file failed. Please check if you are using the correct template file.";
                AGPVars.STATUS.CloseStatus();
                return 0;
            }

            {
                Project.CheckMasterDetailSequence();
                ClearGenerateList();

                AGPVars.SyscodeFileName = "dbappmaker.js";
                AGPVars.SyscodeFile = LoadSyscodeFile(AGPVars.SyscodeFileName);

                AGPVars.STATUS.DispStatus("Validating project...");
                // ValidateProject reports problems only through Project.ProjErr, which is why the
                // check right after it reads ProjErr.
                ValidateProject();
                if (!string.IsNullOrEmpty(Project.ProjErr))
                {
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }

                AGPVars.STATUS.DispStatus("Loading codebase file...");
                string scodebase = common.LoadRegDefault("CodeBase");
                // A codebase file is optional: if the registry path is missing or the file is
                // absent, this step is skipped silently.
                if (File.Exists(scodebase)) Project.CodeBase.Load(scodebase);

                AGPVars.STATUS.DispStatus("Validating language file...");

                Project.Language.ResetFiles();
                // In multi-language mode the comma-separated LanguageFiles list is used; otherwise
                // only the single default file is loaded.
                string slangfiles = (Project.MultiLanguage ? Project.LanguageFiles : Project.DefaultLanguageFile);
                if (!(string.IsNullOrEmpty(slangfiles)))
                {
                    string[] slangs = slangfiles.Split(new char[] { ',' });
                    AGPVars.LanguageFolder = common.LoadRegDefault("LanguageFolder");
                    foreach (string item in slangs)
                    {
                        string slang = AGPVars.doublequote(item, 0);
                        if (!Project.Language.Load(AGPVars.LanguageFolder + "\\" + slang))
                        {
                            // dsp stays No when the registry default also fails to load, so the
                            // check below aborts without showing a prompt.
                            DialogResult dsp = DialogResult.No;
                            string sld = common.LoadRegValue("HKCU", common.reg_Section_Settings_Project, "DefaultLanguageFile");
                            if (Project.Language.Load(AGPVars.LanguageFolder + "\\" + sld))
                            {
                                if (Project.MultiLanguage) dsp = MessageBox.Show("Load language file '" + slang + "' failed. Do you want to use the default language file to continue generation? The multi-language setting will be reset.", AGPVars.ProductDispName, MessageBoxButtons.YesNo);
                                else dsp = MessageBox.Show("Load language file '" + slang + "' failed. Do you want to use the default language file to continue generation?", AGPVars.ProductDispName, MessageBoxButtons.YesNo);
                            }
                            if (dsp != DialogResult.Yes)
                            {
                                Project.ProjErr = AGPVars.ProductDispName + ": Error in loading the language file '" + slang + "'. Generation aborted.";
                                AGPVars.STATUS.CloseStatus();
                                return 0;
                            }
                            Project.MultiLanguage = false;
                            Project.ProjErr = string.Empty;
                            Project.DefaultLanguageFile = sld;
                            // slangfiles is replaced with the default file, but the loop goes on
                            // over the original list. In multi-language mode later failures can
                            // prompt again.
                            slangfiles = sld;
                        }
                    }
                }
                // Reached with an empty value when the project names no language file at all.
                if (string.IsNullOrEmpty(slangfiles))
                {
                    Project.ProjErr = "No language file specified in project. Generation aborted.";
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }

                // Builds a comma-separated id list in file order. For example, two files with ids
                // en and fr give "en,fr".
                string slangids = string.Empty;
                string[] slangs2 = slangfiles.Split(new char[] { ',' });
                foreach (string item in slangs2)
                {
                    if (slangids != string.Empty) slangids += ",";
                    slangids += Project.Language.GetFileId(item);
                }
                Project.LanguageIds = slangids;

                Project.SortMenu();

                string sld2 = Project.Language.GetFileId(Project.DefaultLanguageFile);
                string sllang = (Project.MultiLanguage ? Project.LanguageFiles : Project.DefaultLanguageFile);
                // Builds a JSON object keyed by language id. A file english.xml with id en gives {
                // "en": { "file": "english.json", "description": "..." } }, where the .xml name is
                // rewritten to .json and every value goes through JsEscape.
                string sldata = "{ ";
                if (!(string.IsNullOrEmpty(sllang)))
                {
                    string[] slangs3 = sllang.Split(new char[] { ',' });
                    for (int i = 0; i < slangs3.Length; i++)
                    {
                        if (i > 0) sldata += ", ";
                        string slang = slangs3[i];
                        slang = AGPVars.doublequote(slang, 0);
                        string slid = Project.Language.GetFileId(slang);
                        sldata += "\"" + AGPVars.JsEscape(slid) + "\": { \"file\": \"" + AGPVars.JsEscape(slang.Replace(".xml", ".json")) + "\", \"description\": \"" + AGPVars.JsEscape(Project.Language.GetFileDesc(slang)) + "\" }";
                    }
                }
                sldata += " }";

                Project.DefaultLanguage = sld2;
                Project.LanguageJson = sldata;

                if (Project.DB.DBType == "ACCESS" )
                {
                    // For Access databases the server database folder setting becomes the DB path,
                    // which GenDB later appends to the server folder when copying the database
                    // file.
                    Project.DB.DBPath = Convert.ToString(GetV("ServerDatabaseFolder"));
                }
                // These values are stored as project variables so that templates can use them; an
                // empty Cordova version means the command gave no output.
                SetV("CordovaVersion", GetCordovaVersion());
                SetV("AndroidBuildToolsPath", ParseBatchParms("{AndroidBuildToolsPath}"));
                SetV("UnalignApk", ParseBatchParms("{UnalignApk}"));
                SetV("AlignApk", ParseBatchParms("{AlignApk}"));

                AGPVars.STATUS.DispStatus("Validating tables...");

                var objConvert = new AGPConvert();
                // Marks each generated table that has no data with a TblError. That text is copied
                // onto the table's jsdata control item once the generation list is built, and then
                // cleared.
                foreach (AGPTable tbl in Project.DB._Tables)
                {
                    if ((tbl.TblType == "TABLE" || tbl.TblType == "VIEW" || tbl.TblType == "CUSTOMVIEW") && tbl.TblGen)
                    {
                        if (objConvert.TableIsEmpty(tbl)) tbl.TblError = "No data in table."; else tbl.TblError = string.Empty;
                    }

                    if ((tbl.TblType == "TABLE" || tbl.TblType == "VIEW" || tbl.TblType == "CUSTOMVIEW") && tbl.TblGen)
                    {
                        // A non-empty ProjErr at this point lets the user abort; choosing Yes
                        // continues with ProjErr left as it is.
                        if (!string.IsNullOrEmpty(Project.ProjErr))
                        {
                            var dr = MessageBox.Show("Validate table '" + tbl.TblName + "' failed. Reason: " + Project.ProjErr + "\r\n\r\nTable is disabled. Do you want to continue?", AGPVars.ProductDispName, MessageBoxButtons.YesNo);
                            if (dr != DialogResult.Yes)
                            {
                                AGPVars.STATUS.CloseStatus();
                                return 0;
                            }
                        }
                    }
                }
                objConvert = null;

                SortSeq();

                string sScriptFolder = Project.GenCache.CacheFolder;
                string sScriptFile = ScriptFileName(string.Empty, "json");

                AGPVars.STATUS.DispStatus("Generating " + sScriptFile + "...");
                // The project JSON script is written into the cache folder rather than the
                // destination.
                sScriptFile = common.ProperFolderName(sScriptFolder) + sScriptFile;
                SaveToJsonFile(sScriptFile);

                AGPVars.STATUS.DispStatus("Copying modules...");
                // Controls are indexed from 1. Only function controls other than syscode that name
                // an include file are copied from their template folder into the cache folder,
                // overwriting any older copy. Source files that do not exist are skipped.
                for (int i = 1; i <= Project.ControlCount; i++)
                {
                    AGPControl ctrl = Project.ControlItem(i);
                    if (ctrl.CtrlID != "syscode" && ctrl.CtrlType == "function" && !string.IsNullOrEmpty(ctrl.CtrlIFiles))
                    {
                        string sfile = common.ProperFolderName(common.GetCurrentTemplateFolder(ctrl.CtrlExt)) + ctrl.CtrlIFiles;
                        if (File.Exists(sfile))
                            File.Copy(sfile, common.ProperFolderName(Project.GenCache.CacheFolder) + ctrl.CtrlIFiles, true);
                    }
                }

                // The Node.js script and exception list are reset before SetupNodeJsScript so that
                // entries from a previous run do not carry over.
                objNodeJsScript.Clear();
                ExceptionFileList.Clear();
                SetupNodeJsScript();

                AGPVars.STATUS.DispStatus("Preparing generation list...");
                // A test run collects what would be generated without writing output;
                // BuildGenerateList then builds the list from it.
                int irc = GenerateScript(true);

                AGPVars.STATUS.DispStatus("Building generation list...");
                BuildGenerateList();

                foreach (AGPTable tbl in Project.DB._Tables)
                {
                    if ((tbl.TblType == "TABLE" || tbl.TblType == "VIEW" || tbl.TblType == "CUSTOMVIEW") && tbl.TblGen)
                    {
                        string sctrlid = "jsdata";
                        // Moves the validation message onto the jsdata item, where it remains
                        // visible, and clears it from the table for the next run.
                        if (tbl.ControlList.ItemExist(sctrlid)) tbl.ControlList.Item(sctrlid).ItemRemark = tbl.TblError;
                        if (!string.IsNullOrEmpty(tbl.TblError)) tbl.TblError = string.Empty;
                    }
                }

                // The current commit is saved only after a run that got this far, so a failed run
                // leaves the old commit as the diff base.
                if (bgit) SaveGitCache(gitCacheFile);

                AGPVars.STATUS.CloseStatus(); Project.GenCache = null;
                return irc;
            }
        }

        /// <summary>
        /// Runs "cordova --version" through cmd in the system directory and strips trailing CR and
        /// LF characters. It returns an empty string when the command produces no output.
        /// </summary>
        private string GetCordovaVersion()
        {
            string path = System.Environment.SystemDirectory;
            string cmd = "cmd /c cordova --version";
            string outstr = AGPVars.STATUS.ExecuteCommand(cmd, path);
            if (!string.IsNullOrEmpty(outstr))
                return outstr.TrimEnd(new char[] { '\r', '\n' });
            else
                return string.Empty;
        }

        /// <summary>
        /// Uses a git working copy of the template when one exists. If GitPath is set and the
        /// folder &lt;Template path under GitPath&gt;\&lt;template name&gt; exists, that folder is
        /// returned. For example, mobile.zip maps to a folder named mobile. Otherwise the template
        /// path is returned unchanged.
        /// </summary>
        private string LoadTemplateDefault(string sTemplate)
        {
            string gitpath = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");
            if (!string.IsNullOrEmpty(gitpath))
            {
                var spath = common.LoadPathName(gitpath, "Template");
                var name = common.GetFileNameWithoutExtension(sTemplate);
                spath = common.ProperFolderName(spath) + name;
                if (Directory.Exists(spath)) return spath;
            }
            return sTemplate;
        }

        /// <summary>
        /// Returns an empty string when there is no usable saved commit, which makes CopyGitSource
        /// copy everything. Otherwise it returns the "git diff --stat" listing against that commit
        /// plus any untracked files, and never an empty string in that case.
        /// </summary>
        private string LoadGitCache(string sGitCacheFile)
        {
            string stat = string.Empty;

            if (File.Exists(sGitCacheFile))
            {
                string scommit = File.ReadAllText(sGitCacheFile);
                // Takes the hash that follows "commit" in the saved "git log -1" output; the first
                // such match in the file is used.
                Match match = Regex.Match(scommit, "\\s*commit\\s+(\\w+)\\s*", RegexOptions.IgnoreCase);
                if (match.Success)
                    scommit = match.Groups[1].Value;
                else
                    scommit = string.Empty;

                if (!String.IsNullOrEmpty(scommit))
                {
                    var gitpath = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");
                    string sdiff = String.Format("git diff --stat {0}", scommit);

                    stat = AGPVars.STATUS.ExecuteCommand(sdiff, gitpath);
                    // Set to a line break so that a clean tree still yields a non-empty result and
                    // CopyGitSource takes the incremental path.
                    if (string.IsNullOrEmpty(stat)) stat = "\r\n";
                    // "git ls-files -o" lists untracked files, which the diff against a commit
                    // does not include.
                    string schg = "git ls-files -o";
                    string sch = AGPVars.STATUS.ExecuteCommand(schg, gitpath);
                    if (!string.IsNullOrEmpty(sch)) stat += "\r\n" + sch + "\r\n";
                }
            }

            return stat;
        }

        /// <summary>
        /// Replaces commit.txt with the current "git log -1" output from the GitPath folder;
        /// LoadGitCache reads it back on the next run.
        /// </summary>
        private void SaveGitCache(string sGitCacheFile)
        {
            if (File.Exists(sGitCacheFile)) File.Delete(sGitCacheFile);

            var gitpath = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");
            string sgact = "git log -1";
            string stat = AGPVars.STATUS.ExecuteCommand(sgact, gitpath);
            SaveDataToFile(sGitCacheFile, stat, false);
        }


        /// <summary>
        /// A full copy is made when there is no diff listing, when the destination does not exist
        /// yet, or when it has no control.xml. Otherwise only files named in the listing are
        /// refreshed.
        /// </summary>
        private void CopyGitSource(string sGitCache, string sSourceFolder, string sDestFolder)
        {
            if (string.IsNullOrEmpty(sGitCache) || !Directory.Exists(sDestFolder) || !File.Exists(common.ProperFolderName(sDestFolder) + "control.xml"))
            {
                CopyAllFilesAndFolders(sSourceFolder, sDestFolder, true);
            }
            else
            {
                string root = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");
                root = common.ProperFolderName(root);
                // The source must lie under the GitPath root so that a relative folder can be cut
                // from it; if not, nothing is copied.
                if (!Directory.Exists(sSourceFolder) || sSourceFolder.Length <= root.Length) return;
                string srelfolder = sSourceFolder.Substring(root.Length);
                // Git reports paths with forward slashes, so the relative folder is converted to
                // match the listing.
                srelfolder = srelfolder.Replace("\\", "/");
                // Captures the text that follows the relative folder up to the next pipe or
                // carriage return. For example, with folder Template/x, the line
                // "Template/x/control.xml | 2 +-" gives "/control.xml", which becomes
                // "\control.xml" and is appended to both folders.
                MatchCollection matches = Regex.Matches(sGitCache, EscapeRegEx(srelfolder) + "([\\s\\S]*?)[\\||\\r]", RegexOptions.IgnoreCase);
                foreach (Match m in matches)
                {
                    string srel = m.Groups[1].Value.Trim();
                    srel = srel.Replace("/", "\\");
                    string ssrcfile = sSourceFolder + srel;
                    string sdestfile = sDestFolder + srel;
                    // The old copy is deleted first, so a file removed from git disappears from
                    // the destination even when there is no source file to copy.
                    if (File.Exists(sdestfile))
                    {
                        try
                        {
                            File.Delete(sdestfile);
                        }
                        catch (Exception ex)
                        {
                            // The first delete or copy error stops the loop and is left in
                            // ProjErr; files already handled stay changed.
                            Project.ProjErr = "Delete file " + srel + " from GitPath failed. Error: " + ex.Message;
                            return;
                        }
                    }
                    if (File.Exists(ssrcfile))
                    {
                        try
                        {
                            string sdir = common.GetFilePath(sdestfile);
                            if (!Directory.Exists(sdir)) common.ForceFolder(sdir);
                            File.Copy(ssrcfile, sdestfile, true);
                        }
                        catch (Exception ex)
                        {
                            Project.ProjErr = "Copy file " + srel + " to GitPath failed. Error: " + ex.Message;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Regex.Escape makes dots, brackets and other symbols in folder names match literally.
        /// </summary>
        private string EscapeRegEx(string sPattern)
        {
            return Regex.Escape(sPattern);
        }

        /// <summary>
        /// Returns an empty string for an empty template name. An extension item gets a folder only
        /// after ExtensionRootFolder has been set, for example by an earlier non-extension call. A
        /// non-extension call also resets the template and extension root globals to
        /// RootFolder\Templates\&lt;name&gt; and its extensions subfolder, creating both.
        /// </summary>
        private string AddFolder(string TemplateName, string ItemName, bool IsExtension)
        {
            if (string.IsNullOrEmpty(TemplateName)) return string.Empty;

            if (IsExtension)
            {
                if (!string.IsNullOrEmpty(AGPVars.ExtensionRootFolder))
                {
                    string s = AGPVars.ExtensionRootFolder + "\\" + ItemName;
                    common.ForceFolder(s);
                    return s;
                }
            }
            else
            {
                AGPVars.TemplateRootFolder = AGPVars.RootFolder + "\\Templates\\" + TemplateName;
                common.ForceFolder(AGPVars.TemplateRootFolder);

                AGPVars.ExtensionRootFolder = AGPVars.TemplateRootFolder + "\\extensions";
                common.ForceFolder(AGPVars.ExtensionRootFolder);

                string s = AGPVars.TemplateRootFolder + "\\" + ItemName;
                common.ForceFolder(s);
                return s;
            }
            return string.Empty;
        }


        /// <summary>
        /// Keeps at most maxCount numbered copies, with (1) the newest. The loop shifts copies up
        /// from the highest index down. For example, with maxCount 3 and copies (1) to (3), it
        /// deletes (3), copies (2) to (3) and (1) to (2), then writes the project to (1). Any
        /// exception is swallowed after the status window is closed.
        /// </summary>
        private void BackupProject(string projFile, string backupFolder, int maxCount)
        {
            try
            {
                if (File.Exists(projFile))
                {
                    string spr = "Backing up project " + common.GetFileName(projFile);
                    AGPVars.STATUS.ShowStatus(lhWnd, spr);
                    AGPVars.STATUS.DispStatus("Please wait...");

                    common.ForceFolder(backupFolder);
                    string fname = common.GetFileNameWithoutExtension(projFile);
                    string fext = common.GetFileExtension(projFile);

                    int n = 1;
                    string sfile = common.ProperFolderName(backupFolder) + BackupFileName(fname, fext, n);
                    // Looks for the first missing index; after the decrement, n is the highest
                    // consecutive existing copy.
                    while (File.Exists(sfile))
                    {
                        n++;
                        sfile = common.ProperFolderName(backupFolder) + BackupFileName(fname, fext, n);
                    }
                    n--;
                    for (int i = n; i > 0; i--)
                    {

                        sfile = common.ProperFolderName(backupFolder) + BackupFileName(fname, fext, i);
                        if (i >= maxCount)
                        {
                            // reach max
                            if (File.Exists(sfile)) File.Delete(sfile);
                        }
                        else
                        {
                            string snewfile = common.ProperFolderName(backupFolder) + BackupFileName(fname, fext, i + 1);
                            if (File.Exists(sfile)) File.Copy(sfile, snewfile, true);
                        }
                    }
                    sfile = common.ProperFolderName(backupFolder) + BackupFileName(fname, fext, 1);
                    File.Copy(projFile, sfile, true);

                    AGPVars.STATUS.CloseStatus();
                }
            }
            catch (Exception)
            {
                AGPVars.STATUS.CloseStatus();
            }
        }

        /// <summary>
        /// For example, ("proj", "xml", 2) gives "proj(2).xml", and an empty extension gives
        /// "proj(2)".
        /// </summary>
        private string BackupFileName(string FileName, string FileExt, int Index)
        {
            return FileName + "(" + Index.ToString() + ")" + ((string.IsNullOrEmpty(FileExt)) ? string.Empty : "." + FileExt);
        }

        /// <summary>
        /// Deletes only top-level files matching *.&lt;Ext&gt;, comparing file names without
        /// folders against the exception list.
        /// </summary>
        private void DelFiles(string Folder, string Ext, List<string> ExceptionList)
        {
            string[] files = Directory.GetFiles(Folder, "*." + Ext);
            foreach (string file in files)
            {
                string filename = common.GetFileName(file);
                if (!ExceptionList.Contains(filename)) File.Delete(file);
            }
        }


        /// <summary>
        /// Returns the sum of the counts reported by each generation step. In a test run, errors
        /// and cancels are cleared and the run continues; in a real run, the first error or cancel
        /// returns the count so far. The order of steps is database data, copied sources, tables
        /// and their fields, miscellaneous items, and then other scripts.
        /// </summary>
        private int GenerateScript(bool testrun)
        {
            int irc = 0;
            CheckProjectID();
            LoadProjectVariables();

            AGPVars.gen_count_all = 0;

            foreach (AGPTable tbl in Project.DB._Tables)
            {
                // Custom-report tables have any earlier custom error cleared, and other tables
                // with no fields are excluded from generation.
                if (tbl.TblReportType == "custom")
                {
                    if (!string.IsNullOrEmpty(tbl.TblCustomError)) tbl.TblCustomError = string.Empty;
                }
                else
                {
                    if (tbl.FieldCount <= 0) tbl.TblGen = false;
                }
                if (!string.IsNullOrEmpty(tbl.TblCustomError))
                {
                    // A custom SQL error disables custom views and reports, while other table
                    // types just drop the custom SQL and the error.
                    if (tbl.TblType == "CUSTOMVIEW" || tbl.TblType == "REPORT")
                    {
                        tbl.TblGen = false;
                    }
                    else
                    {
                        tbl.TblCustomError = string.Empty;
                        tbl.TblCustomSQL = string.Empty;
                    }
                }
                // The current table is set before LoadTableVariables, which is assumed to read
                // from it.
                Project.DB.SetTableItem(tbl.TblName);
                LoadTableVariables(tbl);
            }

            AGPVars.gen_count_all = GetGenCount();
            AGPVars.gen_count = 0;

            bool bgendata = true;

            if (bgendata)
            {
                irc += GenDB(Project.DB, testrun);
                if (testrun)
                {
                    irc += CopySource(testrun, 0);
                }
                else
                {
                    // The real run first calls CopySource as a test run and passes its result into
                    // the real copy.
                    int iresv = CopySource(true, 0);
                    irc += CopySource(testrun, iresv);
                    ShowProgress(0);
                }
                if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                {
                    if (testrun) Project.ProjErr = string.Empty;
                    else return irc;
                }
            }

            for (int i = 1; i <= Project.DB.TableCount; i++)
            {
                AGPTable tbl = Project.DB.TableSeq(i);
                if (tbl.TblGen || !string.IsNullOrEmpty(tbl.TblSysGenUnits))
                {
                    Project.DB.SetTableSeq(i);
                    LoadTableVariables(tbl);
                    irc += GenTableScript(tbl, testrun);
                    // In a test run the table loop stops at the first table whose script makes the
                    // total non-zero, before that table's fields are visited.
                    if (testrun && irc > 0)
                    {
                        break;
                    }
                    else
                    {
                        if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())) return irc;
                    }
                }

                if (tbl.TblGen)
                {
                    for (int j = 1; j <= tbl.FieldCount; j++)
                    {
                        AGPField fld = tbl.FieldSeq(j);
                        if (fld.FldGenerate)
                        {
                            // Both the table and field positions are set so that field-level
                            // generation sees the right current items.
                            Project.DB.SetTableSeq(i);
                            tbl.SetFieldSeq(j);

                            irc += GenFieldScript(fld, testrun);
                            if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
                            {
                                return irc;
                            }
                        }
                    }
                }
            }

            if (bgendata)
            {
                irc += GenMisc(testrun);
                if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
                {
                    return irc;
                }

                irc += GenOtherScript(testrun, "other,simple,system", true);
                if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
                {
                    return irc;
                }
            }

            return irc;
        }

        /// <summary>
        /// Gives each generated table a TblVar that no earlier table uses. A clash adds _1, _2 and
        /// so on, and a name also counts as taken if the table or report control id suffix would
        /// make it collide. Field parameters are then made unique within their table and against
        /// all table variables; the counter n runs across all fields of a table.
        /// </summary>
        private void CheckTblVar()
        {
            List<string> varlist = new List<string>();
            List<string> parmlist = new List<string>();

            foreach (AGPTable tbl in Project.DB._Tables)
            {
                if (tbl.TblLoaded && (tbl.TblGen || tbl.TblSysGenUnits != string.Empty))
                {
                    int n = 0;
                    string s = tbl.TblVar;
                    while (varlist.Exists(v => v == s))
                    {
                        n++;
                        s = tbl.TblVar + "_" + n.ToString();
                    }
                    foreach (AGPControl ctrl in Project.Controls)
                    {
                        if (ctrl.CtrlType == "table" || ctrl.CtrlType == "report")
                        {
                            while (varlist.Exists(v => v == s + "_" + ctrl.CtrlID || v == s))
                            {
                                n++;
                                s = tbl.TblVar + "_" + n.ToString();
                            }
                        }
                    }

                    if (s != tbl.TblVar) tbl.TblVar = s;
                    varlist.Add(tbl.TblVar);
                }
            }

            foreach (AGPTable tbl in Project.DB._Tables)
            {
                if (tbl.TblLoaded && (tbl.TblGen || !string.IsNullOrEmpty(tbl.TblSysGenUnits)))
                {
                    int n = 0;
                    parmlist.Clear();
                    foreach (AGPField fld in tbl._Fields)
                    {
                        string s = fld.FldParm;
                        while (parmlist.Exists(v => v == s) || varlist.Exists(v => v == s))
                        {
                            n++;
                            s = fld.FldParm + "_" + n.ToString();
                        }
                        // On a clash the suffixed name is written to FldParm and FldVar, and it is
                        // the value recorded in parmlist.
                        if (s != fld.FldParm) fld.FldParm = fld.FldVar = s;
                        parmlist.Add(fld.FldParm);
                    }
                }
            }
        }

        /// <summary>
        /// Starts from TblGen, and a listed system unit id forces generation. Table controls accept
        /// tables, views, custom views and link tables. The jsdata unit accepts only tables and
        /// views without remote data. Report controls accept only reports. The control's condition
        /// is checked last, with the table set as current.
        /// </summary>
        private bool GenTableUnit(AGPTable Tbl, string sId, string sType, string sCond)
        {
            bool bgen = Tbl.TblGen;
            if (!string.IsNullOrEmpty(Tbl.TblSysGenUnits))
            {
                string[] orgUnits = Tbl.TblSysGenUnits.Split(new char[] { ',' });
                foreach (string s in orgUnits)
                {
                    if (s == sId)
                    {
                        bgen = true;
                        break;
                    }
                }
            }

            if (bgen)
            {
                if (sType == "table" && (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW" || Tbl.TblType == "CUSTOMVIEW" || Tbl.TblType == "LINKTABLE"))
                    bgen = true;
                else if (sId == "jsdata" && (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW" || Tbl.TblType == "CUSTOMVIEW"))
                    bgen = Tbl.TblRemoteData == false;
                else if (sType == "report" && Tbl.TblType == "REPORT")
                    bgen = true;
                else
                    bgen = false;
            }

            if (bgen)
            {
                Project.DB.SetTableItem(Tbl.TblName);
                bgen = CheckCond(sCond, null);
            }

            return bgen;
        }

        /// <summary>
        /// Returns 0 on success or when a table conversion fails, with ProjErr set in that case,
        /// and 1 when copying the database file fails. A test run skips data conversion and only
        /// registers the database copy item.
        /// </summary>
        private int GenDB(AGPDatabase_base DBObj, bool testrun)
        {
            AGPControl ctrl = null;
            foreach (AGPControl control in Project.Controls)
            {
                if (control.CtrlID == "jsdata")
                {
                    ctrl = control;
                    break;
                }

            }
            if (ctrl != null && !testrun)
            {
                List<string> skipFolders = new List<string>();
                // Output folders for _images (with list and view subfolders), _media and _files
                // are created and collected in skipFolders, which both ClearFolders and
                // ConvertTableToFile receive.
                string stdir = GetFolderByID("_images");
                if (!string.IsNullOrEmpty(stdir))
                {
                    string sdir = OutDSN(stdir, String.Empty, testrun);
                    common.ForceFolder(common.ProperFolderName(sdir) + "list");
                    common.ForceFolder(common.ProperFolderName(sdir) + "view");
                    skipFolders.Add(sdir);
                }

                stdir = GetFolderByID("_media");
                if (!string.IsNullOrEmpty(stdir))
                {
                    string sdir = OutDSN(stdir, String.Empty, testrun);
                    common.ForceFolder(sdir);
                    skipFolders.Add(sdir);
                }

                stdir = GetFolderByID("_files");
                if (!string.IsNullOrEmpty(stdir))
                {
                    string sdir = OutDSN(stdir, String.Empty, testrun);
                    common.ForceFolder(sdir);
                    skipFolders.Add(sdir);
                }

                // if any table has image file, clear images folder
                bool bimgfld = false;
                foreach (AGPTable tbl in Project.DB._Tables)
                {
                    if ((tbl.TblType == "TABLE" || tbl.TblType == "VIEW" || tbl.TblType == "CUSTOMVIEW") && (tbl.TblGen || !string.IsNullOrEmpty(tbl.TblSysGenUnits)))
                    {
                        bool bgen = (tbl.TblRemoteData == false);
                        // A jsdata entry on the table overrides the default of generating only for
                        // local data.
                        if (tbl.ControlList.ItemExist(ctrl.CtrlID)) bgen = tbl.ControlList.Item(ctrl.CtrlID).ItemGen;

                        if (bgen)
                        {
                            foreach (AGPField fld in tbl._Fields)
                            {
                                if (fld.FldViewTag == "IMAGE")
                                {
                                    bimgfld = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                var objConvert = new AGPConvert();
                if (bimgfld) objConvert.ClearFolders(skipFolders);

                foreach (AGPTable tbl in Project.DB._Tables)
                {
                    if ((tbl.TblType == "TABLE" || tbl.TblType == "VIEW" || tbl.TblType == "CUSTOMVIEW") && (tbl.TblGen || !string.IsNullOrEmpty(tbl.TblSysGenUnits)))
                    {
                        // The destination is stored on the table's jsdata item even when no data
                        // file is written for it.
                        string sfile = GetFileNameByCtrl(ctrl, tbl.TblVar, string.Empty);
                        string sfolder = GetFolder(ctrl.CtrlOFolderID, ctrl.CtrlOFolder);
                        string sdest = OutDSN(sfolder, sfile, testrun);
                        bool bgen = (tbl.TblRemoteData == false);
                        if (tbl.ControlList.ItemExist(ctrl.CtrlID))
                        {
                            tbl.ControlList.Item(ctrl.CtrlID).ItemDest = sdest;
                            bgen = tbl.ControlList.Item(ctrl.CtrlID).ItemGen;
                        }

                        // always gen data for image tables
                        if (!bgen && bimgfld)
                        {
                            foreach (AGPField fld in tbl._Fields)
                            {
                                if (fld.FldViewTag == "IMAGE")
                                {
                                    bgen = true;
                                    break;
                                }
                            }
                        }

                        // no need to gen for remote data
                        if (bgen && !tbl.TblRemoteData)
                        {
                            AGPVars.STATUS.SendMessage("Generating data file " + sfile + "...\r\n", false);

                            objConvert.ConvertTableToFile(tbl, skipFolders, sdest);
                        }
                        if (!string.IsNullOrEmpty(Project.ProjErr))
                        {
                            Project.ProjErr = "Generate Table " + tbl.TblName + " " + ctrl.CtrlID + " page error\r\n" + Project.ProjErr;
                            return 0;
                        }
                    }
                }
                objConvert = null;
            }

            // A file-based database is copied as it is. For SQL Express the path is read from
            // AttachDbFilename. For example, "...\SQLExpress;AttachDbFilename=C:\d\app.mdf;..."
            // gives the text between the '=' after AttachDbFilename and the next ';'.
            if (Project.UseRemoteData)
            {
                string sfile = string.Empty;
                if (DBObj.DBType == "ACCESS" || DBObj.DBType == "SQLITE")
                {
                    sfile = DBObj.DBPhyPath;
                }
                else
                {
                    if (!string.IsNullOrEmpty(DBObj.DBConnstr))
                    {
                        int ipos = DBObj.DBConnstr.IndexOf("AttachDbFilename", StringComparison.InvariantCultureIgnoreCase);
                        int ipos1 = DBObj.DBConnstr.IndexOf("\\SQLExpress", StringComparison.InvariantCultureIgnoreCase);
                        // Both markers must be present; otherwise sfile stays empty and the
                        // File.Exists check below skips the copy.
                        if (ipos >= 0 && ipos1 >= 0)
                        {
                            ipos1 = DBObj.DBConnstr.IndexOf("=", ipos);
                            int ipos2 = DBObj.DBConnstr.IndexOf(";", ipos);
                            if (ipos1 >= 0)
                            {
                                if (ipos2 >= 0) sfile = DBObj.DBConnstr.Substring(ipos1 + 1, ipos2 - ipos1 - 1);
                                else sfile = DBObj.DBConnstr.Substring(ipos1 + 1);
                            }
                        }
                    }
                }
                string sdbfile = common.GetFileName(sfile);
                string sfolder = GetFolderByID("_server");
                bool bgen = false;
                if (File.Exists(sfile))
                {
                    // database file folder
                    if (!string.IsNullOrEmpty(DBObj.DBPath)) sfolder = common.ProperFolderName(sfolder) + DBObj.DBPath;

                    // The item id is "@" plus the lower-case database id, or "@db" when there is
                    // none. The test run adds it to the control list, and the real run copies the
                    // file only if that item is still marked to generate.
                    string sid = DBObj.DBID;
                    if (string.IsNullOrEmpty(sid)) sid = "db";
                    sid = "@" + sid.ToLowerInvariant();
                    if (testrun)
                    {
                        Project.ControlList.Add(sid, sdbfile, true, "Copy database");
                    }
                    else
                    {
                        if (Project.ControlList.ItemExist(sid)) bgen = Project.ControlList.Item(sid).ItemGen;
                        if (bgen) UpdateProgress();
                    }

                    try
                    {
                        if (bgen && !testrun)
                        {
                            string sdb = OutDSN(sfolder, sdbfile, testrun);
                            AGPVars.STATUS.SendMessage("Copying database " + sdbfile + "...\r\n", false);
                            File.Copy(sfile, sdb, true);
                            // A SQL Server log file is copied alongside the database when present;
                            // for example, app.mdf pairs with app_log.ldf.
                            if (sfile.EndsWith(".mdf"))
                            {
                                sfile = sfile.Substring(0, sfile.Length - 4) + "_log.ldf";
                                sdb = sdb.Substring(0, sdb.Length - 4) + "_log.ldf";
                                if (File.Exists(sfile)) File.Copy(sfile, sdb, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Project.ProjErr = "Failed to copy file '" + sdbfile + "'. Error: " + e.Message + ".";
                        return 1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Clears any stored overwrite-all choice so that each generation run starts without it.
        /// </summary>
        private void LoadProjectVariables()
        {
            AGPVars.p_sOverwriteAll = string.Empty;
        }
    }
}
