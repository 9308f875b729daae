using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DORLERO
{
    /// <summary>
    /// The project's database: its settings (AGPDatabase_base) and its tables, with the current
    /// table that CheckCond reads.
    /// </summary>
    [Serializable]
    public class AGPDatabase : AGPDatabase_base
    {
        [XmlElement("Table"), JsonProperty("Tables")]
        public List<AGPTable> _Tables { get; set; } = new List<AGPTable>();

        [XmlIgnore, JsonIgnore]
        public AGPTable CurrentTable { get; private set; }

        [XmlIgnore, JsonIgnore]
        public int TableCount { get { return _Tables.Count; } }

        // The i-th table by TblSeq, 1-based
        public AGPTable TableSeq(int i)
        {
            return _Tables.OrderBy(t => t.TblSeq).ElementAt(i - 1);
        }

        public void SetTableSeq(int i)
        {
            CurrentTable = TableSeq(i);
        }

        public void SetTableItem(string name)
        {
            CurrentTable = _Tables.FirstOrDefault(t => t.TblName == name);
        }
    }
}
