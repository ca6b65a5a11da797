/*
 * Groups placeholder replacement lists with an Active flag; Items starts as an empty list.
 */
using System.Collections.Generic;

namespace CysaVik
{
    public class PlaceholderReplacementLists
    {
        public bool Active { get; set; }

        public List<PlaceholderReplacementList> Items { get; set; } = new List<PlaceholderReplacementList>();
    }
}
