/*
 * Runs a post-processing pass over the configured profiles, choosing the Redemption or the Outlook
 * object model implementation by option. It then runs any collected execution managers and reports
 * completion over IPC.
 */
using CysaVik;
using Microsoft.Win32;
using Redemption;
using System.Collections.Concurrent;
using System.Linq;

namespace IXDEVOProcessor.Classes
{
    public class PostProcessor
    {
        private ProcessData _processData;

        public PostProcessor(Microsoft.Office.Interop.Outlook.Application outlookApplication, RDOSession session,
            RDOSession sessionForThread, IPCData ipcData, bool testMode)
        {
            // The trailing null and Subsequent type mark this data as a post-processing run.
            _processData = new ProcessData(outlookApplication, session, sessionForThread, ipcData, null, testMode, ProcessedItem.ItemProcessType.Subsequent);
        }

        public void ProcessItems()
        {
            if (_processData.Profiles.Any())
            {
                if (Options.Instance.Outlook.UseRedemption)
                {
                    PostProcessorRDO postProcessorRDO = new PostProcessorRDO(_processData);
                    postProcessorRDO.ProcessItems();
                }
                else
                {
                    PostProcessorO postProcessorO = new PostProcessorO(_processData);
                    postProcessorO.ProcessItems();
                }
                // Execution managers run only if the pass registered some by profile name.
                if (_processData.ExecutionManagerByProfileName.Any()) _processData.SubsequentlyRunExecutionManagers();
            }
            // Set even when there are no profiles, so completion is reported whether or not
            // anything was processed; test mode leaves it unset.
            if (!_processData.TestMode) _processData.IPCData.PostProcessingFinished = true;
        }
    }
}
