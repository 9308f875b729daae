using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DORLERO
{
    /// <summary>
    /// A generation list: the units a generation writes, each with whether it is generated.
    /// </summary>
    public class AGPControlList
    {
        [XmlElement("Item")]
        public List<AGPControlListItem> Items { get; set; } = new List<AGPControlListItem>();

        // An item already listed keeps its ItemGen
        public AGPControlListItem Add(string id, string name, bool gen, string remark)
        {
            AGPControlListItem item = Item(id);
            if (item == null)
            {
                item = new AGPControlListItem { ItemID = id, ItemGen = gen };
                Items.Add(item);
            }
            item.ItemName = name;
            item.ItemRemark = remark;
            AGPVars.IsDirty = true;
            return item;
        }

        public bool ItemExist(string id)
        {
            return Item(id) != null;
        }

        public AGPControlListItem Item(string id)
        {
            return Items.FirstOrDefault(i => i.ItemID == id);
        }

        public void Clear()
        {
            Items.Clear();
            AGPVars.IsDirty = true;
        }
    }
}
