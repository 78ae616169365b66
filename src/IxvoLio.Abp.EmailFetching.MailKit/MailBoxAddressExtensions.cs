/*
 * Serializes the mailbox entries of a MimeKit address list into a JSON array of objects, where a
 * holds the address and n the display name; group entries are skipped, and an empty list gives
 * "[]".
 */
using System.Collections.Generic;
using System.Text.Json;

namespace IxvoLio.Abp.EmailFetching.MailKit
{
    public static class MailBoxAddressExtensions
    {
        public static string ToStandardMailAddress(this MimeKit.InternetAddressList internetAddressList)
        {
            var list = new List<object>();
            foreach (var item in internetAddressList)
            {
                if (item is MimeKit.MailboxAddress mailbox)
                {
                    list.Add(new { a = mailbox.Address, n = mailbox.Name });
                }
            }
            return JsonSerializer.Serialize(list);
        }
    }
}
