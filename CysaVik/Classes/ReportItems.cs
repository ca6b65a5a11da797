/*
 * Collects report rows for one date range and one process status. The constructor stores the
 * filter and immediately walks all known emails, turning each processing record that passes the
 * filter into a ReportItem. Emails without processing records are skipped. The remaining emails
 * are visited newest first by the date of their first record, which sets the order of Items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik.Classes
{
    public class ReportItems
    {
        public List<ReportItem> Items { get; set; } = new List<ReportItem>();
        private DateTime _startDate;
        private DateTime _endDate;
        private TaskData.TaskProcessStatus _processStatus;

        public ReportItems(DateTime startDate, DateTime endDate, TaskData.TaskProcessStatus processStatus)
        {
            _startDate = startDate;
            _endDate = endDate;
            _processStatus = processStatus;
            FillList();
        }

        private bool GetIsValidProcessingDate(DateTime processedDate)
        {
            // Both bounds are inclusive, so a record stamped exactly at _startDate or _endDate is
            // kept.
            return (processedDate >= _startDate && processedDate <= _endDate);
        }

        private void FillList()
        {
            foreach (var emailInfo in EmailInfos.Instance.GetEmailInfosEnumerated(true).Where(e => e.ProcessedItems.Any()).OrderByDescending(e => e.ProcessedItems.First().ProcessedDate)) {
                // Every matching record of an email becomes its own row, so one email can appear
                // several times.
                foreach (var processedItem in emailInfo.ProcessedItems) {
                    if (GetIsValidProcessingDate(processedItem.ProcessedDate)) {
                        // Records with no match are reported only when NoMatch itself is
                        // requested; their GetProcessStatus is never compared.
                        if (processedItem.GetIsNoMatch()) {
                            if (_processStatus == TaskData.TaskProcessStatus.NoMatch) {
                                Items.Add(new ReportItem().ReadFrom(emailInfo, processedItem, _processStatus));
                            }
                        } else {
                            if (processedItem.GetProcessStatus() == _processStatus) {
                                Items.Add(new ReportItem().ReadFrom(emailInfo, processedItem, _processStatus));
                            }
                        }
                    }
                }
            }
        }
    }
}
