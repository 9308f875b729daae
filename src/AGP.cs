/*
 * Generates the project's scripts. GenScript checks the database, template and control.xml
 * version, and refreshes a per-template AGPCache when the set of enabled extensions or control.xml
 * has changed. It then merges extensions, builds a cache file for each control and assembles two
 * Node.js programs. The batch program runs at once through AGPVars.STATUS.ExecuteSend to produce
 * batch outputs and create the project. The main program gets its preamble from SetupNodeJsScript
 * and is saved after GenerateScript under the name that RunCacheScript later executes.
 * Project.GenCache, ExceptionFileList, FileCacheList and the script counters are shared between
 * these steps, and GenCache must exist before SetupNodeJsScript or LoadSyscodeFile use its
 * CacheFolder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Data;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace DORLERO
{
    public partial class AGP
    {
        //
        // Generate script
        //
        public string GenScript() {

            // Validate database
            if (Project.DB == null) {
                // Most failure paths here store the reason in Project.ProjErr and return an empty
                // string instead of a script path; cancellation returns empty without a message.
                Project.ProjErr = "Database not loaded. Generation aborted.";
                return string.Empty;
            }
            if (Project.DB.TableCount <= 0) {
                Project.ProjErr = "No tables found in the Database. Generation aborted.";
                return string.Empty;
            }
            AGPVars.STATUS.SendMessage("Initializing generation...\r\n", false);

            // The reset comes after the database checks, so a stale ProjErr from an earlier run
            // can't trip the many ProjErr checks further down.
            Project.Cancelled = false;
            Project.ProjErr = string.Empty;
            // Git source mode treats templates and extensions as unpacked folders rather than
            // packed files, and it also suppresses the cache wipe that keep-off mode would
            // otherwise trigger.
            bool useGitSource = common.UseGitSource();
            string sTemplateFullPath = LoadTemplateDefault(Project.Template);
            string templateName = common.GetFileNameWithoutExtension(sTemplateFullPath);

            // Reset cache object
            if (Project.GenCache != null) Project.GenCache = null;
            Project.GenCache = new AGPCache(templateName);

            // Get template folder or extract template file
            AGPVars.TemplateFolder = GetTemplateFolder(sTemplateFullPath, "Script", false, true, !AGPVars.p_bKeep, useGitSource);
            if (string.IsNullOrEmpty(AGPVars.TemplateFolder)) {
                Project.ProjErr = "Get template folder failed. " + Project.ProjErr;
                return string.Empty;
            }

            // Check control.xml
            int control_changed = 0;
            // clean_cache means the enabled extensions differ from those recorded in the cache; it
            // forces the cache files to be deleted and the extension cache entries to be rewritten
            // below.
            bool clean_cache = false;
            List<string> enabledExtensions = new List<string>();
            foreach (AGPExtension Extension in Project._Extensions) {
                // Only enabled extensions with a template file count, so toggling an extension
                // without a template does not invalidate the cache.
                if (Extension.Enabled && !string.IsNullOrEmpty(Extension.Template))
                    enabledExtensions.Add(Extension.Name);
            }

            // On a mismatch the whole "extension" group is dropped, so it is rebuilt from scratch
            // in the clean_cache branch.
            if (!Project.GenCache.MatchCacheGroup("extension", enabledExtensions)) {
                Project.GenCache.DeleteCacheGroup("extension");
                clean_cache = true;
            }

            // Save control list
            SaveControlList();

            SetDefaultLogo();
            // Canceled?
            if (AGPVars.STATUS.StatusIsCancelled()) {
                return string.Empty;
            }

            AGPVars.STATUS.SendMessage("Checking control file...\r\n", false);
            // A negative result means control.xml is missing; any other non-zero result is treated
            // as "changed" and triggers a cache refresh.
            control_changed = CheckCache("control", "control", AGPVars.TemplateFolder + "\\control.xml");
            if (control_changed < 0) {
                Project.ProjErr = AGPVars.ProductDispName + ": control file not found. Generation aborted.";
                return string.Empty;
            }

            // control.xml changed?
            bool control_file_changed = control_changed != 0;

            // LoadControls fills Project.Controls and ControlFileMetaData by reference;
            // ControlErrorCode 2 is reported as an invalid file, and every other failure as a load
            // failure.
            if (!Project.LoadControls(AGPVars.TemplateFolder + "\\control.xml", ref Project.Controls, ref Project.ControlFileMetaData, true)) {
                if (Project.ControlErrorCode == 2)
                    Project.ProjErr = AGPVars.ProductDispName + ": Control file is invalid. Please check if the correct template file is in use.";
                else
                    Project.ProjErr = AGPVars.ProductDispName + ": Load control file failed. Please check if the correct template file is in use.";
                return string.Empty;
            }
            // CheckVersion returns 2 when the template is newer than the software and -1 when it
            // is older than the minimum; any other result lets generation go on.
            int ver = CheckVersion(Project.ControlFileMetaData["version"], AGPVars.TemplateVersion);
            if (ver == 2) {
                Project.ProjErr = AGPVars.ProductDispName + ": Template version (" + Project.ControlFileMetaData["version"] + ") newer than software version (" + AGPVars.ProductFullVersion + "). Generation aborted.";
                return string.Empty;
            } else if (ver == -1) {
                Project.ProjErr = AGPVars.ProductDispName + ": Template version (" + Project.ControlFileMetaData["version"] + ") older than minimum required (" + AGPVars.TemplateVersion + "). Generation aborted.";
                return string.Empty;
            }

            // Canceled?
            if (AGPVars.STATUS.StatusIsCancelled())
                return string.Empty;

            // Load codebase
            AGPVars.STATUS.SendMessage("Loading codebase file...\r\n", false);
            // The codebase path comes from saved settings and is loaded only if the file exists,
            // so an empty or stale path is skipped without an error.
            string customCodebaseFile = common.LoadRegDefault("CodeBase");
            if (File.Exists(customCodebaseFile))
                Project.CodeBase.Load(customCodebaseFile);

            // With keep mode on and neither extensions nor control.xml changed, this whole block
            // is skipped and the existing cache files are reused.
            if (!AGPVars.p_bKeep || clean_cache || control_file_changed) {

                // Clear cache
                if (clean_cache || control_file_changed ||
                    !AGPVars.p_bKeep && !useGitSource) {

                    // Canceled?
                    if (AGPVars.STATUS.StatusIsCancelled())
                        return string.Empty;

                    AGPVars.STATUS.SendMessage("Deleting template cache...\r\n", false);

                    // Cache files with the GenCacheExt extension are deleted, except for names in
                    // ExceptionFileList. The matching cache group is then emptied so that old
                    // timestamps can't mark deleted files as current.
                    DelFiles(Project.GenCache.CacheFolder, Project.GenCacheExt, ExceptionFileList);

                    Project.GenCache.DeleteCacheGroup(Project.GenCacheExt);
                }

                if (clean_cache) {

                    // Canceled?
                    if (AGPVars.STATUS.StatusIsCancelled())
                        return string.Empty;

                    AGPVars.STATUS.SendMessage("Updating extension cache...\r\n", false);

                    foreach (AGPExtension Extension in Project._Extensions) {
                        if (Extension.Enabled) {
                            string sExtName = Extension.Name;
                            string sExtPath = Extension.Template;

                            if (!string.IsNullOrEmpty(sExtPath)) {

                                bool exists = false;
                                // The source path is the extension folder plus the template file
                                // name. In git mode the text after the last dot is cut off to get
                                // the unpacked folder, e.g. "Ext\Name.ext" becomes "Ext\Name".
                                sExtPath = common.ProperFolderName(Extension.Folder) + Extension.Template;

                                if (useGitSource) {
                                    int pos = sExtPath.LastIndexOf(".");
                                    if (pos >= 0)
                                        sExtPath = sExtPath.Substring(0, pos); // Remove extension name
                                    exists = Directory.Exists(sExtPath);
                                } else {
                                    exists = File.Exists(sExtPath);
                                }

                                // An extension whose file or folder is absent gets no cache entry
                                // and is left out without any message.
                                if (exists) {

                                    WriteCache("extension", sExtName, sExtPath);

                                    WriteExtensionCache(sExtName);
                                }
                            }
                        }
                    }
                }

                if (control_file_changed) {
                    // Canceled?
                    if (AGPVars.STATUS.StatusIsCancelled())
                        return string.Empty;

                    AGPVars.STATUS.SendMessage("Updating control file cache...\r\n", false);
                    // The control.xml entry is written only after the wipe, so on the next run
                    // CheckCache reports it as unchanged.
                    WriteCache("control", "control", AGPVars.TemplateFolder + "\\control.xml");
                }
            }

            // Canceled?
            if (AGPVars.STATUS.StatusIsCancelled())
                return string.Empty;

            AGPVars.STATUS.SendMessage("Checking master/detail relationship...\r\n", false);
            // ProjErr is checked once after both this step and the folder creation, so an error
            // recorded by either of them stops generation there.
            Project.CheckMasterDetailSequence();
            string sGenFolder = Project.Destination;

            // Create project folder
            common.ForceFolder(Project.Destination);

            if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                return string.Empty;

            AGPVars.STATUS.SendMessage("Merging extensions...\r\n", false);

            // Load extensions
            bool mergedOK = true;
            List<string> extErrors = new List<string>();
            // A failed merge disables the extension for this run and removes its cache entry, so
            // it is evaluated again next time. Its name is collected for the prompt.
            foreach (AGPExtension Extension in Project._Extensions) {
                if (Extension.Enabled) {
                    string sExtPath = Extension.Template;
                    if (!string.IsNullOrEmpty(sExtPath)) {
                        string sExtName = Extension.Name;

                        if (!MergeExtension(common.GetCurrentTemplateFolder(sExtName), sExtName)) {
                            Extension.Enabled = false;
                            Project.GenCache.DeleteCache("extension", sExtName);

                            extErrors.Add(sExtName);
                            mergedOK = false;
                        }
                    }
                }
            }

            if (!mergedOK) {
                // Any result other than 0 aborts. The cache is written first so that the removed
                // extension entries stay removed on disk.
                int hResult = AGPVars.STATUS.ShowPrompt("Error in loading extensions", "Extensions " + String.Join(", ", extErrors) +
                                " are disabled due to error in loading the extensions. Do you want to continue generation?", "Yes,No");
                if (hResult != 0) {
                    Project.ProjErr = "Error in loading extensions. Generation aborted.";
                    Project.GenCache.WriteCacheFile();
                    Project.GenCache = null;
                    return string.Empty;
                }
            }

            // Set up NodeJS script for control list
            objNodeJsScript.Clear();

            // SetupNodeJsScript writes the main script's shared preamble and resets
            // gen_file_count, so it must run after the Clear and before any control is appended.
            SetupNodeJsScript();

            // The batch program is a separate Node script. It loads the project JSON named after
            // ProjVar in lowercase, so ProjVar "MyApp" gives require('./myapp.json'), and exposes
            // PROJ, DB, SETTINGS and CONTROLS as globals for the modules it requires.
            objNodeJsBatchScript.Clear();
            objNodeJsBatchScript.Add("// File system\r\n");
            objNodeJsBatchScript.Add("var fs = require('fs');\r\n");
            objNodeJsBatchScript.Add("// Util\r\n");
            objNodeJsBatchScript.Add("var util = require('util');\r\n");
            objNodeJsBatchScript.Add("// Project json\r\n");
            objNodeJsBatchScript.Add("var json = require('./" + Project.ProjVar.ToLowerInvariant() + ".json');\r\n");
            objNodeJsBatchScript.Add("// Set up global objects\r\n");
            objNodeJsBatchScript.Add("global.InstallPath = \"" + AGPVars.JsEscape(common.GetInstallPath()) + "\";\r\n");
            objNodeJsBatchScript.Add("global.PROJ = json;\r\n");
            objNodeJsBatchScript.Add("global.DB = PROJ.DB;\r\n");
            objNodeJsBatchScript.Add("global.SETTINGS = PROJ.AppSettings;\r\n");
            objNodeJsBatchScript.Add("global.CONTROLS = json.Controls;\r\n");
            objNodeJsBatchScript.Add("// System module\r\n");
            // Without a SyscodeFileName the system module is required from the install path.
            // Otherwise a copy next to the script is used, and its name joins ExceptionFileList,
            // which is passed to DelFiles, so a cache wipe leaves it in place.
            if (string.IsNullOrEmpty(AGPVars.SyscodeFileName)) {
                objNodeJsBatchScript.Add("var " + AGPVars.SystemObjectName + " = require(global.InstallPath + '" + AGPVars.JsEncode(AGPVars.SyscodeFile) + "');\r\n");
            } else {
                objNodeJsBatchScript.Add("var " + AGPVars.SystemObjectName + " = require('./" + AGPVars.SyscodeFileName + "');\r\n");
                if (!ExceptionFileList.Contains(AGPVars.SyscodeFileName))
                    ExceptionFileList.Add(AGPVars.SyscodeFileName);
            }

            // Validate every files
            if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                return string.Empty;
            AGPVars.STATUS.SendMessage("Validating control.xml...\r\n", false);
            // Validation skips copy, folder, system and function controls. Each control accepted
            // by CtrlCreateScript (result 1) adds its session count; a result of 2 aborts without
            // any message being set here.
            script_cnt = 0;
            script_cnt_all = 0;
            FileCacheList.Clear();

            for (int ctrl_cnt = 1; ctrl_cnt <= Project.ControlCount; ctrl_cnt++) {
                var control = Project.ControlItem(ctrl_cnt);

                if (control.CtrlType.ToLowerInvariant() != "copy" && control.CtrlType.ToLowerInvariant() != "folder" &&
                        control.CtrlType.ToLowerInvariant() != "system" && control.CtrlType.ToLowerInvariant() != "function") {
                    int ret = CtrlCreateScript(ref control);
                    if (ret == 1) {
                        script_cnt_all += control.SessionList.Count;
                    }
                    else if (ret == 2)
                        return string.Empty;
                }
            }

            // Generate file cache
            if (script_cnt_all > 0) {

                if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                    return string.Empty;

                // The cache is rebuilt only when validation counted at least one session. With
                // none, these loops are skipped but the Node scripts are still assembled and run.
                AGPVars.STATUS.SendMessage("Loading template...\r\n", false);

                Project.FileCache.Clear();
                // FileCacheList still holds entries from validation and is emptied again for the
                // cache pass.
                FileCacheList.Clear(); // Re-use

                int cur_ctrl_cnt = 0;
                int all_ctrl_cnt = 0;

                // Unlike validation, this pass includes function controls. all_ctrl_cnt counts the
                // CtrlGen controls and scales the progress bar.
                for (int ctrl_cnt = 1; ctrl_cnt <= Project.ControlCount; ctrl_cnt++) {
                    var control = Project.ControlItem(ctrl_cnt);
                    if (control.CtrlType.ToLowerInvariant() != "copy" && control.CtrlType.ToLowerInvariant() != "folder" &&
                            control.CtrlType.ToLowerInvariant() != "system") {

                        CtrlCreateCache(control);

                        if (control.CtrlGen)
                            all_ctrl_cnt++;
                    }
                }

                if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                    return string.Empty;
                    
                if (all_ctrl_cnt > 0) {

                    AGPVars.STATUS.SendMessage("Creating cache files...\r\n", false);
                    ShowProgress(0);
                }

                for (int ctrl_cnt = 1; ctrl_cnt <= Project.ControlCount; ctrl_cnt++) {
                    var control = Project.ControlItem(ctrl_cnt);
                    if (control.CtrlType.ToLowerInvariant() != "copy" && control.CtrlType.ToLowerInvariant() != "folder" &&
                            control.CtrlType.ToLowerInvariant() != "system") {

                        // DoEvents keeps the window responsive and lets a cancel request register
                        // before the next StatusIsCancelled check.
                        Application.DoEvents();

                            if (control.CtrlGen) {
                                cur_ctrl_cnt++;

                                // Progress is the rounded share of CtrlGen controls processed. For
                                // example, 3 of 8 gives 37.5, which Math.Round's default to-even
                                // rule turns into 38. all_ctrl_cnt is non-zero here because it
                                // counts the same controls.
                                ShowProgress(Convert.ToInt32(Math.Round((double)cur_ctrl_cnt * 100 / all_ctrl_cnt)));

                                string ctrlCaption = control.CtrlID;
                                if (!string.IsNullOrEmpty(control.CtrlTagExt))
                                    ctrlCaption = ctrlCaption + "(" + control.CtrlTagExt + ")";

                                if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                                    return string.Empty;

                                // Create cache file based on control object
                                AGPVars.STATUS.SendMessage("Creating cache file for '" + ctrlCaption + "'...\r\n", false);
                                string sTmpFileName = GetTmpFileName(control);
                                // MergePhase writes to the name returned by GetTmpFileName, which
                                // is the same name the scripts below use to require the control's
                                // module.
                                MergePhase(control, sTmpFileName);
                            }
                    }
                }

                if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                    return string.Empty;

                AGPVars.STATUS.SendMessage("Updating cache...\r\n", false);
                // Every non-xml, non-txt file now in the cache folder is recorded with its last
                // write time and size under GenCacheExt, and the index is then saved to disk.
                foreach (string file in Directory.GetFiles(Project.GenCache.CacheFolder)) {
                    string filename = common.GetFileName(file);
                    string ext = common.GetFileExtension(file);

                    // Don't save xml or txt to cache db
                    if (ext.ToLowerInvariant() != "xml" && ext.ToLowerInvariant() != "txt") {

                        // Write cache file
                        FileInfo fileinfo = new FileInfo(file);
                        Project.GenCache.AddCache(Project.GenCacheExt, filename, fileinfo.LastWriteTime, fileinfo.Length);
                    }
                }

                Project.GenCache.WriteCacheFile();
            }

            // Create NodeJS script file
            bool bContinue = true;
            // Each script-producing control goes into one of the two programs. Batch controls go
            // into the batch script, which runs immediately; all others become required modules of
            // the main script.
            for (int ctrl_cnt = 1; ctrl_cnt <= Project.ControlCount; ctrl_cnt++) {
                var control = Project.ControlItem(ctrl_cnt);
                if (control.CtrlType.ToLowerInvariant() != "copy" && control.CtrlType.ToLowerInvariant() != "folder" &&
                        control.CtrlType.ToLowerInvariant() != "system" && control.CtrlType.ToLowerInvariant() != "function") {

                    string sTmpFileName = GetTmpFileName(control);
                    string sTmpFileNameWe = common.GetFileNameWithoutExtension(sTmpFileName);
                    sTmpFileName = common.GetFileName(sTmpFileName);

                    // This comparison is exact, unlike the lowercased checks above, so only a
                    // lowercase "batch" type takes this branch.
                    if (control.CtrlType == "batch") {
                        string sFilePath = common.ProperFolderName(Project.GenCache.CacheFolder) + GetFileNameByCtrlID(control.CtrlID);
                        // A batch control is regenerated when the control list marks it ItemGen,
                        // when its output file is missing, or when the list does not contain it;
                        // otherwise it is skipped.
                        if (Project.ControlList.ItemExist(control.CtrlID)) {
                            bContinue = Project.ControlList.Item(control.CtrlID).ItemGen;
                            if (!File.Exists(sFilePath))
                                bContinue = true;
                        } else {
                            bContinue = true;
                        }

                        if (bContinue) {

                            string sFileName = common.GetFileName(sFilePath);

                            // A temporary file "x.js" gives var x = require('./x.js'). After CTRL
                            // is set, the module's exported function is called and its result is
                            // written to the path from GetFileNameByCtrlID.
                            objNodeJsBatchScript.Add("var " + sTmpFileNameWe + " = require('./" + sTmpFileName + "');\r\n");
                            objNodeJsBatchScript.Add("// Set up CTRL objects\r\n");
                            objNodeJsBatchScript.Add("global.CTRL = getCtrlObj(\"" + AGPVars.JsEscape(control.CtrlID) + "\");\r\n");
                            objNodeJsBatchScript.Add("console.log(\"Generating " + AGPVars.JsEscape(sFileName) + "...\");\r\n");
                            objNodeJsBatchScript.Add("fs.writeFileSync('" + AGPVars.JsEncode(sFilePath) + "', " + sTmpFileNameWe + "());\r\n");
                        }

                    } else {
                        objNodeJsScript.Add("var " + sTmpFileNameWe + " = require('./" + sTmpFileName + "');\r\n");
                    }
                }
            }

            string appName = Project.ProjVar.ToLowerInvariant() + "bat.js";
            string batchFile = common.ProperFolderName(Project.GenCache.CacheFolder) + appName;
            // The batch program is saved as the lowercase ProjVar plus "bat.js" and run
            // synchronously with node from the install's node folder, before the project exists.
            SaveDataToFile(batchFile, string.Join(string.Empty, objNodeJsBatchScript.ToArray()), false);

            string jsWorkingDirText = common.GetInstallPath() + "\\node";
            string jsCmdText = "node \"" + batchFile + "\"";
            AGPVars.STATUS.ExecuteSend(jsCmdText, jsWorkingDirText); // Start script generation

            // Create project first (required for Cordova now)
            String appConfigXML = common.ProperFolderName(sGenFolder) + "config.xml";
            // A config.xml in the destination means the project already exists. If it is missing,
            // the "createproject" cache file (its extension removed) is executed in the
            // destination, and generation aborts if config.xml still does not appear.
            if (!File.Exists(appConfigXML)) {
                AGPVars.STATUS.SendMessage("Creating project '" + Project.ProjVar + "'...\r\n", false);

                appName = GetFileNameByCtrlID("createproject");
                String jsWorkingPath = sGenFolder;
                String jsCmdPath = common.ProperFolderName(Project.GenCache.CacheFolder) + common.GetFileNameWithoutExtension(appName);
                jsCmdPath = "\"" + jsCmdPath + "\"";
                AGPVars.STATUS.ExecuteSend(jsCmdPath, jsWorkingPath); // Start project creation

                if (!File.Exists(appConfigXML)) {
                    Project.ProjErr = "Create project '" + Project.ProjVar + "' failed.";
                    return string.Empty;
                }
            }
            CreateOutputFolders(); // Requires config.xml, so must be created after creating project

            // The main script is saved only if GenerateScript leaves ProjErr empty and the run was
            // not cancelled.
            int ret_gen = GenerateScript(false);

            // Done generate script, now save code to file
            if (string.IsNullOrEmpty(Project.ProjErr) && !AGPVars.STATUS.StatusIsCancelled()) {
                // Save NodeJS script file
                batchFile = common.ProperFolderName(Project.GenCache.CacheFolder) + ScriptFileName("", "js");
                // The %_cnt% placeholder from the preamble is replaced by gen_file_count.
                // totalFileCount is therefore twice the number of files, because each file counts
                // once when it starts and once when it completes; 5 files give 10 steps of 10%.
                SaveDataToFile(batchFile, string.Join(string.Empty, objNodeJsScript.ToArray()).Replace("%_cnt%", gen_file_count.ToString()), false);
            }

            // RunCacheScript copes with a null GenCache by creating a temporary one, so releasing
            // the cache here does not stop the script from being run later.
            Project.GenCache = null; // Close to free up all memory occupied by blocks

            if (string.IsNullOrEmpty(Project.ProjErr)) {
                return batchFile;
            } else
                return string.Empty;
        }
        #region "Phase 2 script"

        /// <summary>
        /// Writes the main script's preamble, whose globals and generateFile helper are used by
        /// every module appended later. It copies the user code into GenCache.CacheFolder, so a
        /// cache object must already exist.
        /// </summary>
        internal void SetupNodeJsScript()
        {
            // This flag chooses between fs.writeFileSync wrapped in try/catch and asynchronous
            // fs.writeFile with a callback; both paths report through logCompleted.
            bool writeFileSync = GetVBoolean("NodeWriteFileSync");
            gen_file_count = 0; // Reset everytime this function called
            objNodeJsScript.Add("// File system\r\n");
            objNodeJsScript.Add("var fs = require('fs');\r\n");
            objNodeJsScript.Add("// Util\r\n");
            objNodeJsScript.Add("var util = require('util');\r\n");
            objNodeJsScript.Add("// Project json\r\n");
            objNodeJsScript.Add("var json = require('./" + ScriptFileName(string.Empty, "json") + "');\r\n");
            objNodeJsScript.Add("// Set up global objects\r\n");
            objNodeJsScript.Add("global.InstallPath = \"" + AGPVars.JsEscape(common.GetInstallPath()) + "\";\r\n");
            if (common.UseGitSource()) {
                objNodeJsScript.Add("global.GitPath = \"" + AGPVars.JsEscape(common.GetGitPath()) + "\";\r\n");
            }
            objNodeJsScript.Add("global.PROJ = json;\r\n");
            objNodeJsScript.Add("global.DB = PROJ.DB;\r\n");
            objNodeJsScript.Add("global.CONTROLS = json.Controls;\r\n");
            objNodeJsScript.Add("// System module\r\n");
            if (string.IsNullOrEmpty(AGPVars.SyscodeFileName)) {
                objNodeJsScript.Add("require(global.InstallPath + '" + AGPVars.JsEncode(AGPVars.SyscodeFile) + "');\r\n");
            } else {
                objNodeJsScript.Add("require('./" + AGPVars.SyscodeFileName + "');\r\n");
                if (!ExceptionFileList.Contains(AGPVars.SyscodeFileName))
                    ExceptionFileList.Add(AGPVars.SyscodeFileName);
            }
            // logStart calls logCompleted with no file name, so each file counts twice toward
            // totalFileCount. Because fileCount is 0 only before the first file, BeginGenerate is
            // emitted once.
            objNodeJsScript.Add("var totalFileCount = %_cnt%*2, fileCount = 0;\r\n");
            objNodeJsScript.Add("var logStart = function(fileName) {\r\n");
            objNodeJsScript.Add("    if (fileCount == 0)\r\n");
            objNodeJsScript.Add("        ewEvent.emit(\"BeginGenerate\");\r\n");
            objNodeJsScript.Add("    console.log('Generating ' + fileName + '...');\r\n");
            objNodeJsScript.Add("    logCompleted();\r\n");
            objNodeJsScript.Add("}\r\n");
            // Any error is printed and ends the process with exit code 1, which stops the
            // remaining files. On success the percentage is printed in green using ANSI escape
            // codes.
            objNodeJsScript.Add("var logCompleted = function(fileName, err) {\r\n");
            objNodeJsScript.Add("    fileCount++;\r\n");
            objNodeJsScript.Add("    if (err) {\r\n");
            objNodeJsScript.Add("        console.log(err);\r\n");
            objNodeJsScript.Add("        process.exit(1);\r\n");
            objNodeJsScript.Add("    } else {\r\n");
            objNodeJsScript.Add("        if (fileName)\r\n");
            objNodeJsScript.Add("                console.log(fileName + ' generated.');\r\n");
            objNodeJsScript.Add("        console.log('\u001B[32m' + Math.round(fileCount * 100 / totalFileCount) + '%\u001B[0m');\r\n");
            objNodeJsScript.Add("    }\r\n");
            objNodeJsScript.Add("}\r\n");
            // Globals are set only for the arguments that are given, so CTRL, TABLE, FIELD and
            // SETTING keep their earlier values when a call omits them. FIELD is looked up in
            // whatever TABLE is current.
            objNodeJsScript.Add("var generateFile = function(filePath, fileName, fn, ctrlId, tableName, fieldName, settingName) {\r\n");
            objNodeJsScript.Add("    if (ctrlId)\r\n");
            objNodeJsScript.Add("        global.CTRL = getCtrlObj(ctrlId);\r\n");
            objNodeJsScript.Add("    if (tableName)\r\n");
            objNodeJsScript.Add("        global.TABLE = getTblObj(tableName);\r\n");
            objNodeJsScript.Add("    if (fieldName)\r\n");
            objNodeJsScript.Add("        global.FIELD = getFldObj(fieldName, TABLE);\r\n");
            objNodeJsScript.Add("    if (settingName)\r\n");
            objNodeJsScript.Add("        global.SETTING = getSettingObj(settingName);\r\n");
            objNodeJsScript.Add("    logStart(fileName);\r\n");
            // If fn is not a function, or it returns an empty or falsy result, the file counts as
            // a failure and the process exits.
            objNodeJsScript.Add("    var fileContent = (typeof fn === 'function') ? fn() : null;\r\n");
            objNodeJsScript.Add("    if (fileContent) {\r\n");
            if (writeFileSync) {
                objNodeJsScript.Add("        try {\r\n");
                objNodeJsScript.Add("            fs.writeFileSync(filePath, fileContent);\r\n");
                objNodeJsScript.Add("            logCompleted(fileName);\r\n");
                objNodeJsScript.Add("        } catch (err) {\r\n");
                objNodeJsScript.Add("            logCompleted(fileName, err);\r\n");
                objNodeJsScript.Add("        }\r\n");
            } else {
                objNodeJsScript.Add("        fs.writeFile(filePath, fileContent, function(err) { logCompleted(fileName, err); } );\r\n");
            }
            objNodeJsScript.Add("    } else {\r\n");
            objNodeJsScript.Add("        logCompleted(fileName, new Error(\"Failed to generate \" + fileName));\r\n");
            objNodeJsScript.Add("    }\r\n");
            objNodeJsScript.Add("}\r\n");

            // Load functions
            for (int ctrl_cnt = 1; ctrl_cnt <= Project.ControlCount; ctrl_cnt++) {
                var control = Project.ControlItem(ctrl_cnt);
                // Function controls other than syscode that name a file become named modules:
                // CtrlID "helpers" with CtrlIFiles "helpers.js" gives var helpers =
                // require('./helpers.js');. The file is also kept safe from cache deletion.
                if (control.CtrlID != "syscode" && control.CtrlType == "function" && !string.IsNullOrEmpty(control.CtrlIFiles)) {
                    objNodeJsScript.Add("var " + control.CtrlID + " = require('./" + control.CtrlIFiles + "');\r\n");

                    if (!ExceptionFileList.Contains(control.CtrlIFiles))
                        ExceptionFileList.Add(control.CtrlIFiles);
                }
            }

            // A user code file set in saved settings is copied into the cache folder, overwriting
            // any earlier copy, so it can be required by a relative path. File.Copy throws if the
            // source file is missing.
            string strUserCodeFile = common.LoadRegDefault("UserCode");
            if (!string.IsNullOrEmpty(strUserCodeFile)) {
                string strUserCodeFileName = common.GetFileName(strUserCodeFile);
                if (!ExceptionFileList.Contains(strUserCodeFileName))
                    ExceptionFileList.Add(strUserCodeFileName);

                string strUserCodeDestFile = common.ProperFolderName(Project.GenCache.CacheFolder) + strUserCodeFileName;
                File.Copy(strUserCodeFile, strUserCodeDestFile, true);
                objNodeJsScript.Add("var usercode = require('./" + strUserCodeFileName + "');\r\n");
            }
        }

        internal string ScriptFileName(string sKey = "", string sExt = "js")
        {
            // For ProjVar "MyApp", ScriptFileName("", "json") gives "myapp.json" and
            // ScriptFileName("x") gives "myapp_x.js"; the default arguments give the "myapp.js"
            // that RunCacheScript runs.
            return Project.ProjVar.ToLowerInvariant() + ((string.IsNullOrEmpty(sKey)) ? string.Empty : "_" + sKey) + "." + sExt;
        }
        #endregion

        //
        // Running functions in the script file
        //
        public string RunScriptFunction(string sName)
        {
            return string.Empty;
        }
        

        public void RunCacheScript()
        {
            // When no cache is open, a temporary one is created only to find the cache folder and
            // is released right away, so an open cache is never replaced.
            bool newCache = (Project.GenCache == null);
            if (newCache) {
                string templateName = common.GetFileNameWithoutExtension(Project.Template);
                Project.GenCache = new AGPCache(templateName);
            }

            string strScriptFile = common.ProperFolderName(Project.GenCache.CacheFolder) + ScriptFileName();
            if (newCache)
                Project.GenCache = null; // Close to free up all memory occupied by blocks

            // If the main script was never saved, nothing runs and no error is set.
            if (File.Exists(strScriptFile)) {
                string jsWorkingPath = common.GetInstallPath() + "\\node";
                string jsCmdPath = "node \"" + strScriptFile + "\"";
                AGPVars.STATUS.ExecuteSend(jsCmdPath, jsWorkingPath); // Start script generation
            }
        }



        private string ParseBatchParms(string commands) {
            // Each {...} token is replaced by the lambda's result; a token that matches no rule is
            // returned unchanged, braces included.
            return Regex.Replace(commands, @"{([^}]*)}", (m) => {
                string ret = m.Value;

                if (ret.Contains('.')) {
                    string[] specs = m.Groups[1].Value.Split('.');
                    // The object name is uppercased, so {proj.Name} also works, but GetProperty is
                    // case-sensitive. An unknown property leaves the token as it is, and segments
                    // after the second dot are ignored.
                    string objName = specs[0].Trim().ToUpperInvariant();
                    string propName = specs[1].Trim();

                    if (objName == "PROJ") {
                        PropertyInfo prop = Project.GetType().GetProperty(propName);
                        if (prop != null)
                            ret = Convert.ToString(prop.GetValue(Project, null));
                    }
                } else if (ret.ToLowerInvariant() == "{unalignapk}") {
                    // If no control is named @unalignapkpath, the token becomes an empty string.
                    // Otherwise the configured or default file name in that folder is used, unless
                    // an .apk whose name contains "release" but not "x86" is found first.
                    ret = string.Empty;

                    foreach (AGPControl control in Project.Controls) {
                        if (control.CtrlID.ToLowerInvariant() == "@unalignapkpath") {
                            string apkFolder = common.ProperFolderName(Project.Destination) + control.CtrlIFolder;
                            ret = GetCtrlIFiles("@unalignapkpath");
                            if (string.IsNullOrEmpty(ret))
                                ret = "android-release-unsigned.apk";
                            ret = common.ProperFolderName(apkFolder) + ret; // default

                            if (Directory.Exists(apkFolder))
                            {
                                DirectoryInfo dinfo = new DirectoryInfo(apkFolder);
                                FileInfo[] Files = dinfo.GetFiles();
                                foreach (FileInfo file in Files) {
                                    string fileext = common.GetFileExtension(file.Name);
                                    if (fileext.ToLowerInvariant() == "apk") {
                                        if (file.Name.Contains("release") && !file.Name.Contains("x86")) { // search 'release' first
                                            ret = common.ProperFolderName(apkFolder) + file.Name;
                                            break;
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    }

                } else if (ret.ToLowerInvariant() == "{alignapk}") {
                    // This is always the destination plus ProjVar with its case kept, e.g.
                    // "MyApp.apk", with no check on the file system.
                    ret = common.ProperFolderName(Project.Destination) + Project.ProjVar + ".apk"; // default
                } else if (ret.ToLowerInvariant() == "{androidbuildtoolspath}") {
                    // The result is the subfolder with the highest leading number. Given "23.0.3",
                    // "25.0.2" and "26.0.0", 26 wins. When two majors are equal, the first one
                    // listed is kept, because only a strictly greater number replaces it.
                    ret = string.Empty;
                    int max_ver = 0;

                    foreach (AGPControl control in Project.Controls) {
                        if (control.CtrlID.ToLowerInvariant() == "@androidbuildtoolspath") {
                            string buildFolder = control.CtrlIFolder;
                            // If the configured folder is missing, the same path under "Program
                            // Files" is tried instead of "Program Files (x86)".
                            if(!Directory.Exists(buildFolder))
                                buildFolder = buildFolder.Replace("Program Files (x86)", "Program Files"); // for x86/x64
                            if (Directory.Exists(buildFolder)) {
                                DirectoryInfo dinfo = new DirectoryInfo(buildFolder);
                                DirectoryInfo[] SubDirs = dinfo.GetDirectories();
                                foreach (DirectoryInfo subDir in SubDirs) {
                                    string[] verArr = subDir.Name.Split('.');
                                    try {
                                        int subVer = Convert.ToInt32(verArr[0]);
                                        // A subfolder whose name does not start with a number
                                        // throws in Convert.ToInt32, and the empty catch skips it.
                                        if (string.IsNullOrEmpty(ret) || subVer > max_ver) {
                                            ret = common.ProperFolderName(buildFolder) + common.ProperFolderName(subDir.Name);
                                            max_ver = subVer;
                                        }
                                    }
                                    catch {

                                    }
                                }
                            }
                            break;
                        }
                    }
                }

                return ret;
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the absolute path of the syscode copy in the cache folder, or, as a fallback, a
        /// path relative to the install folder. An empty string together with ProjErr means
        /// failure.
        /// </summary>
        private string LoadSyscodeFile(string sSyscodeFileName)
        {
            string strtargetSyscodeFile = common.ProperFolderName(Project.GenCache.CacheFolder) + sSyscodeFileName;
            // CreateSyscodeFile returns false without setting ProjErr when no syscode folder is
            // configured or the file is absent, and that case falls through to the fallback.
            if (CreateSyscodeFile(strtargetSyscodeFile, false))
                return strtargetSyscodeFile;
            else if (!string.IsNullOrEmpty(Project.ProjErr)) {
                return string.Empty;
            } else { // CreateSyscodeFile() failed because syscode folder not specified, use node module syscode's syscode.min.js
                // For product name "Foo" the fallback is "\node\node_modules\foo\foo.js". Clearing
                // SyscodeFileName makes the script preambles require the system module from the
                // install path.
                string rs = "\\node\\node_modules\\" + AGPVars.ProductName.ToLowerInvariant() + "\\" + AGPVars.ProductName.ToLowerInvariant() + ".js";
                if (File.Exists(common.GetInstallPath() + rs)) {
                    AGPVars.SyscodeFileName = string.Empty;
                    return rs;
                }
                else {
                    Project.ProjErr = "Load node module " + AGPVars.ProductName.ToLowerInvariant() + ".js failed. Please check.";
                    return string.Empty;
                }
            }
        }

        //
        // Create Syscode File
        // - syscode file is required to run some scripts
        //
        public bool CreateSyscodeFile(string SyscodeFile, bool IsBatch = true)
        {
            // Looks in the configured syscode folder for a file with the target's name and copies
            // it over the target. It returns false when the setting is empty or the file does not
            // exist.
            string strSyscodeFolder = common.LoadRegDefault("syscode");
            if (!string.IsNullOrEmpty(strSyscodeFolder)) {
                string strSyscodeMinFileName = common.GetFileName(SyscodeFile);
                strSyscodeMinFileName = common.ProperFolderName(strSyscodeFolder) + strSyscodeMinFileName;
                if (File.Exists(strSyscodeMinFileName)) {
                    File.Copy(strSyscodeMinFileName, SyscodeFile, true);
                    return true;
                }
            }
            return false;
        }       

        /// <summary>
        /// Turns template source into JavaScript that builds the output in ewOut. Content blocks
        /// become "ewOut += ...;", script blocks are copied as they are, and function blocks are
        /// appended as expressions.
        /// </summary>
        private string CreateSyscodeScript(string sSrc, bool bMultiLine, bool bIndent, string sFunc)
        {
            // Create script in the function to handle HTML content
            // Script only parse HTML tags and check for inserting javascript functions etc.
            string sFuncName = "ewOut";
            string sBlock = string.Empty;
            string sCodeScript = string.Empty;

            AGPParser tmpGenParser = new AGPParser();
            tmpGenParser.Parse(sSrc);
            // If the parser reports an error, the original source is returned unchanged and
            // ProjErr carries the reason.
            if (!string.IsNullOrEmpty(Project.ProjErr))
                return sSrc;

            var n = tmpGenParser.Count;
            for (int k = 1; k <= n; k++) {
                Application.DoEvents();

                // Blocks are numbered from 1 to Count, and setting BlockID selects the block whose
                // type, value and name are read next.
                tmpGenParser.BlockID = k;
                switch (tmpGenParser.BlockType) {
                    case AGPParser.AGBlockType.Content:
                        // Ansi string

                        sBlock = tmpGenParser.BlockValue;

                        // In single-line mode the CRLF pairs are removed before the content is
                        // quoted.
                        if (!bMultiLine)
                            sBlock = sBlock.Replace("\r\n", string.Empty);
                        string sVar = (bIndent) ? "ew_IndentWrk" : string.Empty;
                        if (!string.IsNullOrEmpty(sBlock)) {
                            // With bIndent, "ew_IndentWrk" is passed to ContentString; otherwise
                            // an empty variable name is passed.
                            sBlock = AGPVars.ContentString(sBlock, sVar);
                        }
                        if (!string.IsNullOrEmpty(sBlock)) {
                            // Content is emitted only when sFunc is non-empty, so with an empty
                            // sFunc only the script and function blocks reach the output.
                            if (!string.IsNullOrEmpty(sFunc)) {
                                sCodeScript = sCodeScript + sFuncName + " += " + sBlock + ";\r\n";
                            }
                        }
                        break;
                    case AGPParser.AGBlockType.Script:
                        sBlock = tmpGenParser.BlockValue;
                        sCodeScript = sCodeScript + sBlock + "\r\n";
                        break;
                    case AGPParser.AGBlockType.Function:
                        string func = tmpGenParser.BlockName;
                        sCodeScript = sCodeScript + sFuncName + " += " + func + ";\r\n";
                        break;
                }
            }

            return sCodeScript;

        }

    }
}
