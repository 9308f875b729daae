/*
 * Holds the settings for one database connection in a form that can be serialized. Each property
 * stores into a private field, turns null into an empty string and sets AGPVars.IsDirty, so every
 * assignment, including one made while loading, marks the project as changed. XmlAttribute names
 * give the stored form, while the XmlIgnore/JsonIgnore members are values derived at runtime. The
 * DBName setter also derives DBVar, and the quote strings DBQuoteS and DBQuoteE are what
 * AGPConvert wraps identifiers in. AGPLinkDatabase inherits everything unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Newtonsoft.Json;

using System.Data.OleDb;

#region AGP database class
namespace DORLERO
{
    /// <summary>
    /// Base for both connection types; its property setters define the rules that AGPLinkDatabase
    /// also follows.
    /// </summary>
    [System.Serializable]
    public class AGPDatabase_base
    {
        #region private var
        /// <summary>
        /// Runtime-only flag: excluded from JSON and XML, hidden from COM, and, unlike the other
        /// properties, its setter does not set IsDirty.
        /// </summary>
        private bool _DBLoadSchema = false;
        private string _DBID = string.Empty;
        private string _DBName = string.Empty;
        private string _DBType = string.Empty;
        private string _DBPath = string.Empty;
        private bool _DBUseServerMapPath = false;
        private string _DBPhyPath = string.Empty;
        private string _DBSID = string.Empty;
        private string _DBConnectionMethod = string.Empty;
        private string _DBURL = string.Empty;
        private string _DBHost = string.Empty;
        private string _DBPort = string.Empty;
        private string _DBEncoding = string.Empty;       
        private string _DBUID = string.Empty;
        private string _DBPwd = string.Empty;

        private string _DBQuoteS = string.Empty;
        private string _DBQuoteE = string.Empty;
        private string _DBConnstr = string.Empty;
        private string _DBADOVer = string.Empty;
        private string _DBDBMSName = string.Empty;
        private string _DBDBMSVer = string.Empty;
        private string _DBOLEDBVer = string.Empty;
        private string _DBProviderName = string.Empty;
        private string _DBProviderVer = string.Empty;
        private string _DBSchema = string.Empty;
        #endregion

        [ComVisible(false), Newtonsoft.Json.JsonIgnore, XmlIgnore]
        public bool DBLoadSchema  { get { return _DBLoadSchema; } set { _DBLoadSchema = value; } }
        /// <summary>
        /// Sequence number assigned at runtime and never written out.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, XmlIgnore]
        public int DBSeq { get; set; }      //internal, calculated, not stored

        [XmlAttribute("DBID")]
        public string DBID { get { return _DBID; } set { AGPVars.IsDirty = true; _DBID = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        /// <summary>
        /// Setting the name recomputes DBVar: everything after the last dot is removed and the rest
        /// goes through strfieldName. For example, "sales.mdb" gives "sales" and "a.b.mdb" gives
        /// "a.b"; a name with no dot is used whole.
        /// </summary>
        [XmlAttribute("DBName")]
        public string DBName { get { return _DBName; } set { AGPVars.IsDirty = true; _DBName = (string.IsNullOrEmpty(value))? string.Empty : value;
                                                             DBVar = (!string.IsNullOrEmpty(_DBName) && _DBName.LastIndexOf(".") >= 0)? _DBName.Remove(_DBName.LastIndexOf(".")): _DBName;
                                                             DBVar = AGPVars.strfieldName(DBVar, String.Empty);
        } }

        /// <summary>
        /// Alias for DBID; assigning Key goes through the DBID setter, so it also sets IsDirty.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, XmlIgnore]
        public string Key { get { return DBID; } set { DBID = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        /// <summary>
        /// Left out of XML but not marked JsonIgnore, so JSON output includes it; on load the
        /// DBName setter recomputes it anyway.
        /// </summary>
        [XmlIgnore]
        public string DBVar { get; set; }    //internal, calculated, not stored

        [XmlAttribute("DBType")]
        public string DBType { get { return _DBType; } set { AGPVars.IsDirty = true; _DBType = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBPath")]
        public string DBPath { get { return _DBPath; } set { AGPVars.IsDirty = true; _DBPath = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        /// <summary>
        /// Stored in XML through DBUseServerMapPath_Serialized rather than directly.
        /// </summary>
        [XmlIgnore]
        public bool DBUseServerMapPath { get { return _DBUseServerMapPath; } set { AGPVars.IsDirty = true; _DBUseServerMapPath = value; } }
        /// <summary>
        /// Writes "1" or "0"; on load only "1" reads as true, and any other text, including an
        /// empty one, gives false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [XmlAttribute("DBUseServerMapPath")]
        public string DBUseServerMapPath_Serialized { get { return (DBUseServerMapPath) ? "1" : "0"; } set { DBUseServerMapPath = (value == "1"); } }
        [XmlAttribute("DBPhyPath")]
        public string DBPhyPath { get { return _DBPhyPath; } set { AGPVars.IsDirty = true; _DBPhyPath = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBSID")]
        public string DBSID { get { return _DBSID; } set { AGPVars.IsDirty = true; _DBSID = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBConnectionMethod")]
        public string DBConnectionMethod { get { return _DBConnectionMethod; } set { AGPVars.IsDirty = true; _DBConnectionMethod = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBURL")]
        public string DBURL { get { return _DBURL; } set { AGPVars.IsDirty = true; _DBURL = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBHost")]
        public string DBHost { get { return _DBHost; } set { AGPVars.IsDirty = true; _DBHost = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBPort")]
        public string DBPort { get { return _DBPort; } set { AGPVars.IsDirty = true; _DBPort = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBEncoding")]
        public string DBEncoding { get { return _DBEncoding; } set { AGPVars.IsDirty = true; _DBEncoding = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBUID")]
        public string DBUID { get { return _DBUID; } set { AGPVars.IsDirty = true; _DBUID = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBPwd")]
        public string DBPwd { get { return _DBPwd; } set { AGPVars.IsDirty = true; _DBPwd = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        /// <summary>
        /// Opening and closing quote strings placed around table, schema and field names when
        /// AGPConvert builds SQL.
        /// </summary>
        [XmlAttribute("DBQuoteS")]
        public string DBQuoteS { get { return _DBQuoteS; } set { AGPVars.IsDirty = true; _DBQuoteS = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBQuoteE")]
        public string DBQuoteE { get { return _DBQuoteE; } set { AGPVars.IsDirty = true; _DBQuoteE = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        [XmlAttribute("DBConnstr")]
        public string DBConnstr { get { return _DBConnstr; } set { AGPVars.IsDirty = true; _DBConnstr = (string.IsNullOrEmpty(value))? string.Empty : value; } }

        //MDAC, DBMS and OLEDB driver names
        [XmlAttribute("DBADOVer")]
        public string DBADOVer { get { return _DBADOVer; } set { AGPVars.IsDirty = true; _DBADOVer = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBDBMSName")]
        public string DBDBMSName { get { return _DBDBMSName; } set { AGPVars.IsDirty = true; _DBDBMSName = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBDBMSVer")]
        public string DBDBMSVer { get { return _DBDBMSVer; } set { AGPVars.IsDirty = true; _DBDBMSVer = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBOLEDBVer")]
        public string DBOLEDBVer { get { return _DBOLEDBVer; } set { AGPVars.IsDirty = true; _DBOLEDBVer = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBProviderName")]
        public string DBProviderName { get { return _DBProviderName; } set { AGPVars.IsDirty = true; _DBProviderName = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBProviderVer")]
        public string DBProviderVer { get { return _DBProviderVer; } set { AGPVars.IsDirty = true; _DBProviderVer = (string.IsNullOrEmpty(value))? string.Empty : value; } }
        [XmlAttribute("DBSchema")]
        public string DBSchema { get { return _DBSchema; } set { AGPVars.IsDirty = true; _DBSchema = (string.IsNullOrEmpty(value))? string.Empty : value; } }
    }


    //link db class
    [Serializable]
    public class AGPLinkDatabase : AGPDatabase_base
    {
    }
}
#endregion
