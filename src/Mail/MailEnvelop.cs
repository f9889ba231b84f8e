/*
 * Plain data holder for one message header: id, date, from, subject, an unread flag and integer
 * atts.
 */
using System;

namespace TBMultiFunctionLibrary.Mail
{
    public class MailEnvelop
    {
        public string id;
        public DateTime date;
        public string from;
        public string subject;
        public bool unread;
        public int atts;
    }
}
