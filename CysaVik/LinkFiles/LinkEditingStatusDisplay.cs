/*
 * Sorts a list of per-email results into three status buckets when the object is built and then
 * serves counts, indexed lookups and re-sorting per bucket. An entry with a non-empty ErrorMsg
 * goes to Error whatever AllFilesExist says; the other entries are split by AllFilesExist into
 * Success or FilesMissing. GetCount, TryGetStatusInfo and UpdateSorting share one lock around the
 * dictionary, so a lookup sees a bucket either before or after a re-sort, never half-sorted.
 * SortingCriterion and SortingDirection are read outside the lock, so set them before calling
 * UpdateSorting for a bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik.LinkFiles
{
    public class LinkEditingStatusDisplay
    {
        /// <summary>
        /// Each entry from the constructor's input lands in exactly one of these buckets.
        /// </summary>
        public enum Statusses
        {
            Success,
            FilesMissing,
            Error,
        }

        public enum SortingCriteria
        {
            EmailFolder,
            DateReceived,
            Subject,
            MissingFiles,
            ErrorMsg
        }

        public enum SortingDirections
        {
            Ascending,
            Descending
        }

        /// <summary>
        /// Defaults to EmailFolder, the enum's first value; the direction defaults to Descending.
        /// Both affect only the next UpdateSorting call.
        /// </summary>
        public SortingCriteria SortingCriterion { get; set; }
        public SortingDirections SortingDirection { get; set; } = SortingDirections.Descending;

        /// <summary>
        /// The constructor adds all three keys, so lookups with a defined Statusses value always
        /// find a list.
        /// </summary>
        private Dictionary<Statusses, List<LinkEditingStatusInfo>> _statusDict = new Dictionary<Statusses, List<LinkEditingStatusInfo>>();
        object _thisLock = new object();

        /// <summary>
        /// Example: entries (ErrorMsg "", AllFilesExist true), (ErrorMsg null, AllFilesExist false)
        /// and (ErrorMsg "x", AllFilesExist true) give Success 1, FilesMissing 1 and Error 1.
        /// Bucket order follows the input order until UpdateSorting runs.
        /// </summary>
        public LinkEditingStatusDisplay(List<LinkEditingStatusInfo> statusInfos)
        {
            var statusInfosSuccessOrMissingFile = statusInfos.Where(s => string.IsNullOrEmpty(s.ErrorMsg)).ToList();
            _statusDict.Add(Statusses.Success, statusInfosSuccessOrMissingFile.Where(s => s.AllFilesExist).ToList());
            _statusDict.Add(Statusses.FilesMissing, statusInfosSuccessOrMissingFile.Where(s => !s.AllFilesExist).ToList());
            _statusDict.Add(Statusses.Error, statusInfos.Where(s => !string.IsNullOrEmpty(s.ErrorMsg)).ToList());
        }

        public int GetCount(Statusses status)
        {
            var result = 0;
            lock (_thisLock)
            {
                result = _statusDict[status].Count;
            }

            return result;
        }

        /// <summary>
        /// Returns false and a null statusInfo when the index is outside the bucket. For example,
        /// with 3 entries, index 3 or -1 gives false. A null entry stored in the list also gives
        /// false.
        /// </summary>
        public bool TryGetStatusInfo(Statusses status, int index, out LinkEditingStatusInfo statusInfo)
        {
            statusInfo = null;
            lock (_thisLock)
            {
                var list = _statusDict[status];
                if (index >= 0 && index < list.Count)
                {
                    statusInfo = list[index];
                }
            }

            return statusInfo != null;
        }

        /// <summary>
        /// Each case takes the lock separately through GetCount. An undefined status returns an
        /// empty string without looking up any bucket.
        /// </summary>
        public string GetCountFormatted(Statusses status)
        {
            switch (status)
            {
                case Statusses.Success:
                    return $"{SharedGlobalStrings.AlleDateienExistieren} ({GetCount(status)})";
                case Statusses.FilesMissing:
                    return $"{SharedGlobalStrings.DateienExistierenNicht} ({GetCount(status)})";
                case Statusses.Error:
                    return $"{SharedGlobalStrings.Fehler} ({GetCount(status)})";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Descending reverses only the primary key; the tie-breaks stay fixed at folder ascending,
        /// then newest received first. Example: Subject ascending with two "A" entries in folders
        /// "X" and "W" puts the "W" entry first.
        /// </summary>
        public void UpdateSorting(Statusses status)
        {
            lock (_thisLock)
            {
                try
                {
                    var infos = _statusDict[status];

                    switch (SortingCriterion)
                    {
                        case SortingCriteria.EmailFolder:
                            if (SortingDirection == SortingDirections.Ascending)
                            {
                                // The default string ordering puts null folders before any text in
                                // ascending order.
                                infos = infos.OrderBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            else
                            {
                                infos = infos.OrderByDescending(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            break;
                        // Equal received times are broken by folder ascending, with no third key.
                        case SortingCriteria.DateReceived:
                            if (SortingDirection == SortingDirections.Ascending)
                            {
                                infos = infos.OrderBy(i => i.ReceivedTime).ThenBy(i => i.EmailFolder).ToList();
                            }
                            else
                            {
                                infos = infos.OrderByDescending(i => i.ReceivedTime).ThenBy(i => i.EmailFolder).ToList();

                            }
                            break;
                        case SortingCriteria.Subject:
                            if (SortingDirection == SortingDirections.Ascending)
                            {
                                infos = infos.OrderBy(i => i.Subject).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            else
                            {
                                infos = infos.OrderByDescending(i => i.Subject).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            break;
                        // Entries without a missing path have a null key, which sorts first
                        // ascending and last descending.
                        case SortingCriteria.MissingFiles:
                            if (SortingDirection == SortingDirections.Ascending)
                            {
                                infos = infos.OrderBy(i => i.PathOfMissingFile).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            else
                            {
                                infos = infos.OrderByDescending(i => i.PathOfMissingFile).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            break;

                        case SortingCriteria.ErrorMsg:
                            if (SortingDirection == SortingDirections.Ascending)
                            {
                                infos = infos.OrderBy(i => i.ErrorMsg).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            else
                            {
                                infos = infos.OrderByDescending(i => i.ErrorMsg).ThenBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            }
                            break;
                        // Only reached by a cast integer that is not a defined criterion; it falls
                        // back to folder ascending.
                        default:
                            infos = infos.OrderBy(i => i.EmailFolder).ThenByDescending(i => i.ReceivedTime).ToList();
                            break;
                    }

                    // The sorted result is a new list that replaces the bucket, so an index read
                    // before this call can now point to a different entry.
                    _statusDict[status] = infos;
                }
                catch (Exception ex)
                {
                    // Any exception is caught before the assignment above, so the bucket keeps its
                    // previous order.
                    ErrorLog.Instance.Add(new ErrorLogItem(ex));
                }

            }
        }
    }
}
