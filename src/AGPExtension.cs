using System.Xml.Serialization;

namespace DORLERO
{
    /// <summary>
    /// An extension of the template: a zip (Template) in Folder whose control.xml adds controls.
    /// </summary>
    public class AGPExtension
    {
        [XmlAttribute] public string Name { get; set; } = string.Empty;
        [XmlAttribute] public bool Enabled { get; set; }
        [XmlAttribute] public string Template { get; set; } = string.Empty;
        [XmlAttribute] public string Folder { get; set; } = string.Empty;
    }
}
