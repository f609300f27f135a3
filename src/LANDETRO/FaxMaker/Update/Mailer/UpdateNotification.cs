using LANDETRO.FaxMaker.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace LANDETRO.FaxMaker.Update.Mailer
{
    /// <summary>
    /// Mails the update notifications through the SMTP server of system.net/mailSettings
    /// </summary>
    public class UpdateNotification
    {
        public List<string> EmailRecipients { get; set; }

        public void SendNewUpdatesEmail(IEnumerable<UpdateDefinition> updates)
        {
            Send("New updates are available", updates);
        }

        public void SendUpdatesInstalledEmail(IEnumerable<UpdateDefinition> updates)
        {
            Send("Updates have been installed", updates);
        }

        public void SendUpdatesFailedEmail(IEnumerable<UpdateDefinition> updates)
        {
            Send("Updates have failed to install", updates);
        }

        private void Send(string subject, IEnumerable<UpdateDefinition> updates)
        {
            // No recipients (none configured, or the settings could not be read): nothing to send.
            if (EmailRecipients == null || EmailRecipients.Count == 0)
            {
                return;
            }

            using (var message = new MailMessage())
            using (var client = new SmtpClient())
            {
                // A malformed address throws FormatException before anything is sent.
                EmailRecipients.ForEach(message.To.Add);
                message.Subject = "LANDETRO FaxMaker: " + subject;
                // One line per update. {2:d} is the short date of the current culture.
                message.Body = string.Join("\n", updates.Select(u =>
                    string.Format("{0} (update {1}, released {2:d}): {3}", u.Name, u.Number, u.ReleaseDate, u.Description)));
                client.Send(message);
            }
        }
    }
}
