/*
 * Runs one processing pass over the received items held in a shared ProcessData. For each item it
 * checks whether the message is encrypted, then hands it to either the Redemption-based
 * ProcessorRDO or the Outlook object model ProcessorO; both are built once per pass around the
 * same ProcessData. Encrypted messages need a Redemption session. Unencrypted ones go to
 * Redemption only when the UseRedemption option is on and a session exists. After each item the
 * email managers are cleared and COM objects are collected; after the loop, email infos are
 * flushed and any queued execution managers run.
 */
using IXDEVOProcessor.Classes;
using CysaVik;
using System;
using System.Collections.Generic;
using System.Linq;
using CysaVik.Classes;
using Decryption.Version3;

namespace IXDEVOProcessor.Classes
{
    internal class Processor
    {
        /// <summary>
        /// Shared with both per-item processors, so their item results, managers and counters all
        /// land in this one instance.
        /// </summary>
        private ProcessData _processData;

        public Processor(
            Microsoft.Office.Interop.Outlook.Application outlookApplication,
            Redemption.RDOSession session, 
            Redemption.RDOSession sessionForThread,
            IPCData ipcData,
            List<ReceivedItem> newItems,
            bool testMode
            )
        {
            // Items handled by this Processor are stamped with the Regular process type.
            _processData = new ProcessData(
                            outlookApplication, 
                            session,
                            sessionForThread,
                            ipcData, 
                            newItems,
                            testMode,
                            ProcessedItem.ItemProcessType.Regular
            );
        }

        public void ProcessItems()
        {
            try
            {
                var processorO = new ProcessorO(_processData);
                var processorRDO = new ProcessorRDO(_processData);

                foreach (var receivedItem in _processData.ItemsToProcess)
                {
                    // Checked before each item, so a shutdown stops the pass between items rather
                    // than in the middle of one. The flush and execution managers after the loop
                    // still run.
                    if (_processData.IsShuttingDown)
                    {
                        break;
                    }
                    try
                    {
                        // An encrypted item without a Redemption session falls through both
                        // branches and is not processed, yet the cleanup and counter below still
                        // run for it.
                        if (GetEmailIsEncrypted(receivedItem.EntryId))
                        {
                            if (_processData.Session?.MAPIOBJECT != null)
                            {
                                processorRDO.ProcessItemById(receivedItem);
                            }
                        }
                        else
                        {
                            if (Options.Instance.Outlook.UseRedemption 
                                && (_processData.Session?.MAPIOBJECT != null))
                            {
                                processorRDO.ProcessItemById(receivedItem);
                            }
                            else
                            {
                                processorO.ProcessItemById(receivedItem);
                            }
                        }
                        // Managers gathered while handling this item are dropped so the next item
                        // starts with an empty list.
                        _processData.EmailManagers.Clear();
                        OutlookHelper.Collect();

                        // The counter advances only outside test mode. Both processors log their
                        // own exceptions, so an item that fails inside them still counts.
                        if (!_processData.TestMode)
                        {
                            _processData.IPCData.ProcessorCurrentCount++;
                        }
                    }
                    catch(Exception ex)
                    {
                        ErrorLog.Instance.Add(new ErrorLogItem(ex));
                    }
                }

                EmailInfos.Instance.Flush();

                // Execution managers collected during the loop run once, after every item and the
                // flush.
                if (_processData.ExecutionManagerByProfileName.Any())
                {
                    _processData.SubsequentlyRunExecutionManagers();
                }
            }
            catch(Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
        }

        /// <summary>
        /// Uses the same session check as ProcessItems. Without a Redemption session it reads a
        /// MAPI property through the Outlook object model and treats any non-zero value as
        /// encrypted. With a session it asks Redemption for the message and tests whether it is an
        /// RDOEncryptedMessage. A failed lookup is logged and yields false, so the item is treated
        /// as unencrypted.
        /// </summary>
        private bool GetEmailIsEncrypted(string entryId)
        {
            if (_processData.Session?.MAPIOBJECT == null)
            {
                Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
                try
                {
                    mailItem = _processData.OutlookApplication.Session.GetItemFromID(entryId);
                    return (int)mailItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003") != 0;
                }
                catch (Exception e)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(e));
                }
                return false;
            }
            else
            {
                Redemption.RDOMail rdoMail = null;
                try
                {
                    rdoMail = _processData.Session.GetMessageFromID(entryId);
                }
                catch (Exception e)
                {
                    ErrorLog.Instance.Add(new ErrorLogItem(e));
                }
                return rdoMail is Redemption.RDOEncryptedMessage;
            }
        }
    }
}
