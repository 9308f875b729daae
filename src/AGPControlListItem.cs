using System.Xml.Serialization;

namespace DORLERO
{
    /// <summary>
    /// A unit of a generation list: its output file (ItemDest) and whether it is generated.
    /// </summary>
    public class AGPControlListItem
    {
        [XmlAttribute] public string ItemID { get; set; } = string.Empty;
        [XmlAttribute] public string ItemName { get; set; } = string.Empty;
        [XmlAttribute] public bool ItemGen { get; set; }
        [XmlAttribute] public string ItemDest { get; set; } = string.Empty;
        [XmlAttribute] public string ItemRemark { get; set; } = string.Empty;
    }
}
