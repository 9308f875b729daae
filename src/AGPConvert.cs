/*
 * Exports the rows of a table, view or custom query to a JSON array file, and copies or resizes
 * the media files those rows point to into output folders. TableSQL builds the query from the
 * table's field list, ordering and filter. ConvertTableToFile runs that query through the query
 * object held in ewsqlqry and writes one JSON object per record, each with a "__seq" counter. It
 * hands image-like columns to CreateImage, which finds the source file (through GetImageSource),
 * writes it into the list/view, media or other folder and returns the name stored in the JSON.
 * ClearFolders empties that same folder layout; TableIsEmpty and ConvertTableToFile each set, open
 * and, in a finally block, close the query object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Forms;

#region AGP convert class
namespace DORLERO
{
    internal class AGPConvert
    {
        /// <summary>
        /// Query object taken from AGPVars.EWSQLQUERY; GetFldValue reads columns from whatever row
        /// it is currently on, so it only works while ConvertTableToFile has it open.
        /// </summary>
        ewsqlx2.ewSQLQuery ewsqlqry = AGPVars.EWSQLQUERY;

        /// <summary>
        /// The first folder is not emptied itself; only its "list" and "view" subfolders are, which
        /// is where CreateImage writes thumbnails and view images. Every later folder in the list
        /// is emptied whole. For ["out", "media"], this clears out\list, out\view and media, but
        /// other files directly in out survive.
        /// </summary>
        internal void ClearFolders(List<string> Folders) //Clear image folders
        {
            int i = 0;
            foreach (string f in Folders)
            {
                i++;
                if (i == 1)
                {
                    string sFolder = common.ProperFolderName(f) + "list";
                    ClearFolder(sFolder);
                    sFolder = common.ProperFolderName(f) + "view";
                    ClearFolder(sFolder);
                } else
                {
                    ClearFolder(f);
                }
            }
        }

        /// <summary>
        /// Deletes the files first, then empties and removes each subfolder recursively, so the
        /// folder itself is kept. A folder that does not exist is silently skipped.
        /// </summary>
        private void ClearFolder(string Folder)
        {
            if (Directory.Exists(Folder))
            {
                DirectoryInfo di = new DirectoryInfo(Folder);
                foreach (FileInfo file in di.GetFiles())
                    file.Delete();
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    ClearFolder(dir.FullName);
                    dir.Delete(true);
                }
            }
        }

        /// <summary>
        /// An empty query (a table type TableSQL does not handle) counts as empty. If the query
        /// throws, the error text goes to ProjErr and the result stays true, so callers must check
        /// ProjErr to tell a failure from no rows.
        /// </summary>
        internal bool TableIsEmpty(AGPTable Tbl)
        {
            string sqry = TableSQL(Tbl);
            if (string.IsNullOrEmpty(sqry))
                return true;
            bool isEmpty = true;
            try
            {
                // Reset first so ProjErr afterwards reflects only this call.
                AGPVars.PROJ.ProjErr = string.Empty;
                //SQL
                ewsqlqry.SQL = sqry;
                ewsqlqry.Open();
                ewsqlqry.First();
                isEmpty = ewsqlqry.Eof;
            }
            catch (Exception ex)
            {
                AGPVars.PROJ.ProjErr = "Load SQL failed.\r\nSQL: " + sqry + "\r\nError message: " + ex.Message;
            }
            finally
            {
                ewsqlqry.Close();
            }
            return isEmpty;
        }

        /// <summary>
        /// TABLE and VIEW get a generated SELECT; CUSTOMVIEW uses its own SQL unchanged. Any other
        /// type returns an empty string, which both callers treat as nothing to export.
        /// </summary>
        private string TableSQL(AGPTable Tbl)
        {
            string sqS = AGPVars.PROJ.DB.DBQuoteS;
            string sqE = AGPVars.PROJ.DB.DBQuoteE;
            string sSQL = string.Empty;
            if (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW")
            {
                // With a schema, every column is selected; without one, only the supported fields
                // listed by SelectSQL are.
                if (!string.IsNullOrEmpty(Tbl.TblSchema))
                    sSQL = "SELECT * FROM " + AGPVars.QuotedName(Tbl.TblSchema, sqS, sqE) + "." + AGPVars.QuotedName(Tbl.TblName, sqS, sqE);
                else
                    sSQL = "SELECT " + SelectSQL(Tbl) + " FROM " + AGPVars.QuotedName(Tbl.TblName, sqS, sqE);
                string sql_OrderBy = string.Empty;
                int iOrderBy = 0;
                int iCnt = Tbl.FieldCount;
                // Builds ORDER BY by rank: for each rank i it scans all fields for FldOrderBy == i
                // and renumbers the matches to consecutive ranks, which changes the field
                // definitions. Example with three fields ranked 0, 3, 1: i = 1 picks the third
                // field (rank stays 1); i = 3 picks the second field, and since iOrderBy is 2 its
                // rank is rewritten to 2. Ranks of 0 or above FieldCount never enter the clause.
                for (int i = 1; i <= iCnt; i++)
                {
                    for (int j = 1; j <= iCnt; j++)
                    {
                        AGPField FldX = Tbl.FieldSeq(j);
                        if (FldX.FldOrderBy == i)
                        {
                            iOrderBy++;
                            if (iOrderBy != i)
                                FldX.FldOrderBy = iOrderBy;
                            if (!string.IsNullOrEmpty(sql_OrderBy))
                                sql_OrderBy += ", ";
                            sql_OrderBy += AGPVars.QuotedName(FldX.FldName, sqS, sqE);
                            // FldOrder is appended as-is after the name, so it must already hold a
                            // valid direction keyword or be empty.
                            if (!string.IsNullOrEmpty(FldX.FldOrder))
                                sql_OrderBy += " " + FldX.FldOrder;
                        }
                    }
                }
                // The filter is passed through AGPVars.doublequote before use and is left out when
                // that result is empty.
                string sFilter = AGPVars.doublequote(Tbl.TblFilter, 0);
                if (!string.IsNullOrEmpty(sFilter))
                    sSQL += " WHERE " + sFilter;
                // An explicit sort order wins; the title field is the fallback sort only when no
                // field has a rank.
                if (!string.IsNullOrEmpty(sql_OrderBy))
                    sSQL += " ORDER BY " + sql_OrderBy;
                else if (!string.IsNullOrEmpty(Tbl.TitleField))
                    sSQL += " ORDER BY " + AGPVars.QuotedName(Tbl.TitleField, sqS, sqE);
            }
            else if (Tbl.TblType == "CUSTOMVIEW")
            {
                sSQL = Tbl.TblCustomSQL;
            }
            return sSQL;
        }

        //SELECT string function
        internal string SelectSQL(AGPTable Tbl)
        {
            // Joins the quoted names of fields flagged FldSupport, in FieldSeq order. If no field
            // is supported it returns "*", so the SELECT is never left without columns.
            string sqS = AGPVars.PROJ.DB.DBQuoteS;
            string sqE = AGPVars.PROJ.DB.DBQuoteE;
            string sqry = string.Empty;

            // FieldCount + 1 with a strict < makes the loop cover positions 1 through FieldCount,
            // since FieldSeq is 1-based.
            int iCnt = Tbl.FieldCount + 1;
            for (int i = 1; i < iCnt; i++)
            {
                AGPField FldX = Tbl.FieldSeq(i);
                if (FldX.FldSupport)
                {
                    if (!string.IsNullOrEmpty(sqry))
                        sqry += ", ";
                    sqry += AGPVars.QuotedName(FldX.FldName, sqS, sqE);
                }
            }
            if (string.IsNullOrEmpty(sqry))
                sqry = "*";
            return sqry;
        }

        /// <summary>
        /// Returns false only when there is no query to run. Once the query starts, it returns true
        /// even when reading fails; the error is reported through STATUS instead.
        /// </summary>
        internal bool ConvertTableToFile(AGPTable Tbl, List<string> Folders, string sOutFn)
        {
            string sqry = TableSQL(Tbl);
            if (string.IsNullOrEmpty(sqry))
                return false;
            // Any previous output is removed first, so a failed run never leaves an older file in
            // place.
            if (File.Exists(sOutFn))
                File.Delete(sOutFn);

            List<string> details = new List<string>();

            int recCnt = 0;
            int fldCnt = 0;
            string sErr = string.Empty;

            object val;
            string fldName, fldParm, fldViewTag, fldFormat;
            int fldDataType;
            bool bIsBlobField, bIsImage;
            string fldVal, fldPath;

            try
            {
                //SQL
                ewsqlqry.SQL = sqry;
                ewsqlqry.Open();
                ewsqlqry.First();

                //Open Array [ "[\r\n"
                string sText = "[";
                details.Add(sText);
                // Synthetic key holding the 1-based record number, written before the real columns
                // of each record.
                string fieldname = "__seq";

                bool bReadEof = true;
                if (!ewsqlqry.Eof)
                {
                    // fldCnt is the index of the last column; it is used below to leave the
                    // trailing comma off the last property.
                    fldCnt = ewsqlqry.FieldCount - 1;
                    bReadEof = false;
                }
                while (!bReadEof)
                {
                    recCnt++;
                    //clause
                    if (recCnt == 1) sText = "{\r\n"; else if (recCnt > 1) sText = "},{\r\n";
                    details.Add(sText);
                    //ID
                    sText = JSONName(fieldname) + ": " + recCnt + ",\r\n";
                    details.Add(sText);

                    // Columns come from the query result, not from the table's field list. A
                    // column with no matching field definition keeps the empty parameter name,
                    // view tag, format and type 0 set just above.
                    for (int i = 0; i <= fldCnt; i++)
                    {
                        fldName = ewsqlqry.GetName(i);
                        fldParm = string.Empty;
                        fldViewTag = string.Empty;
                        fldFormat = string.Empty;
                        fldDataType = 0;
                        // fldParm, not the column name, becomes the JSON key.
                        GetFldProp(Tbl, i, fldName, ref fldParm, ref fldViewTag, ref fldFormat, ref fldDataType);
                        bIsBlobField = (fldDataType == (int)EW_DATATYPE.BLOB);
                        fldVal = string.Empty;

                        // Get the image
                        bIsImage = (bIsBlobField || (fldViewTag == "IMAGE") || (fldName == Tbl.ThumbnailField) || fldName == Tbl.ThumbnailListField);
                        if (bIsImage)
                        {
                            if (bIsBlobField) fldPath = string.Empty; else
                            {
                                //get upload path
                                fldPath = AGPVars.PROJ.UploadPath;
                                if (!string.IsNullOrEmpty(fldPath) && !fldPath.EndsWith(";")) fldPath += ";";
                                if (Tbl.FieldExist(fldName)) fldPath += Tbl.FieldItem(fldName).FldUploadPath;
                            }
                            fldVal = CreateImage(Tbl, fldName, fldParm, i, Folders, recCnt, bIsBlobField, fldPath);
                            // No file written or found gives a JSON null rather than an empty
                            // string.
                            if (string.IsNullOrEmpty(fldVal)) fldVal = "null"; else fldVal = "\"" + AGPVars.JsEscape(fldVal) + "\"";
                            sText = JSONName(fldParm) + ": " + fldVal;
                        }
                        else
                        {
                            val = GetFldValue(Tbl, fldName, recCnt, i);
                            sText = JSONName(fldParm) + ": " + JSONValue(val, fldDataType, fldFormat);
                        }

                        //comma
                        if (i < fldCnt) sText += ",";
                        sText += "\r\n";
                        details.Add(sText);                        
                    } //end for


                    ewsqlqry.Next();
                    bReadEof = ewsqlqry.Eof;
                } //end while

                // With no records, the output is just "[" followed by "]".
                if (recCnt == 0) sText = "]\r\n"; else sText = "}]\r\n";
                details.Add(sText);
            }
            catch (Exception ex)
            {
                // Exceptions stop reading but not output: whatever was collected so far is still
                // written, and the message is sent to STATUS afterwards.
                sErr = ex.Message;
            }
            finally
            {
                ewsqlqry.Close();
            }

            //output to json
            using (StreamWriter sw = new StreamWriter(sOutFn, false, System.Text.Encoding.UTF8))
            {
                // The whole document is written in one call as UTF-8, overwriting the file.
                sw.Write(string.Join("", details.ToArray()));
            }
            if (!string.IsNullOrEmpty(sErr)) AGPVars.STATUS.SendMessage("Table '" + Tbl.TblName + "': create json error - " + sErr + ".\r\n", true);                            
            return true;
        }

        /// <summary>
        /// A column that cannot be read becomes null and logs a warning, so one bad value does not
        /// end the export. JSONValue later writes that null as JSON null.
        /// </summary>
        private object GetFldValue(AGPTable Tbl, string FldName, int RecCnt, int idx)
        {
            object val = null;
            try
            {
                val = ewsqlqry.GetValue(idx);
            }
            catch
            {
                val = null;
                AGPVars.STATUS.SendMessage("Warning: Table '" + Tbl.TblName + "' Field '" + FldName + "': Get value failed for record " + RecCnt + ". Value reset to null.\r\n", false);
            }
            return val;
        }

        /// <summary>
        /// Looks up the field definition by column name. When none exists, the ref arguments keep
        /// the caller's defaults and false is returned; ConvertTableToFile ignores the return
        /// value.
        /// </summary>
        private bool GetFldProp(AGPTable Tbl, int idx, string FldName, 
                                ref string FldParm, ref string FldViewTag, ref string FldFormat, ref int FldDataType)
        {
            AGPField FldX = Tbl.FieldItem(FldName);
            if (FldX != null)
            {
                FldParm = FldX.FldParm;
                FldViewTag = FldX.FldViewTag;
                FldFormat = FldX.FldFormat;
                FldDataType = AGPVars.GetFieldType(FldX.FldType);
                return true;
            }
            else return false;
        }

        private string JSONName(string Name)
        {
            return "\"" + AGPVars.JsEscape(Name) + "\"";
        }

        /// <summary>
        /// Chooses the JSON form from the mapped field type. Null and DBNull come first, so no
        /// later branch sees them.
        /// </summary>
        private string JSONValue(object FldVal, int FldDataType, string FldFormat)
        {
            string sDate;
            if ((FldVal == null) || (FldVal == DBNull.Value) )
            {
                //append null
                return "null";
            }
            else if (FldDataType == (int)EW_DATATYPE.NUMBER)
            {
                //append number
                return Convert.ToString(FldVal, CultureInfo.InvariantCulture);
            }
            else if (FldDataType == (int)EW_DATATYPE.TIME)
            {
                //append time, for example "09:05:07"
                return "\"" + Convert.ToDateTime(FldVal).ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "\"";
            }
            else if (FldDataType == (int)EW_DATATYPE.DATE)
            {
                //append DateTime
                DateTime dt = Convert.ToDateTime(FldVal);
                // Built from the value's own components as yyyy-MM-ddTHH:mm:ss, with each part
                // zero-padded and a literal Z appended.
                sDate = common.ZeroPad(dt.Year, 4) + "-" + common.ZeroPad(dt.Month, 2) + "-" + common.ZeroPad(dt.Day, 2) + "T" +
                        common.ZeroPad(dt.Hour, 2) + ":" + common.ZeroPad(dt.Minute, 2) + ":" + common.ZeroPad(dt.Second, 2) + "Z";
                return "\"" + AGPVars.JsEscape(sDate) + "\"";
            }
            else if (FldDataType == (int)EW_DATATYPE.BOOLEAN)
            {
                //append boolean
                try
                {
                    // A value that cannot be converted to a boolean is written as false instead of
                    // stopping the export.
                    return Convert.ToBoolean(FldVal) ? "true" : "false";
                }
                catch
                { 
                    return "false";
                }
            }
            else
            {
                //append string
                return "\"" + AGPVars.JsEscape(Convert.ToString(FldVal)) + "\"";
            }
        }

        /// <summary>
        /// Folders[0] is the base for image list/view output, Folders[1] for media and Folders[2]
        /// for other files; missing entries stay empty strings. The result is the output file name,
        /// prefixed with the subfolder when there is one, or empty when no file was produced.
        /// </summary>
        private string CreateImage(AGPTable Tbl, string FldName, string FldParm, int idx, List<string> Folders,
                               int Seq, bool IsBlobField, string SrcFolder)
        {
            object val = null;
            string fldVal = string.Empty;
            string sFnX = string.Empty;
            string sFolder = string.Empty, sFileName = string.Empty;
            string subFolder = string.Empty, sFolderA = string.Empty, sFolderB = string.Empty;
            if (Folders.Count >= 1) sFolder = Folders.ElementAt(0);
            if (Folders.Count >= 2) sFolderA = Folders.ElementAt(1);
            if (Folders.Count >= 3) sFolderB = Folders.ElementAt(2);

            if (IsBlobField)
            {
                val = GetFldValue(Tbl, FldName, Seq, idx);
                if (val != null) fldVal = Convert.ToString(val);
                // BLOB output goes under the "b" subfolder of each target folder.
                subFolder = "b";
            }
            else
            {
                val = GetFldValue(Tbl, FldName, Seq, idx);
                if (val != null) fldVal = Convert.ToString(val);
                if (!string.IsNullOrEmpty(fldVal))
                {
                    sFnX = common.GetFileName(fldVal);
                    // The value is first tried as a full path; only if that file does not exist
                    // are the upload folders searched, which may also set subFolder.
                    if (!File.Exists(fldVal))
                    {
                        fldVal = GetImageSource(SrcFolder, fldVal, ref subFolder);
                        if (!File.Exists(fldVal))
                        {
                            AGPVars.STATUS.SendMessage("Media file not found: " + sFnX + "\r\n", true);
                            fldVal = string.Empty;
                            sFnX = string.Empty;
                        }
                    }
                }
            }
            //begin convert image
            if (!string.IsNullOrEmpty(fldVal))
            {
                // Forward slashes are converted so later file operations and name splitting see
                // backslash paths.
                fldVal = fldVal.Replace("/", "\\");
                string sSrcFile = fldVal;
                string sOutFile = string.Empty;

                sFnX = common.GetFileNameWithoutExtension(fldVal);
                string sExt = common.GetFileExtension(fldVal);
                // The base name is rewritten through strfieldName and the original extension is
                // re-added; the extension is handled without a leading dot.
                sFnX = AGPVars.strfieldName(sFnX, "") + "." + sExt;
                if (IsImageExt(sExt))
                {
                    //create thumbnail, list, view
                    string sFolderList = common.ProperFolderName(sFolder);
                    string sFolderThm = sFolderList + "list";
                    if (!string.IsNullOrEmpty(subFolder)) sFolderThm = common.ProperFolderName(sFolderThm) + subFolder;
                    common.ForceFolder(sFolderThm);
                    sOutFile = common.ProperFolderName(sFolderThm) + sFnX;                    
                    // Existing outputs are not regenerated, so a file referenced by many records
                    // is resized only once per run. Clearing the folders with ClearFolders is what
                    // forces regeneration.
                    if (!File.Exists(sOutFile)) AGPVars.ResizeAndCropImage(sSrcFile, sOutFile, AGPVars.PROJ.ThumbnailWidth.ToString(), AGPVars.PROJ.ThumbnailHeight.ToString(), false);

                    string sFolderView = sFolderList + "view";
                    if (!string.IsNullOrEmpty(subFolder)) sFolderView = common.ProperFolderName(sFolderView) + subFolder;
                    common.ForceFolder(sFolderView);
                    // The view image reuses the list image's file name, so one JSON value names
                    // both copies.
                    sFnX = common.GetFileName(sOutFile);
                    sOutFile = common.ProperFolderName(sFolderView) + sFnX;
                    if (!File.Exists(sOutFile)) AGPVars.ResizeImage(sSrcFile, sOutFile, AGPVars.PROJ.ThumbnailWidthView.ToString(), AGPVars.PROJ.ThumbnailHeightView.ToString(), IsBlobField);
                }
                else if (IsMediaExt(sExt))
                {
                    //copy mp3, wav, mp4, webm
                    string sFolderList = common.ProperFolderName(sFolderA);
                    if (!string.IsNullOrEmpty(subFolder)) sFolderList += common.ProperFolderName(subFolder);
                    common.ForceFolder(sFolderList);
                    sOutFile = sFolderList + sFnX;
                    // Media and other files are copied unchanged; an existing copy is kept, so
                    // only the first of two sources with the same name is copied.
                    if (!File.Exists(sOutFile)) File.Copy(sSrcFile, sOutFile, true);
                }
                else
                {
                    //copy others
                    string sFolderList = common.ProperFolderName(sFolderB);
                    if (!string.IsNullOrEmpty(subFolder)) sFolderList += common.ProperFolderName(subFolder);
                    common.ForceFolder(sFolderList);
                    sOutFile = sFolderList + sFnX;
                    if (!File.Exists(sOutFile)) File.Copy(sSrcFile, sOutFile, true);
                }
                sFnX = common.GetFileName(sOutFile);
            }
            // Example: a file found in the second upload folder gives subFolder "2" and the JSON
            // value "2/photo.jpg", with a forward slash regardless of the path style used above.
            if (!string.IsNullOrEmpty(subFolder) && !string.IsNullOrEmpty(sFnX)) sFnX = subFolder + "/" + sFnX;

            return sFnX;
        }

        /// <summary>
        /// Empty entries are skipped and not counted, so the subfolder number is the position among
        /// non-empty folders. For "C:\a;;C:\b", a hit in C:\b gives "2"; a hit in the first folder
        /// leaves it empty. This keeps same-named files from different folders apart.
        /// </summary>
        private string GetImageSource(string sFolderList, string sImageSrc, ref string sImageSubFolder)
        {
            string[] sFolders = sFolderList.Split(';');
            int i = 0;
            sImageSubFolder = "";
            foreach (string sFolder in sFolders)
            {
                if (!string.IsNullOrEmpty(sFolder))
                {
                    i++;
                    string tempFn = common.ProperFolderName(sFolder) + sImageSrc;
                    if (File.Exists(tempFn))
                    {
                        if (i > 1) sImageSubFolder = i.ToString();
                        return tempFn;
                    }
                }
            }
            return string.Empty;
        }

        private string GetUniqueFileName(string sFile)
        {
            string sFilePath = common.GetFilePath(sFile);
            string sFilenameNoExt = common.GetFileNameWithoutExtension(sFile);
            string sExt = common.GetFileExtension(sFile);
            string sNewFile = sFile;
            int i = 1;
            while (File.Exists(sNewFile))
            {
                sNewFile = common.ProperFolderName(sFilePath) + sFilenameNoExt + "_" + i + "." + sExt;
                i++;
            }
            return sNewFile;
        }

        /// <summary>
        /// The check ignores case and expects the extension without its dot; these five extensions
        /// get resized copies.
        /// </summary>
        private bool IsImageExt(string Ext)
        {
            if (Ext.ToLowerInvariant() == "png")
                return true;
            else if (Ext.ToLowerInvariant() == "jpg")
                return true;
            else if (Ext.ToLowerInvariant() == "jpeg")
                return true;
            else if (Ext.ToLowerInvariant() == "gif")
                return true;
            else if (Ext.ToLowerInvariant() == "bmp")
                return true;
            else return false;
        }

        /// <summary>
        /// These four extensions are copied into the media folder; any other extension goes to the
        /// third folder.
        /// </summary>
        private bool IsMediaExt(string Ext)
        {
            if (Ext.ToLowerInvariant() == "mp3")
                return true;
            else if (Ext.ToLowerInvariant() == "wav")
                return true;
            else if (Ext.ToLowerInvariant() == "mp4")
                return true;
            else if (Ext.ToLowerInvariant() == "webm")
                return true;
            else return false;
        }
    }
}

#endregion
