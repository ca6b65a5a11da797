/*
 * Decides whether an Outlook mail, its attachments, or a mail's data read into an EmailInfo pass a
 * profile's filters, and writes the filter settings into a CSV export row. Each text filter is a
 * string of terms joined by <AND> or <OR> (or <UND> and <ODER>). IsValidMail and IsValidAttachment
 * pass each text to IsValidProperty with a Contains or DoesNotContain operator. IsValidProperty
 * splits the text on AND and hands each part to IsValidOrProperty, which does a case-insensitive
 * substring test, and an empty text always passes. Size, date, attachment count, sender type and
 * read status are checked by separate sub-filter objects held in properties. The IsValidMail
 * overloads, and the IsValidAttachment overloads without an embedding argument, log any exception
 * to ErrorLog and then return false.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CysaVik
{
    /// <summary>
    /// Holds a profile's filter settings: the text filters as strings and five sub-filter objects,
    /// each initialized to an empty string or a new instance.
    /// </summary>
    public class Filter : Classes.CSV.IAddValuesForCSVExport
    {
        /// <summary>
        /// Contains passes when any OR term occurs in the value; DoesNotContain passes only when
        /// none does.
        /// </summary>
        public enum ComparisonOperators
        {
            Contains,
            DoesNotContain
        }
        /// <summary>
        /// When true, the filter and each term keep their spaces, so " x " only matches a value
        /// with those spaces around x. When false, the filter and each term are trimmed.
        /// </summary>
        public bool EvaluateLeadingAndTrailingSpaces { get; set; }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a key already present, so the caller must
        /// pass a row that holds none of these filter keys yet. Sender and Address are not written.
        /// </summary>
        public void AddValuesForCSVExport(System.Collections.Generic.Dictionary<Classes.CSV.ColumnInfo.ProfileProperties, string> dictValues)
        {
            // Only the texts that are set are exported; the parts add what differs from their
            // defaults.
            void AddText(Classes.CSV.ColumnInfo.ProfileProperties property, string value)
            {
                if (!string.IsNullOrEmpty(value))
                    dictValues.Add(property, value);
            }

            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSenderName, SenderName);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSenderAddress, SenderAddress);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSubject, Subject);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterFilename, Filename);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterRecipientName, RecipientName);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterRecipientAddress, RecipientAddress);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterMessageHeader, MessageHeader);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterBody, Body);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterEmailPath, EmailPath);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSenderNameDNC, SenderNameDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSenderAddressDNC, SenderAddressDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterSubjectDNC, SubjectDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterFilenameDNC, FilenameDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterRecipientNameDNC, RecipientNameDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterRecipientAddressDNC, RecipientAddressDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterMessageHeaderDNC, MessageHeaderDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterBodyDNC, BodyDNC);
            AddText(Classes.CSV.ColumnInfo.ProfileProperties.FilterEmailPathDNC, EmailPathDNC);
            // The flag is written only when true, as "1", so a missing entry stands for false.
            if (EvaluateLeadingAndTrailingSpaces)
                dictValues.Add(Classes.CSV.ColumnInfo.ProfileProperties.FilterEvaluateLeadingAndTrailingSpaces, "1");
            // Each sub-filter adds its own columns, so these five properties must not be null
            // here.
            FileSize.AddValuesForCSVExport(dictValues);
            AttachmentCount.AddValuesForCSVExport(dictValues);
            Date.AddValuesForCSVExport(dictValues);
            SenderEmailType.AddValuesForCSVExport(dictValues);
            EmailReadStatus.AddValuesForCSVExport(dictValues);
        }

        // Methods always case-insensitive

        // using Outlook API
        public bool IsValidMail(MailItem mail)
        {
            // Checks only the text filters against a live MailItem. The sender name is matched
            // against Sender and the SMTP address against Address, each with its DNC text,
            // followed by recipients, subject, header and body. Folder path, date, attachment
            // count, sender type and read status are checked only in the EmailInfo overload.
            var result = false;
            try
            {
                // Evaluate Sender
                var senderFilterPasses = string.IsNullOrEmpty(Sender);
                var addressFilterPasses = string.IsNullOrEmpty(Address);
                var senderFilterDNCPasses = string.IsNullOrEmpty(SenderNameDNC);
                var addressDNCFilterPasses = string.IsNullOrEmpty(SenderAddressDNC);
                // The SMTP address is resolved only when some sender text is set. Once it is
                // resolved all four flags are recomputed, and IsValidProperty returns true for an
                // empty text, so the unset ones still pass.
                if (!senderFilterPasses || !addressFilterPasses || !senderFilterDNCPasses || !addressDNCFilterPasses)
                {
                    var senderEmailAddress = MailWrapper.GetSenderSMTPAddress(mail);

                    senderFilterPasses = IsValidProperty(Sender, mail.SenderName);
                    addressFilterPasses = IsValidProperty(Address, senderEmailAddress);
                    senderFilterDNCPasses = IsValidProperty(SenderNameDNC, mail.SenderName, ComparisonOperators.DoesNotContain);
                    addressDNCFilterPasses = IsValidProperty(SenderAddressDNC, senderEmailAddress, ComparisonOperators.DoesNotContain);
                }

                // Evaluate Recipient
                bool? recipientFilterPasses = string.IsNullOrEmpty(RecipientName);
                bool? recipientAddressFilterPasses = string.IsNullOrEmpty(RecipientAddress);
                bool? recipientNameFilterDNCPasses = string.IsNullOrEmpty(RecipientNameDNC);
                bool? recipientAddressFilterDNCPasses = string.IsNullOrEmpty(RecipientAddressDNC);

                // Each flag starts true when its text is unset and false otherwise, and is then
                // ORed with every recipient's result, so a set filter passes if any single
                // recipient passes it. Example: RecipientNameDNC "x" with recipients "x1" and "y"
                // passes, because "y" lacks x. With no recipients or a null collection, a set flag
                // stays false and the mail fails.
                if (recipientFilterPasses == false || recipientAddressFilterPasses == false || recipientNameFilterDNCPasses == false || recipientAddressFilterDNCPasses == false)
                {
                    var recipients = mail.Recipients;

                    if (recipients != null)
                    {
                        // Outlook COM collections are indexed from 1 through Count.
                        for (var i = 1; i <= recipients.Count; i++)
                        {
                            var mailRecipient = recipients[i];
                            // A null entry adds nothing to any flag.
                            if (mailRecipient == null)
                                continue;
                            var recipientEmailAddress = MailWrapper.GetRecipientSMTPAddress(mailRecipient);

                            recipientFilterPasses |= IsValidProperty(RecipientName, mailRecipient.Name);
                            recipientAddressFilterPasses |= IsValidProperty(RecipientAddress, recipientEmailAddress);
                            recipientNameFilterDNCPasses |= IsValidProperty(RecipientNameDNC, mailRecipient.Name, ComparisonOperators.DoesNotContain);
                            recipientAddressFilterDNCPasses |= IsValidProperty(RecipientAddressDNC, recipientEmailAddress, ComparisonOperators.DoesNotContain);
                        }
                    }
                }

                // Evaluate Subject
                var subjectFilterPasses = string.IsNullOrEmpty(Subject) || IsValidProperty(Subject, mail.Subject);
                // Short-circuiting means mail.Subject is read only when its text is set; the body
                // checks below work the same way.
                var subjectFilterDNCPasses = string.IsNullOrEmpty(SubjectDNC) || IsValidProperty(SubjectDNC, mail.Subject, ComparisonOperators.DoesNotContain);

                // Evaluate MessageHeader
                var messageHeaderFilterPasses = string.IsNullOrEmpty(MessageHeader);
                var messageHeaderFilterDNCPasses = string.IsNullOrEmpty(MessageHeaderDNC);
                // The header is fetched only when a header text is set, and it is fetched once for
                // both checks.
                if (!messageHeaderFilterPasses || !messageHeaderFilterDNCPasses)
                {
                    var header = MailWrapper.GetOutlookMailHeader(mail);
                    messageHeaderFilterPasses = IsValidProperty(MessageHeader, header);
                    messageHeaderFilterDNCPasses = IsValidProperty(MessageHeaderDNC, header, ComparisonOperators.DoesNotContain);
                }

                // Evaluate Body
                var bodyFilterPasses = string.IsNullOrEmpty(Body) || IsValidProperty(Body, mail.Body);
                var bodyFilterDNCPasses = string.IsNullOrEmpty(BodyDNC) || IsValidProperty(BodyDNC, mail.Body, ComparisonOperators.DoesNotContain);

                // The recipient flags are nullable, so they are compared with == true; every flag
                // must hold.
                result = senderFilterPasses && senderFilterDNCPasses && addressFilterPasses && addressDNCFilterPasses
                             && recipientFilterPasses == true &&
                             recipientNameFilterDNCPasses == true &&
                             recipientAddressFilterPasses == true &&
                             recipientAddressFilterDNCPasses == true &&
                             subjectFilterPasses && subjectFilterDNCPasses && messageHeaderFilterPasses && messageHeaderFilterDNCPasses
                             && bodyFilterPasses && bodyFilterDNCPasses;

            }
            catch (System.Exception ex)
            {
                // The exception is logged and result keeps its initial false, so the mail is
                // rejected.
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return result;
        }

        // using RDO
        public bool IsValidMail(RDOMail mail)
        {
            // Runs the same checks as the MailItem overload, read through Redemption's RDOMail,
            // with the header taken from GetRDOMailHeader.
            var result = false;
            try
            {
                // Evaluate Sender
                var senderFilterPasses = string.IsNullOrEmpty(Sender);
                var addressFilterPasses = string.IsNullOrEmpty(Address);
                var senderFilterDNCPasses = string.IsNullOrEmpty(SenderNameDNC);
                var addressDNCFilterPasses = string.IsNullOrEmpty(SenderAddressDNC);
                if (!senderFilterPasses || !addressFilterPasses || !senderFilterDNCPasses || !addressDNCFilterPasses)
                {
                    var senderEmailAddress = MailWrapper.GetSenderSMTPAddress(mail);

                    senderFilterPasses = IsValidProperty(Sender, mail.SenderName);
                    addressFilterPasses = IsValidProperty(Address, senderEmailAddress);
                    senderFilterDNCPasses = IsValidProperty(SenderNameDNC, mail.SenderName, ComparisonOperators.DoesNotContain);
                    addressDNCFilterPasses = IsValidProperty(SenderAddressDNC, senderEmailAddress, ComparisonOperators.DoesNotContain);
                }

                // Evaluate Recipient
                bool? recipientFilterPasses = string.IsNullOrEmpty(RecipientName);
                bool? recipientAddressFilterPasses = string.IsNullOrEmpty(RecipientAddress);
                bool? recipientNameFilterDNCPasses = string.IsNullOrEmpty(RecipientNameDNC);
                bool? recipientAddressFilterDNCPasses = string.IsNullOrEmpty(RecipientAddressDNC);

                if (recipientFilterPasses == false || recipientAddressFilterPasses == false || recipientNameFilterDNCPasses == false || recipientAddressFilterDNCPasses == false)
                {
                    var recipients = mail.Recipients;

                    if (recipients != null)
                    {
                        for (var i = 1; i <= recipients.Count; i++)
                        {
                            var mailRecipient = recipients[i];
                            if (mailRecipient == null)
                                continue;
                            var recipientEmailAddress = MailWrapper.GetRecipientSMTPAddress(mailRecipient);

                            recipientFilterPasses |= IsValidProperty(RecipientName, mailRecipient.Name);
                            recipientAddressFilterPasses |= IsValidProperty(RecipientAddress, recipientEmailAddress);
                            recipientNameFilterDNCPasses |= IsValidProperty(RecipientNameDNC, mailRecipient.Name, ComparisonOperators.DoesNotContain);
                            recipientAddressFilterDNCPasses |= IsValidProperty(RecipientAddressDNC, recipientEmailAddress, ComparisonOperators.DoesNotContain);
                        }
                    }
                }

                // Evaluate Subject
                var subjectFilterPasses = string.IsNullOrEmpty(Subject) || IsValidProperty(Subject, mail.Subject);
                var subjectFilterDNCPasses = string.IsNullOrEmpty(SubjectDNC) || IsValidProperty(SubjectDNC, mail.Subject, ComparisonOperators.DoesNotContain);

                // Evaluate MessageHeader
                var messageHeaderFilterPasses = string.IsNullOrEmpty(MessageHeader);
                var messageHeaderFilterDNCPasses = string.IsNullOrEmpty(MessageHeaderDNC);
                if (!messageHeaderFilterPasses || !messageHeaderFilterDNCPasses)
                {
                    var header = MailWrapper.GetRDOMailHeader(mail);
                    messageHeaderFilterPasses = IsValidProperty(MessageHeader, header);
                    messageHeaderFilterDNCPasses = IsValidProperty(MessageHeaderDNC, header, ComparisonOperators.DoesNotContain);
                }

                // Evaluate Body
                var bodyFilterPasses = string.IsNullOrEmpty(Body) || IsValidProperty(Body, mail.Body);
                var bodyFilterDNCPasses = string.IsNullOrEmpty(BodyDNC) || IsValidProperty(BodyDNC, mail.Body, ComparisonOperators.DoesNotContain);

                result = senderFilterPasses && senderFilterDNCPasses && addressFilterPasses && addressDNCFilterPasses
                             && recipientFilterPasses == true &&
                             recipientNameFilterDNCPasses == true &&
                             recipientAddressFilterPasses == true &&
                             recipientAddressFilterDNCPasses == true &&
                             subjectFilterPasses && subjectFilterDNCPasses && messageHeaderFilterPasses && messageHeaderFilterDNCPasses
                             && bodyFilterPasses && bodyFilterDNCPasses;

            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return result;
        }
        /// <summary>
        /// Checks the mail's data as read into the EmailInfo: the text filters as for a MailItem,
        /// and the folder path, date, attachment count, sender type and read status.
        /// </summary>
        public bool IsValidMail(EmailInfo emailInfo)
        {
            // An unset text passes inside IsValidProperty, while a null value fails any text that
            // is set, including a DNC text.
            bool IsValidText(string filterText, string filterTextDNC, string value)
            {
                return IsValidProperty(filterText, value) && IsValidProperty(filterTextDNC, value, ComparisonOperators.DoesNotContain);
            }

            // Each recipient filter passes if any single recipient passes it.
            bool IsValidRecipients(string filterText, Func<EmailInfo.AdressInfo, string> value, ComparisonOperators comparisonOperator)
            {
                // Any over an empty Recipients list is false, so a set filter rejects a mail that
                // has no recipients.
                return string.IsNullOrEmpty(filterText) || emailInfo.Recipients.Any(r => IsValidProperty(filterText, value(r), comparisonOperator));
            }

            bool IsValidAttachmentCount(int count)
            {
                // Between includes both ends. Example: Value1 1 and Value2 3 pass counts 1, 2 and
                // 3 but not 0. Any other operator passes.
                switch (AttachmentCount.Operator)
                {
                    case AttachmentCountFilter.ComparisonOperators.LowerThan:
                        return count < AttachmentCount.Value1;
                    case AttachmentCountFilter.ComparisonOperators.Exactly:
                        return count == AttachmentCount.Value1;
                    case AttachmentCountFilter.ComparisonOperators.GreaterThan:
                        return count > AttachmentCount.Value1;
                    case AttachmentCountFilter.ComparisonOperators.Between:
                        return count >= AttachmentCount.Value1 && count <= AttachmentCount.Value2;
                    default:
                        return true;
                }
            }

            bool IsValidReadStatus()
            {
                // Any status type other than Read or Unread passes.
                switch (EmailReadStatus.StatusType)
                {
                    case EmailReadStatusFilter.StatusTypes.Read:
                        return emailInfo.EmailHasBeenRead;
                    case EmailReadStatusFilter.StatusTypes.Unread:
                        return !emailInfo.EmailHasBeenRead;
                    default:
                        return true;
                }
            }

            // The date filter compares calendar days, both ends included.
            bool IsValidDate()
            {
                // Only the date parts are compared. Example: a DateFrom on day D at 15:00 still
                // accepts a mail received on D at 09:00.
                return Date.Operator == DateFilter.ComparisonOperators.None ||
                       (emailInfo.ReceivedDate.Date >= Date.DateFrom.Date && emailInfo.ReceivedDate.Date <= Date.DateTo.Date);
            }

            try
            {
                // The checks stop at the first failure, so later values are never compared. Sender
                // name and address use SenderName and SenderAddress here, and the folder path is
                // matched against EmailPath.
                return IsValidText(SenderName, SenderNameDNC, emailInfo.Sender.Name)
                       && IsValidText(SenderAddress, SenderAddressDNC, emailInfo.Sender.Address)
                       && IsValidRecipients(RecipientName, r => r.Name, ComparisonOperators.Contains)
                       && IsValidRecipients(RecipientNameDNC, r => r.Name, ComparisonOperators.DoesNotContain)
                       && IsValidRecipients(RecipientAddress, r => r.Address, ComparisonOperators.Contains)
                       && IsValidRecipients(RecipientAddressDNC, r => r.Address, ComparisonOperators.DoesNotContain)
                       && IsValidText(Subject, SubjectDNC, emailInfo.Subject)
                       && IsValidText(MessageHeader, MessageHeaderDNC, emailInfo.MessageHeader)
                       && IsValidText(Body, BodyDNC, emailInfo.Body)
                       && IsValidText(EmailPath, EmailPathDNC, emailInfo.CurrentEmailFolderPath)
                       && IsValidDate()
                       && IsValidAttachmentCount(emailInfo.Attachments.Count)
                       && SenderEmailType.GetIsValid(emailInfo.SenderEmailType)
                       && IsValidReadStatus();
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
                // Any exception, including a null sub-object or a null Recipients list, is logged
                // and rejects the mail.
                return false;
            }
        }

        /// <summary>
        /// True for an embedded mail that the profile handles as a message, so it is saved as a
        /// message and not checked as an attachment.
        /// </summary>
        public bool IsValidEmbeddingType(Attachment attachmentO, RDOAttachment attachmentRDO, Profile.EmbeddedMessageHandlings embeddedMessageHandling)
        {
            // TreatAsAttachmentAndMessage makes both this and IsValidAttachmentEmbedding true, so
            // such a mail is handled as a message and also as an attachment.
            return GetIsEmbeddedMail(attachmentO, attachmentRDO) &&
                   (embeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsMessage || embeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage);
        }

        /// <summary>
        /// An embedded mail passes as an attachment only when the profile treats it as one.
        /// </summary>
        public bool IsValidAttachment(MailItem mail, Attachment attachment, Profile.EmbeddedMessageHandlings embeddedMessageHandling, bool allowNull = false)
        {
            // The embedding check runs first, and the content checks run only when it passes.
            // Passing null for the RDO side makes GetIsEmbeddedMail use the Outlook attachment.
            return IsValidAttachmentEmbedding(attachment, null, embeddedMessageHandling) && IsValidAttachment(mail, attachment, allowNull);
        }

        public bool IsValidAttachment(RDOAttachment attachment, Profile.EmbeddedMessageHandlings embeddedMessageHandling, bool allowNull = false)
        {
            // Passing null for the Outlook side makes GetIsEmbeddedMail read the RDO attachment's
            // type.
            return IsValidAttachmentEmbedding(null, attachment, embeddedMessageHandling) && IsValidAttachment(attachment, allowNull);
        }

        private static bool GetIsEmbeddedMail(Attachment attachmentO, RDOAttachment attachmentRDO)
        {
            // The Outlook attachment takes precedence and the RDO one is read only when it is
            // null. If both are null the result is false, which counts as not embedded.
            return attachmentO != null ? attachmentO.Type == OlAttachmentType.olEmbeddeditem
                : attachmentRDO != null && attachmentRDO.Type == rdoAttachmentType.olEmbeddedItem;
        }

        private static bool IsValidAttachmentEmbedding(Attachment attachmentO, RDOAttachment attachmentRDO, Profile.EmbeddedMessageHandlings embeddedMessageHandling)
        {
            // A non-embedded attachment always passes this check. An embedded mail passes only
            // under the two handlings that include attachment.
            return !GetIsEmbeddedMail(attachmentO, attachmentRDO) ||
                   embeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachment || embeddedMessageHandling == Profile.EmbeddedMessageHandlings.TreatAsAttachmentAndMessage;
        }

        /// <summary>
        /// Angle brackets in a filter text may only hold the operators &lt;AND&gt;, &lt;OR&gt;,
        /// &lt;UND&gt; and &lt;ODER&gt;.
        /// </summary>
        public static bool GetContainsValidPlaceHolders(string filterText, bool evaluateLeadingAndTrailingSpaces)
        {
            // A null or empty text has no brackets and passes.
            if (string.IsNullOrEmpty(filterText))
                return true;
            if (evaluateLeadingAndTrailingSpaces)
                filterText = filterText.Trim();
            var operators = new[] { "<AND>", "<OR>", "<UND>", "<ODER>" };
            // Each bracketed run holding no inner bracket must be one of the four operators,
            // matched case-sensitively. Example: "a<OR>b" passes and "a<and>b" fails. A lone "<"
            // with no closing bracket is not matched, so "a<b" passes.
            return System.Text.RegularExpressions.Regex.Matches(filterText, "<[^<>]*>").Cast<System.Text.RegularExpressions.Match>().All(m => operators.Contains(m.Value));
        }

        private bool IsValidProperty(string filterText, string propertyValue, ComparisonOperators comparisonOperator = ComparisonOperators.Contains)
        {
            // Supplies the instance's EvaluateLeadingAndTrailingSpaces setting to the static
            // overload.
            return IsValidProperty(filterText, propertyValue, comparisonOperator, EvaluateLeadingAndTrailingSpaces);
        }

        public static bool IsValidProperty(string filterText, string propertyValue, ComparisonOperators comparisonOperator, bool evaluateLeadingAndTrailingSpaces)
        {
            // The whole text is trimmed before the empty check, so a text of only spaces counts as
            // unset when spaces are not kept. When spaces are kept, " " stays a real term.
            if (!evaluateLeadingAndTrailingSpaces)
                filterText = filterText.Trim();
            if (filterText == "")
                return true;
            // A null value fails a set filter under both operators.
            if (propertyValue == null)
                return false;

            var result = true;
            // The replacements are case-sensitive, so "<und>" or "<and>" stay literal text to
            // search for.
            filterText = filterText.Replace("<UND>", "<AND>");
            filterText = filterText.Replace("<ODER>", "<OR>");

            // AND is split first, so it binds more loosely than OR: "a<OR>b<AND>c" means (a or b)
            // and c. RemoveEmptyEntries drops empty pieces, so "a<AND><AND>b" gives two groups,
            // and a text of just "<AND>" gives none and passes.
            var andParams = filterText.Split(new[] { "<AND>" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!evaluateLeadingAndTrailingSpaces)
                andParams = andParams.Select(p => p.Trim()).ToList();

            // The loop stops at the first group that fails, and every group must pass.
            foreach (var andParam in andParams)
            {
                if (!IsValidOrProperty(andParam, propertyValue, comparisonOperator, evaluateLeadingAndTrailingSpaces))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Tests one AND group: it splits the group on OR and reports whether any term occurs
        /// (Contains) or whether no term occurs (DoesNotContain).
        /// </summary>
        private static bool IsValidOrProperty(string filterText, string propertyValue, ComparisonOperators comparisonOperator, bool evaluateLeadingAndTrailingSpaces)
        {
            bool result;
            var orParams = filterText.Split(new[] { "<OR>" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!evaluateLeadingAndTrailingSpaces)
                orParams = orParams.Select(p => p.Trim()).ToList();
            // apply OR filter:
            if (comparisonOperator == ComparisonOperators.Contains)
            {
                result = false;
                foreach (var orParam in orParams)
                {
                    // The match is a case-insensitive substring search in the current culture. A
                    // term that trims to empty is found at index 0 in any value.
                    if (propertyValue.IndexOf(orParam, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        result = true;
                        break;
                    }
                }

            }
            else
            {
                // A DoesNotContain group passes only if none of its terms occurs. Because every
                // AND group must pass, <AND> and <OR> both require every term to be absent under
                // this operator. Example: DNC "spam<OR>ad" with subject "Ad offer" fails.
                result = true;
                foreach (var orParam in orParams)
                {
                    if (propertyValue.IndexOf(orParam, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only by-value attachments larger than zero can count as visible. Any other type, a zero
        /// size, or a null attachment gives false.
        /// </summary>
        public static bool IsVisibleAttachment(MailItem mail, Attachment attachment)
        {
            var result = false;
            if (attachment != null && attachment.Size > 0 && attachment.Type == OlAttachmentType.olByValue)
            {
                // The value read here is compared below with "cid:" references in the HTML body.
                dynamic contentIdValue = attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                // An attachment referenced from the HTML body is treated as inline and not
                // visible. string.Contains is case-sensitive here, so the reference must match
                // "cid:" and the value exactly.
                if (!string.IsNullOrWhiteSpace(contentIdValue.ToString()) && mail.HTMLBody.Contains("cid:" + contentIdValue))
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }
        public bool IsValidAttachment(MailItem mail, Attachment attachment, bool allowNull = false)
        {
            // A null attachment passes only when allowNull is set; otherwise the result stays
            // false.
            var result = attachment == null && allowNull;
            try
            {
                if (attachment != null)
                {
                    // The checks short-circuit in order: visibility, then size, then the filename
                    // texts.
                    var isVisible = IsVisibleAttachment(mail, attachment);
                    result = isVisible
                             && IsValidAttachmentSize(attachment, null)
                             && IsValidProperty(Filename, attachment.FileName)
                             && IsValidProperty(FilenameDNC, attachment.FileName, ComparisonOperators.DoesNotContain);
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return result;
        }
        public bool IsValidAttachment(RDOAttachment attachment, bool allowNull = false)
        {
            var result = attachment == null && allowNull;
            try
            {
                if (attachment != null)
                {
                    // RDO attachments use their Hidden flag in place of the inline-reference test
                    // done for Outlook attachments.
                    result = !attachment.Hidden
                             && IsValidAttachmentSize(null, attachment)
                             && IsValidProperty(Filename, attachment.FileName)
                             && IsValidProperty(FilenameDNC, attachment.FileName, ComparisonOperators.DoesNotContain);
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            return result;
        }

        /// <summary>
        /// Sender and Address are read only by the MailItem and RDOMail overloads of IsValidMail,
        /// and they are not exported.
        /// </summary>
        public string Sender { get; set; } = "";
        public string Address { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Filename { get; set; } = "";
        /// <summary>
        /// SenderName and SenderAddress are read by the EmailInfo overload and are written to the
        /// export.
        /// </summary>
        public string SenderName { get; set; } = "";
        public string SenderAddress { get; set; } = "";
        public string RecipientName { get; set; } = "";
        public string RecipientAddress { get; set; } = "";
        public FileSizeFilter FileSize { get; set; } = new FileSizeFilter();
        public DateFilter Date { get; set; } = new DateFilter();
        public AttachmentCountFilter AttachmentCount { get; set; } = new AttachmentCountFilter();
        public SenderEmailTypeFilter SenderEmailType { get; set; } = new SenderEmailTypeFilter();
        public EmailReadStatusFilter EmailReadStatus { get; set; } = new EmailReadStatusFilter();
        /// <summary>
        /// EmailPath is matched only against EmailInfo.CurrentEmailFolderPath.
        /// </summary>
        public string EmailPath { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string EmailPathDNC { get; set; } = "";
        public string MessageHeader { get; set; } = "";
        public string Body { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string SenderNameDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string SenderAddressDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string SubjectDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string FilenameDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string RecipientNameDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string RecipientAddressDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string MessageHeaderDNC { get; set; } = "";
        /// <summary>
        /// DNC: Does Not Contain
        /// </summary>
        public string BodyDNC { get; set; } = "";

        /// <summary>
        /// Checks the size of whichever attachment is not null against FileSize. The global
        /// SizeType option chooses between the stored size and the length of the attachment data.
        /// </summary>
        private bool IsValidAttachmentSize(Attachment attachmentO, RDOAttachment attachmentRDO)
        {
            bool IsValidSize(int sizeInBytes)
            {
                switch (FileSize.Operator)
                {
                    case FileSizeFilter.ComparisonOperators.None:
                        return true;
                    case FileSizeFilter.ComparisonOperators.LowerThan:
                        return sizeInBytes < FileSize.Value1.GetFileSizeInBytes();
                    case FileSizeFilter.ComparisonOperators.GreaterThan:
                        return sizeInBytes > FileSize.Value1.GetFileSizeInBytes();
                    case FileSizeFilter.ComparisonOperators.Between:
                        // Between excludes both bounds, unlike the attachment count filter.
                        // Example: with bounds of 100 and 200 bytes, 150 passes while 100 and 200
                        // fail.
                        return sizeInBytes > FileSize.Value1.GetFileSizeInBytes() && sizeInBytes < FileSize.Value2.GetFileSizeInBytes();
                    default:
                        return true;
                }
            }
            // Returning early here avoids reading the attachment, including the costly data read
            // in Computed mode.
            if (FileSize.Operator == FileSizeFilter.ComparisonOperators.None)
                return true;
            try
            {
                #region Attachment 'size' property is always in bytes          
                if (Options.Instance.Filter.SizeType == Classes.Options.OptionsFilter.SizeTypes.Displayed)
                {
                    // The Outlook attachment is used when present; otherwise the RDO one must be
                    // non-null.
                    int size = attachmentO != null ? attachmentO.Size : attachmentRDO.Size;
                    return IsValidSize(size);
                }
                #endregion
                else // SizeTypes.Computed
                {
                    #region Attachment data length is used as computed size
                    if (attachmentO != null)
                    {
                        int computedSize = attachmentO.Size;
                        try
                        {
                            // The computed size is the Length of the value read from the
                            // attachment's data property. A null value leaves the Size property in
                            // place.
                            dynamic attachmentData = attachmentO.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");
                            if (attachmentData != null)
                            {
                                computedSize = attachmentData.Length;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failed read is logged, and the check goes on with the Size
                            // property.
                            ErrorLog.Instance.Add(new ErrorLogItem(ex));
                        }

                        return IsValidSize(computedSize);
                    }
                    // RDO attachments in Computed mode use FileSize.
                    return IsValidSize(attachmentRDO.FileSize);
                    #endregion
                }
            }
            catch (System.Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex));
            }
            // This line is reached only after an exception, so an attachment whose size cannot be
            // read fails the filter.
            return false;
        }

    }
}
