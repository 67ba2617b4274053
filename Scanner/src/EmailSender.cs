using System;
using System.Net;
using System.Net.Mail;

namespace Scanner
{
    //
    // Sends a mail over SMTP with the settings sEmail (sender and user), sPassword, sServer, sPort; no SSL (ports 25,
    // 587, 4666). Attachments are comma-joined file names. Returns 0 when sent, -1 otherwise.
    //
    static class EmailSender
    {
        public static int Send(string server, int port, string from, string password, string attachments, string to, string subject, string body)
        {
            try
            {
                using (MailMessage mail = new MailMessage(from, to, subject, body))
                using (SmtpClient smtp = new SmtpClient(server, port))
                {
                    foreach (string file in attachments.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        mail.Attachments.Add(new Attachment(file.Trim()));
                    if (password.Length > 0) smtp.Credentials = new NetworkCredential(from, password);
                    smtp.Send(mail);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("E-mail to " + to + " not sent: " + ex.Message);
                return -1;
            }
        }
    }
}
