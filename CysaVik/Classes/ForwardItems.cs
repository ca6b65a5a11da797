using System.Collections.Generic;

namespace CysaVik.Classes
{
    /// <summary>
    /// The forwards of a profile; none is sent unless Active.
    /// </summary>
    public class ForwardItems
    {
        public bool Active { get; set; }
        public List<ForwardItem> Items { get; set; } = new List<ForwardItem>();

        public void Add(ForwardItem item)
        {
            Items.Add(item);
        }
    }
}
