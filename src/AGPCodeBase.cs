using System.Collections.Generic;
using System.Xml;

namespace DORLERO
{
    /// <summary>
    /// The named code snippets of the codebase file (root "codebase", "code name=" elements),
    /// written to the project JSON as CodeBase.
    /// </summary>
    public class AGPCodeBase : Dictionary<string, string>
    {
        public void Load(string file)
        {
            Clear();
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("code"))
                this[e.GetAttribute("name")] = e.InnerText;
        }
    }
}
