/*
 * Holds one table field's names, type number, sequence, display and ordering settings, serialized
 * as XML attributes. LoadTableVariables fills FldParm and FldVar when they are blank, and SortSeq
 * renumbers FldSeq.
 */
using System.Xml.Serialization;

namespace DORLERO
{
    /// <summary>
    /// A field of a table. FldType holds the ADO DataTypeEnum number of the column.
    /// </summary>
    public class AGPField
    {
        [XmlAttribute] public string FldName { get; set; } = string.Empty;
        [XmlAttribute] public string FldVar { get; set; } = string.Empty;
        [XmlAttribute] public string FldParm { get; set; } = string.Empty;
        [XmlAttribute] public int FldType { get; set; }
        [XmlAttribute] public int FldSeq { get; set; }
        [XmlAttribute] public string FldViewTag { get; set; } = string.Empty;
        [XmlAttribute] public string FldFormat { get; set; } = string.Empty;
        [XmlAttribute] public int FldOrderBy { get; set; }
        [XmlAttribute] public string FldOrder { get; set; } = string.Empty;
        /// <summary>
        /// Starts true, unlike the other flags. CheckCond can read bool properties such as this one
        /// and FldGenerate when a control's CtrlCond names them.
        /// </summary>
        [XmlAttribute] public bool FldSupport { get; set; } = true;
        [XmlAttribute] public bool FldGenerate { get; set; }
        [XmlAttribute] public string FldUploadPath { get; set; } = string.Empty;
    }
}
