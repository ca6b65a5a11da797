/*
 * Parses the program's arguments into a task and a validation result held by a single shared
 * instance. Evaluate resets any earlier result. It accepts RunOnce only as the sole argument;
 * after CatchUp, it hands every further argument to GetCatchUpInfo; any other input leaves
 * Invalid. For a valid catch-up, CreateCatchUpInfo is called afterwards to fill in missing profile
 * ids and save the info.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CysaVik;

namespace IXDEVOProcessor
{
    /// <summary>
    /// Reads the command line. "RunOnce" runs the watcher and the processor once; "CatchUp"
    /// processes the profiles' folders again, with these optional arguments:
    /// Profiles=1,2 (default: every profile), From=yyyy-MM-dd and To=yyyy-MM-dd (limit the period),
    /// IgnoreSuccessful, IgnoreErrors, SendAutoReplies, SendNotifications.
    /// </summary>
    public class CMDEvaluator
    {
        public enum Tasks
        {
            None,
            RunOnce,
            CatchUp
        }

        public enum ValidationResults
        {
            NoArguments,
            Valid,
            Invalid
        }

        public static readonly CMDEvaluator Instance = new CMDEvaluator();

        public ValidationResults ValidationResult { get; private set; } = ValidationResults.NoArguments;
        public Tasks Task { get; private set; } = Tasks.None;

        /// <summary>
        /// Set only by a successful CatchUp evaluation; CreateCatchUpInfo reads and completes it.
        /// </summary>
        private CatchUpInfo _catchUpInfo;

        public void Evaluate(string[] args)
        {
            Task = Tasks.None;
            _catchUpInfo = null;
            // Null or empty args mean NoArguments. Otherwise the result starts as Invalid and
            // becomes Valid only for a recognized command, so "RunOnce x" stays Invalid.
            ValidationResult = args == null || args.Length == 0 ? ValidationResults.NoArguments : ValidationResults.Invalid;
            if (ValidationResult == ValidationResults.NoArguments)
                return;

            if (args.Length == 1 && args[0].Equals(nameof(Tasks.RunOnce), StringComparison.OrdinalIgnoreCase))
            {
                Task = Tasks.RunOnce;
                ValidationResult = ValidationResults.Valid;
            }
            else if (args[0].Equals(nameof(Tasks.CatchUp), StringComparison.OrdinalIgnoreCase))
            {
                // "CatchUp" alone yields default info: the whole date range and no profile ids.
                _catchUpInfo = GetCatchUpInfo(args.Skip(1));
                if (_catchUpInfo != null)
                {
                    Task = Tasks.CatchUp;
                    ValidationResult = ValidationResults.Valid;
                }
            }
        }

        private static CatchUpInfo GetCatchUpInfo(IEnumerable<string> args)
        {
            // Min and max dates mean no limit. From or To narrows the range and sets LimitPeriod.
            var info = new CatchUpInfo { DateFrom = DateTime.MinValue, DateTo = DateTime.MaxValue };
            foreach (string arg in args)
            {
                // The split is at the first '=' only, so a value may itself contain '='; a bare
                // word has no value. Each case also checks for a value, so "IgnoreErrors=1", a
                // bare "Profiles" or an unparsable date falls to default and rejects the whole
                // command line.
                string[] parts = arg.Split(new[] { '=' }, 2);
                string value = parts.Length == 2 ? parts[1] : null;
                switch (parts[0].ToLowerInvariant())
                {
                    case "profiles" when value != null:
                        // "Profiles=1,2" gives [1,2]. "Profiles=1,x", "Profiles=1,,2" or
                        // "Profiles=" contains an entry that fails int parsing and rejects the
                        // line. A repeated Profiles argument replaces the earlier list.
                        var ids = value.Split(',').Select(v => int.TryParse(v, out int id) ? id : (int?)null).ToList();
                        if (ids.Contains(null))
                            return null;
                        info.ProfileIDs = ids.Select(i => i.Value).ToList();
                        break;
                    case "from" when DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from):
                        info.DateFrom = from;
                        info.LimitPeriod = true;
                        break;
                    case "to" when DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to):
                        // The whole last day belongs to the period.
                        info.DateTo = to.AddDays(1).AddMilliseconds(-1);
                        info.LimitPeriod = true;
                        break;
                    case "ignoresuccessful" when value == null:
                        info.IgnorePreviouslySuccessfullyProcessedItems = true;
                        break;
                    case "ignoreerrors" when value == null:
                        info.IgnoreItemsWithPreviousErrors = true;
                        break;
                    case "sendautoreplies" when value == null:
                        info.SendAutoReplies = true;
                        break;
                    case "sendnotifications" when value == null:
                        info.SendNotifications = true;
                        break;
                    default:
                        return null;
                }
            }
            // A From later than To rejects the line. From equal to To passes, since To was moved
            // to the end of its day.
            return info.DateFrom <= info.DateTo ? info : null;
        }

        /// <summary>
        /// Saves the catch-up info of the command line for the post processor; without profile ids
        /// every profile is caught up. False when there is nothing to catch up.
        /// </summary>
        public bool CreateCatchUpInfo()
        {
            // Returns false without touching storage when no catch-up was parsed, so it can be
            // called whatever the task.
            if (Task != Tasks.CatchUp || _catchUpInfo == null)
                return false;
            try
            {
                if (_catchUpInfo.ProfileIDs == null)
                    _catchUpInfo.ProfileIDs = Profiles.Load().List.Select(p => p.Id).ToList();
                // Parsing never yields an empty list, because an empty Profiles value fails, so
                // this false means no stored profiles exist.
                if (!_catchUpInfo.ProfileIDs.Any())
                    return false;
                _catchUpInfo.Save();
                return true;
            }
            catch (Exception ex)
            {
                // Failures while loading profiles or saving are logged and reported as false
                // rather than thrown.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                return false;
            }
        }
    }
}
