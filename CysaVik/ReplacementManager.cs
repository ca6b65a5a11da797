using CysaVik.Classes.CSV;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    /// <summary>
    /// Holds a list of patterns which are substituted in the indexing process.
    /// </summary>
    public class ReplacementManager
    {
        public string Delimiter { get; set; } = ":";

        public string ReplacementPairs { get; set; } = "";

        /// <summary>
        /// Gets the original (keys) and relacements (values) as a dictionary.
        /// </summary>
        /// <returns>The raplacement pairs as dictionary.</returns>
        public Dictionary<string, string> GetReplacementDict()
        {
            var ret = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(Delimiter)
                || string.IsNullOrEmpty(ReplacementPairs))
                return ret;

            var entries = ReplacementPairs
                .Split(new[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            foreach (var entry in entries)
            {
                // RemoveEmptyEntries drops empty parts, so a pair with an empty key or value is
                // never produced.
                var sub = entry.Split(new[] {Delimiter}, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (sub.Count == 2)
                {
                    var key = sub[0];
                    var val = sub[1];
                    if (!ret.ContainsKey(key))
                        ret.Add(key, val);
                }
            }

            return ret;
        }
    }
}
