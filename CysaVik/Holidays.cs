/*
 * Keeps an ordered list of holidays and merges it with a template list.
 * AddOrUpdateHolidaysFromTemplate updates items that match a template by Id and inserts copies of
 * new templates. It then removes non-one-time items whose Id is gone from the templates and
 * reorders the list. One-time items survive the merge and stay right after the non-one-time item
 * they followed. The today checks compare only month and day with the local date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CysaVik
{
    [Serializable]
    public class Holiday
    {
        public enum Types
        {
            FixedDate = 0,
            VariableDate = 1,
            OneTimeDate = 2
        }

        public Types Type { get; set; }
        public int Month { get; set; } = 1;
        public int Day { get; set; } = 1;
        public string Name { get; set; } = "";
        public Guid Id { get; set; } = Guid.NewGuid(); // Should never change as it indicates to which templat the item belongs.

        public static string GetTypeDescription(Types type)
        {
            switch (type)
            {
                case Types.FixedDate:
                    return SharedGlobalStrings.FestesDatum;
                case Types.VariableDate:
                    return SharedGlobalStrings.VariablesDatum;
                default:
                    return "";
            }
        }

        /// <summary>
        /// DateTime throws ArgumentOutOfRangeException for a day that year lacks, such as 29
        /// February in a non-leap year.
        /// </summary>
        public DateTime GetAsDateTime(int year)
        {
            return new DateTime(year, Month, Day);
        }

        /// <summary>
        /// Compares only month and day with the local date, whatever the Type, so the holiday
        /// matches in every year.
        /// </summary>
        public bool GetTodayIsHoliday()
        {
            return DateTime.Today.Month == Month && DateTime.Today.Day == Day;
        }

        public Holiday GetCopy()
        {
            // The JSON round trip gives a deep copy; the deserialized Id overwrites the fresh Guid
            // from the initializer, so the copy keeps the same Id.
            return JsonConvert.DeserializeObject<Holiday>(JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    public class Holidays
    {
        public List<Holiday> Items { get; set; } = new List<Holiday>();
        public int Year { get; set; }

        /// <summary>
        /// Expects the holiday to be in Items and not first; otherwise the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void MoveUp(Holiday holiday)
        {
            int pos = Items.IndexOf(holiday);
            Items.RemoveAt(pos);
            Items.Insert(--pos, holiday);
        }

        public void MoveDown(Holiday holiday)
        {
            int pos = Items.IndexOf(holiday);
            Items.RemoveAt(pos);
            Items.Insert(++pos, holiday);
        }

        public void Remove(Holiday holiday)
        {
            Items.Remove(holiday);
        }

        public List<Holiday> GetCopyOfHolidays()
        {
            return JsonConvert.DeserializeObject<List<Holiday>>(JsonConvert.SerializeObject(Items, Formatting.Indented));
        }

        public bool GetTodayIsHoliday()
        {
            return Items.Any(h => h.GetTodayIsHoliday());
        }

        public void AddOrUpdateHolidaysFromTemplate(List<Holiday> templates)
        {
            foreach (var template in templates)
            {
                var holiday = Items.FirstOrDefault(i => i.Id == template.Id);
                if (holiday != null)
                {
                    UpdateItem(holiday, template);
                }
                else
                {
                    AddItem(templates.IndexOf(template), template);
                }
            }

            // Removal comes before sorting, so every non-one-time item left has a template index
            // for OrderBy.
            RemoveItemsNoLongerExisting(templates);
            UpdateSorting(templates);
        }

        private void RemoveItemsNoLongerExisting(List<Holiday> templates)
        {
          // Walks backwards so RemoveAt does not shift items still to be checked.
          for (int pos = Items.Count - 1; pos >= 0; pos--)
          {
            var holiday = Items[pos];
            if (holiday.Type != Holiday.Types.OneTimeDate
                && templates.Any(t => t.Id == holiday.Id) == false)
            {
              Items.RemoveAt(pos);
            }
          }
        }

        private void UpdateSorting(List<Holiday> templates)
        {
            Holiday predecessor = null;

            // Maps each non-one-time item's Id to the one-time items that directly followed it;
            // one-timers before any such item go under Guid.Empty.
            var oneTimeSuccessors = new Dictionary<Guid, List<Holiday>>();
            void AddToOneTimeSuccessors(Holiday oneTimer)
            {
                var predecessorId = (predecessor == null ? Guid.Empty : predecessor.Id);
                if (oneTimeSuccessors.ContainsKey(predecessorId) == false)
                {
                    oneTimeSuccessors.Add(predecessorId, new List<Holiday>());
                }

                oneTimeSuccessors[predecessorId].Add(oneTimer);
            }

            foreach (var item in Items)
            {
                if (item.Type == Holiday.Types.OneTimeDate)
                {
                    AddToOneTimeSuccessors(item);
                }
                else
                {
                    predecessor = item;
                }
            }

            var itemsWithoutOneTimers = Items.FindAll(h => h.Type != Holiday.Types.OneTimeDate);
            // Example: Items [A, X one-time, B] and templates [B, A] give the map A to [X] and
            // this list [B, A].
            itemsWithoutOneTimers = itemsWithoutOneTimers.OrderBy(h => templates.FindIndex(t => t.Id == h.Id)).ToList();

            void AddSuccessors(Guid id, int insertPos)
            {
                if (oneTimeSuccessors.ContainsKey(id))
                {
                    oneTimeSuccessors[id].ForEach(s => itemsWithoutOneTimers.Insert(insertPos++, s));
                }
            }

            // Inserting from the end keeps the indexes of earlier items valid; in the example, X
            // goes in at 2, giving [B, A, X].
            for (int i = itemsWithoutOneTimers.Count - 1; i >= 0; i--)
            {
                AddSuccessors(itemsWithoutOneTimers[i].Id, i + 1);
            }

            // Leading one-timers go back at the front in their old order.
            AddSuccessors(Guid.Empty, 0);

            Items = itemsWithoutOneTimers;
        }

        private void UpdateItem(Holiday holiday, Holiday template)
        {
            holiday.Type = template.Type;
            holiday.Name = template.Name;

            // Variable-date items keep their own Month and Day; only fixed dates take them from
            // the template.
            if (template.Type == Holiday.Types.FixedDate)
            {
                holiday.Month = template.Month;
                holiday.Day = template.Day;
            }
        }

        private void AddItem(int index, Holiday template)
        {
            int offset = 0;
            // The bound grows with offset, so each one-time item passed is skipped; for example,
            // Items [X one-time, A] and index 1 give offset 1 and insertion at 2, after A.
            for (int i = 0; i < index + offset; i++)
            {
                if (Items[i].Type == Holiday.Types.OneTimeDate)
                {
                    offset++;
                }
            }
            // Stores a copy, so later edits to the template object do not reach Items.
            Items.Insert(index + offset, template.GetCopy());
        }
    }
}
