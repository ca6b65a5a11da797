/*
 * Describes which pages of a document to take, as a start page and an end page, each counted from
 * the first page or from the last. Older text settings hold page numbers and ranges in either
 * direction. UpdateFromPreviousSettings turns those texts into FromPage and ToPage with their
 * relations, then clears the texts. GetPageRange resolves the start and end against an actual page
 * count. GetPages works on the texts instead, so it returns an empty string once
 * UpdateFromPreviousSettings has cleared them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    public class PageRange
    {
        /// <summary>
        /// AllPages makes GetPages return an empty string before any text is read.
        /// </summary>
        public enum Ranges
        {
            AllPages = 0,
            SomePages = 1
        }
        public enum Relations
        {
            RelativeToTheBeginning = 0,
            RelativeToTheEnd = 1
        }

        public Ranges Range { get; set; }
        public Relations FromPageRelation { get; set; }
        /// <summary>
        /// Counted from 1 at the side named by FromPageRelation, so 1 relative to the end is the
        /// last page.
        /// </summary>
        public int FromPage { get; set; } = 1;
        public Relations ToPageRelation { get; set; } = Relations.RelativeToTheEnd;
        /// <summary>
        /// With the defaults, FromPage 1 from the beginning and ToPage 1 from the end, GetPageRange
        /// yields the first through the last page.
        /// </summary>
        public int ToPage { get; set; } = 1;
        /// <summary>
        /// Comma-separated page numbers and hyphen ranges such as "1-3, 5"; in the end-relative
        /// text, 1 means the last page.
        /// </summary>
        public string PagesRelativeToTheBegin { get; set; } = "";
        public string PagesRelativeToTheEnd { get; set; } = "";
        public int MinNumberOfPages { get; set; }

        public void UpdateFromPreviousSettings()
        {
            // Splits on spaces, commas and hyphens and keeps each part that parses as an int, so
            // "2-4, 7" gives 2, 4 and 7, and a range adds only its two ends.
            List<int> GetNumbers(string text)
            {
                List<int> result = new List<int>();

                foreach (string p in text.Split(new[] { " ", ",", "-" }, StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    int i;
                    if (Int32.TryParse(p, out i))
                    {
                        result.Add(i);
                    }
                }

                return result;
            }

            // With both texts blank nothing changes and the texts are kept.
            if (string.IsNullOrWhiteSpace(PagesRelativeToTheBegin) &&
                string.IsNullOrWhiteSpace(PagesRelativeToTheEnd))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(PagesRelativeToTheBegin))
            {
                List<int> numbers = GetNumbers(PagesRelativeToTheBegin);

                // The smallest number becomes FromPage, e.g. "3-6, 9" gives 3; ToPage keeps its
                // current value and is counted from the beginning only when there is no end text.
                if (numbers.Any())
                {
                    FromPage = numbers.Min();
                    FromPageRelation = Relations.RelativeToTheBeginning;
                    ToPageRelation = String.IsNullOrWhiteSpace(PagesRelativeToTheEnd) ? Relations.RelativeToTheBeginning : Relations.RelativeToTheEnd;
                }
            }

            if (!string.IsNullOrWhiteSpace(PagesRelativeToTheEnd))
            {
                List<int> numbers = GetNumbers(PagesRelativeToTheEnd);

                // The smallest end-relative number becomes ToPage; when there is no begin text,
                // FromPage keeps its value but is now counted from the end.
                if (numbers.Any())
                {
                    ToPage = numbers.Min();
                    ToPageRelation = Relations.RelativeToTheEnd;
                    FromPageRelation = string.IsNullOrWhiteSpace(PagesRelativeToTheBegin) ? Relations.RelativeToTheEnd : Relations.RelativeToTheBeginning;
                }
            }    

            // Both texts are cleared whenever at least one was non-blank, even if neither held a
            // parsable number, so a second call changes nothing.
            PagesRelativeToTheBegin = "";
            PagesRelativeToTheEnd = "";
        }

        public bool GetPageRange(int pageCount, out int fromPageNumber, out int toPageNumber)
        {
            // A page n counted from the end becomes pageCount - n + 1. Example: with pageCount 10,
            // FromPage 3 from the beginning and ToPage 2 from the end give 3 and 9.
            fromPageNumber = (FromPageRelation == Relations.RelativeToTheBeginning ? FromPage : pageCount - (FromPage - 1));
            toPageNumber = (ToPageRelation == Relations.RelativeToTheBeginning ? ToPage : pageCount - (ToPage - 1));

            // A reversed pair is swapped so fromPageNumber never exceeds toPageNumber.
            if (toPageNumber < fromPageNumber)
            {
                int i = fromPageNumber;
                fromPageNumber = toPageNumber;
                toPageNumber = i;
            }

            // The out values are set even when this returns false. False means at least one end
            // lies outside 1 to pageCount, e.g. FromPage 12 from the beginning with pageCount 10.
            return fromPageNumber > 0 && fromPageNumber <= pageCount && toPageNumber > 0 && toPageNumber <= pageCount;
        }


        public string GetPages(int pageCount)
        {
            if (Range == Ranges.AllPages)
            {
                return "";
            }

            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\d+");
            string beginMatches = PagesRelativeToTheBegin;
            // Every digit run in the end-relative text is rewritten by EnsureRange into a page
            // counted from the beginning, while the begin text is used unchanged.
            string endMatches = regex.Replace(PagesRelativeToTheEnd, m => { return EnsureRange(m, pageCount); });

            List<string> all = beginMatches.Split(',').ToList();
            all.AddRange(endMatches.Split(','));

            all = all.Select(p => p.Replace(" ", "")).ToList();

            List<int> numbers = new List<int>();

            for (int i = 0; i < all.Count; i++)
            {
                string p = all[i];

                if (!p.Contains("-"))
                {
                    // eine einzelne Zahl
                    int nr = 0;

                    if (Int32.TryParse(p, out nr))
                    {
                        numbers.Add(nr);
                    }
                }
                else
                {
                    // ein Bereich
                    int from = 0;
                    int to = 0;
                    List<string> fromTo = p.Split('-').ToList();

                    // A token with more than one hyphen, or with a non-numeric side, is dropped.
                    // Otherwise both orders work, so "5-3" and "3-5" each add 3, 4 and 5.
                    if (fromTo.Count == 2 && Int32.TryParse(fromTo[0], out from) && Int32.TryParse(fromTo[1], out to))
                    {
                        if (from == to)
                        {
                            numbers.Add(from);
                        }
                        else
                        {
                            int min = Math.Min(from, to);
                            int max = Math.Max(from, to);
                            numbers.AddRange(Enumerable.Range(min, max - min + 1));
                        }
                    }

                }
            }

            if (numbers.Any())
            {
                // Numbers above pageCount are clamped to it, then duplicates are removed and the
                // list is sorted from highest to lowest. Example: with pageCount 10, begin "2,12"
                // and end "1" give 2, 12 and 10, then 2, 10 and 10, and finally "10,2".
                for (int i = 0; i < numbers.Count; i++)
                {
                    if (numbers[i] > pageCount)
                    {
                        numbers[i] = pageCount;
                    }
                }

                numbers = numbers.Distinct().ToList();
                numbers = numbers.OrderByDescending(n => n).ToList();

                return String.Join(",", numbers);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Caps the number at pageCount and converts it from end-relative to beginning-relative.
        /// With pageCount 10, 1 gives 10, 3 gives 8, and 15 is capped to 10 and gives 1. A digit
        /// run too large for an int makes Int32.Parse throw.
        /// </summary>
        public string EnsureRange(System.Text.RegularExpressions.Match match, int pageCount)
        {
            int p = Math.Min(Int32.Parse(match.Value), pageCount);

            int page = pageCount - p + 1;

            return page.ToString();
        }

        public string GetLine1()
        {
            return "";
        }

        public string GetLine2()
        {
            return "";
        }
    }
}
