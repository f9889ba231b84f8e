/*
 * Plain data holder for an attachment: an integer position plus path and name strings.
 */
namespace TBMultiFunctionLibrary.Mail
{
    public class MailAttach
    {
        public int position;
        public string path;
        public string name;
    }
}
