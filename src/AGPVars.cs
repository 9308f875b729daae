/*
 * Holds shared static state and helpers. The open project, the status window and the query object
 * are public static fields that other classes read and write directly, so AGPVars.PROJ must be
 * assigned before AGPParser.Parse can report an error through it. The text helpers turn template
 * text and names into JavaScript string literals and identifiers, GetFieldType maps ADO type codes
 * to EW_DATATYPE, and the image helpers write scaled copies of image files.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;

namespace DORLERO
{
    /// <summary>
    /// Program-wide state (the open project, the status window, the shared query object), the
    /// product's names and folders, the run state of a generation, and the text and image helpers
    /// that the generator and the converter share.
    /// </summary>
    public static class AGPVars
    {
        #region globals
        public static AGPProject PROJ;
        public static AGPStatus STATUS;
        public static ewsqlx2.ewSQLQuery EWSQLQUERY;
        /// <summary>
        /// Cleared by AGPProject.Load and AGPProject.Save.
        /// </summary>
        public static bool IsDirty = false;
        #endregion

        #region product
        public const string ProductName = "AGP";
        public static string ProductDispName = "AGP App Generator";
        /// <summary>
        /// Read once from the running assembly's version by the static initializer.
        /// </summary>
        public static string ProductFullVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string TemplateVersion = "1.0"; // oldest template version accepted
        public static string SystemObjectName = "ewSys";
        #endregion

        #region folders
        /// <summary>
        /// Sits under the user's roaming application-data folder, in a subfolder named after
        /// ProductName.
        /// </summary>
        public static string RootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);
        public static string TemplateRootFolder = string.Empty;
        public static string ExtensionRootFolder = string.Empty;
        public static string TemplateFolder = string.Empty;
        public static string LanguageFolder = string.Empty;
        public static string SyscodeFileName = string.Empty;
        public static string SyscodeFile = string.Empty;
        #endregion

        #region run state
        public static bool p_bKeep = false;
        public static bool p_UserKeep = false;
        public static string p_sOverwriteAll = string.Empty;
        public static bool GenAllFiles = false;
        public static int gen_count = 0;
        public static int gen_count_all = 0;
        #endregion

        #region text
        // A path inside a single-quoted JS string
        public static string JsEncode(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Backslashes become forward slashes, then single quotes are escaped, so C:\dir\it's
            // gives C:/dir/it\'s.
            return s.Replace("\\", "/").Replace("'", "\\'");
        }

        // Text inside a double-quoted JS string
        public static string JsEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Backslashes are escaped first so that the backslashes added for quotes, CR, LF and
            // tab are not doubled again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        // Literal template text as a JS string expression. With sVar, every line after a line
        // break starts with sVar, e.g. "a\n" + ew_IndentWrk + "b".
        public static string ContentString(string s, string sVar)
        {
            // Without sVar the whole text is one literal. With sVar X, a\nb\n gives "a\n" + X +
            // "b\n", because the empty piece after the final newline adds nothing, and an empty s
            // still gives "".
            if (string.IsNullOrEmpty(sVar)) return "\"" + JsEscape(s) + "\"";
            string[] lines = s.Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = (i < lines.Length - 1) ? lines[i] + "\n" : lines[i];
                if (i > 0 && line.Length > 0) sb.Append(" + " + sVar + " + ");
                if (i == 0 || line.Length > 0) sb.Append("\"" + JsEscape(line) + "\"");
            }
            return sb.ToString();
        }

        public static string QuotedName(string name, string qs, string qe)
        {
            return qs + name + qe;
        }

        // Trimmed, one pair of enclosing double quotes removed, "" made "
        public static string doublequote(string s, int mode)
        {
            // Example: a value whose trimmed form is "say ""hi""" with its outer quotes gives say
            // "hi"; a value with a quote at only one end keeps that quote.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            s = s.Trim();
            if (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
                s = s.Substring(1, s.Length - 2);
            return s.Replace("\"\"", "\"");
        }

        // Every character other than a letter, digit or _ becomes _; a leading digit gets prefix
        public static string strfieldName(string s, string prefix)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // char.IsLetterOrDigit accepts any Unicode letter, so accented letters are kept; "1st
            // name" with prefix x gives x1st_name.
            foreach (char c in s)
                sb.Append((char.IsLetterOrDigit(c) || c == '_') ? c : '_');
            string r = sb.ToString();
            if (char.IsDigit(r[0])) r = prefix + r;
            return r;
        }

        // ADO DataTypeEnum number to EW_DATATYPE
        public static int GetFieldType(int adoType)
        {
            // ADO DataTypeEnum codes are grouped into categories, and any code not listed here
            // maps to OTHER.
            switch (adoType)
            {
                case 2: case 3: case 4: case 5: case 6: case 14: case 16: case 17: case 18: case 19:
                case 20: case 21: case 131: case 139:
                    return (int)EW_DATATYPE.NUMBER;
                case 7: case 133: case 135:
                    return (int)EW_DATATYPE.DATE;
                case 134:
                    return (int)EW_DATATYPE.TIME;
                case 11:
                    return (int)EW_DATATYPE.BOOLEAN;
                case 128: case 204: case 205:
                    return (int)EW_DATATYPE.BLOB;
                case 8: case 129: case 130: case 200: case 201: case 202: case 203:
                    return (int)EW_DATATYPE.STRING;
                default:
                    return (int)EW_DATATYPE.OTHER;
            }
        }
        #endregion

        #region image
        // Scaled to cover w x h, centre cropped
        public static void ResizeAndCropImage(string src, string dst, string w, string h, bool deleteSrc)
        {
            // Width and height arrive as strings, and Convert.ToInt32 throws FormatException on
            // text that is not an integer.
            SaveResized(src, dst, Convert.ToInt32(w), Convert.ToInt32(h), true, deleteSrc);
        }

        // Scaled to fit inside w x h, aspect kept
        public static void ResizeImage(string src, string dst, string w, string h, bool deleteSrc)
        {
            SaveResized(src, dst, Convert.ToInt32(w), Convert.ToInt32(h), false, deleteSrc);
        }

        private static void SaveResized(string src, string dst, int w, int h, bool crop, bool deleteSrc)
        {
            src = LocalPath(src);
            dst = LocalPath(dst);
            using (Image img = Image.FromFile(src))
            {
                // Cover uses the larger ratio and fit the smaller. For 800 x 600 into 100 x 100,
                // cover scales by 1/6 to 133 x 100 and draws at x = -16 on a 100 x 100 bitmap,
                // cropping both sides; fit scales by 1/8 to 100 x 75 and makes the bitmap that
                // size, drawn at 0, 0.
                double scale = crop ? Math.Max((double)w / img.Width, (double)h / img.Height) : Math.Min((double)w / img.Width, (double)h / img.Height);
                // Each drawn side is at least one pixel, so extreme ratios never produce a
                // zero-sized image.
                int sw = Math.Max(1, (int)Math.Round(img.Width * scale)), sh = Math.Max(1, (int)Math.Round(img.Height * scale));
                int bw = crop ? w : sw, bh = crop ? h : sh;
                using (Bitmap bmp = new Bitmap(bw, bh))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, (bw - sw) / 2, (bh - sh) / 2, sw, sh);
                    }
                    bmp.Save(dst, ImageFormatOf(dst));
                }
            }
            // The source is deleted only after the using block has released the image, because
            // Image.FromFile keeps the file open while the image exists.
            if (deleteSrc) File.Delete(src);
        }

        private static ImageFormat ImageFormatOf(string file)
        {
            // Any extension not listed here is saved as PNG.
            switch (common.GetFileExtension(file).ToLowerInvariant())
            {
                case "jpg": case "jpeg": return ImageFormat.Jpeg;
                case "gif": return ImageFormat.Gif;
                case "bmp": return ImageFormat.Bmp;
                default: return ImageFormat.Png;
            }
        }

        // System.Drawing does not map "\" to "/" under Mono
        private static string LocalPath(string path)
        {
            return (Path.DirectorySeparatorChar == '/') ? path.Replace('\\', '/') : path;
        }
        #endregion
    }
}
