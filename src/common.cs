/*
 * These are static helpers shared by the generator. They split path strings on either separator
 * and read per-user registry settings. Git and template folder lookups are built on both, together
 * with the loaded project in AGPVars.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DORLERO
{
    /// <summary>
    /// Path and file name helpers (both "\" and "/" split names), the settings kept in the
    /// registry under HKCU\Software\AGP\{General,Project}, and the install, Git and template
    /// folders.
    /// </summary>
    public static class common
    {
        public const string reg_Section_Settings_General = "General";
        public const string reg_Section_Settings_Project = "Project";

        #region paths
        public static string ProperFolderName(string f)
        {
            if (string.IsNullOrEmpty(f)) return string.Empty;
            // Empty input stays empty instead of becoming a bare separator. An existing trailing
            // "/" or "\" is kept. For example, "C:\a" becomes "C:\a\".
            return (f.EndsWith("/") || f.EndsWith("\\")) ? f : f + Path.DirectorySeparatorChar;
        }

        public static void ForceFolder(string path)
        {
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        public static string GetFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // With no separator, LastIndexOfAny gives -1, so the whole string is returned. For
            // example, "a/b\c.txt" gives "c.txt".
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            string name = GetFileName(path);
            int pos = name.LastIndexOf(".");
            // Because of pos > 0, a name that starts with its only dot, such as ".gitignore", is
            // kept whole. "a.b.c" gives "a.b".
            return (pos > 0) ? name.Substring(0, pos) : name;
        }

        // Extension without the dot
        public static string GetFileExtension(string path)
        {
            string name = GetFileName(path);
            int pos = name.LastIndexOf(".");
            // Unlike the method above, a leading dot counts here, so ".gitignore" gives
            // "gitignore". "a.tar.gz" gives "gz", and a name with no dot gives empty.
            return (pos >= 0) ? name.Substring(pos + 1) : string.Empty;
        }

        // Folder part
        public static string GetFilePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int pos = path.LastIndexOfAny(new char[] { '\\', '/' });
            // The trailing separator is dropped, so "a/b/c.txt" gives "a/b". A bare file name
            // gives empty.
            return (pos >= 0) ? path.Substring(0, pos) : string.Empty;
        }

        public static string ZeroPad(int n, int width)
        {
            // For example, (7, 3) gives "007". A number wider than width is not cut, so (1234, 3)
            // gives "1234".
            return n.ToString().PadLeft(width, '0');
        }

        public static string LoadPathName(string path, string name)
        {
            return ProperFolderName(path) + name;
        }

        public static string GetInstallPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }
        #endregion

        #region settings
        public static string LoadRegValue(string root, string section, string name)
        {
            // Any root other than "HKLM" reads HKEY_CURRENT_USER. A missing key or value gives an
            // empty string, and any other value is returned through ToString.
            RegistryKey hive = (root == "HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey key = hive.OpenSubKey("Software\\" + AGPVars.ProductName + "\\" + section))
            {
                object value = (key == null) ? null : key.GetValue(name);
                return (value == null) ? string.Empty : value.ToString();
            }
        }

        // The General value, else the program's default
        public static string LoadRegDefault(string name)
        {
            string value = LoadRegValue("HKCU", reg_Section_Settings_General, name);
            // Only LanguageFolder has a fallback, the "languages" folder under the install folder.
            // Other unset names stay empty.
            if (string.IsNullOrEmpty(value) && name == "LanguageFolder")
                value = Path.Combine(GetInstallPath(), "languages");
            return value;
        }

        public static string GetGitPath()
        {
            return LoadRegValue("HKCU", reg_Section_Settings_General, "GitPath");
        }

        // GitPath is set and its Template folder holds a folder named like the template file
        public static bool UseGitSource()
        {
            string gitpath = GetGitPath();
            // This is false while no project is loaded, so it is safe to call before
            // AGPProject.Load.
            if (string.IsNullOrEmpty(gitpath) || AGPVars.PROJ == null) return false;
            // For example, GitPath "C:\g" with template "template.zip" checks for the folder
            // "C:\g\Template\template".
            return Directory.Exists(ProperFolderName(LoadPathName(gitpath, "Template")) + GetFileNameWithoutExtension(AGPVars.PROJ.Template));
        }

        // The template folder, or the named extension's folder
        public static string GetCurrentTemplateFolder(string ext)
        {
            // A null or empty ext selects the main template folder. Otherwise a separator is
            // ensured between ExtensionRootFolder and ext.
            if (string.IsNullOrEmpty(ext)) return AGPVars.TemplateFolder;
            return ProperFolderName(AGPVars.ExtensionRootFolder) + ext;
        }
        #endregion
    }
}
