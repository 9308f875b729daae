/*
 * Describes one table-like object of the project: its stored attributes, its field list and its
 * state for a run, with lookups of fields by position or by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DORLERO
{
    /// <summary>
    /// A table, view, custom view, link table or report of the project, with its fields and its
    /// generation list.
    /// </summary>
    public class AGPTable
    {
        #region stored
        [XmlAttribute] public string TblName { get; set; } = string.Empty;
        [XmlAttribute] public string TblVar { get; set; } = string.Empty;
        // TABLE, VIEW, CUSTOMVIEW, LINKTABLE or REPORT
        [XmlAttribute] public string TblType { get; set; } = "TABLE";
        [XmlAttribute] public bool TblGen { get; set; }
        /// <summary>
        /// Sets the position in generation and menu order, and CheckMasterDetailSequence rewrites
        /// it as 1..n.
        /// </summary>
        [XmlAttribute] public int TblSeq { get; set; }
        [XmlAttribute] public string TblSchema { get; set; } = string.Empty;
        [XmlAttribute] public string TblFilter { get; set; } = string.Empty;
        [XmlAttribute] public string TblCustomSQL { get; set; } = string.Empty;
        [XmlAttribute] public string TblReportType { get; set; } = string.Empty;
        [XmlAttribute] public string TblSysGenUnits { get; set; } = string.Empty;
        [XmlAttribute] public bool TblRemoteData { get; set; }
        /// <summary>
        /// Holds the TblName of the master table; CheckMasterDetailSequence clears it when that
        /// table is missing or not generated.
        /// </summary>
        [XmlAttribute] public string TblMasterTable { get; set; } = string.Empty;
        [XmlAttribute] public string TitleField { get; set; } = string.Empty;
        [XmlAttribute] public string ThumbnailField { get; set; } = string.Empty;
        [XmlAttribute] public string ThumbnailListField { get; set; } = string.Empty;
        public AGPControlList ControlList { get; set; } = new AGPControlList();
        /// <summary>
        /// The list is stored as repeated Field elements and named Fields in the JSON.
        /// </summary>
        [XmlElement("Field"), JsonProperty("Fields")]
        public List<AGPField> _Fields { get; set; } = new List<AGPField>();
        #endregion

        #region run state
        [XmlIgnore, JsonIgnore] public bool TblLoaded { get; set; }
        [XmlIgnore, JsonIgnore] public string TblError { get; set; } = string.Empty;
        [XmlIgnore, JsonIgnore] public string TblCustomError { get; set; } = string.Empty;
        [XmlIgnore, JsonIgnore] public AGPField CurrentField { get; private set; }
        #endregion

        #region fields
        [XmlIgnore, JsonIgnore]
        public int FieldCount { get { return _Fields.Count; } }

        // The i-th field by FldSeq, 1-based
        public AGPField FieldSeq(int i)
        {
            // Sorts on every call and keeps ties in list order; an index outside 1..FieldCount
            // throws ArgumentOutOfRangeException.
            return _Fields.OrderBy(f => f.FldSeq).ElementAt(i - 1);
        }

        public void SetFieldSeq(int i)
        {
            // CurrentField keeps this value until the next call, and only this method writes it.
            CurrentField = FieldSeq(i);
        }

        public bool FieldExist(string name)
        {
            return FieldItem(name) != null;
        }

        // Null when absent
        public AGPField FieldItem(string name)
        {
            // Matches names exactly and case-sensitively; with duplicate names the first in list
            // order wins.
            return _Fields.FirstOrDefault(f => f.FldName == name);
        }
        #endregion
    }
}
