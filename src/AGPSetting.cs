using System.Xml.Serialization;

namespace DORLERO
{
    /// <summary>
    /// A project setting (PROJ.AppSettings).
    /// </summary>
    public class AGPSetting
    {
        [XmlAttribute] public string Name { get; set; } = string.Empty;
        [XmlAttribute] public string Value { get; set; } = string.Empty;
    }
}
