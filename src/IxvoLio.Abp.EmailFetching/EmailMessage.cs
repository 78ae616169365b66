/*
 * Holds the data of one fetched email as the message store saves it, including each attachment's
 * name, type and stored path. It also has the empty marker type that names the attachment blob
 * container, and the event payload, which carries only a message id.
 */
using System;
using System.Collections.Generic;

namespace IxvoLio.Abp.EmailFetching
{
    public class EmailMessage
    {
        public EmailMessage(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public string Subject { get; set; }
        public string Account { get; set; }
        public uint Uid { get; set; }
        public string MessageId { get; set; }
        public DateTime Date { get; set; }
        public string HtmlBody { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        /// <summary>
        /// Starts as an empty list, so a message with no attachments reads back as empty rather
        /// than null.
        /// </summary>
        public List<EmailMessageAttachment> Attachments { get; set; } = new List<EmailMessageAttachment>();
    }

    public class EmailMessageAttachment
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        /// <summary>
        /// The tests find the file under blobs/AttachmentContainer, combined with this value.
        /// </summary>
        public string FilePath { get; set; }
    }

    public class AttachmentContainer
    {
    }

    public class FetchEmailMessageEto
    {
        public Guid Id { get; set; }
    }
}
