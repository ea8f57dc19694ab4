using MetroPlayOutServer.Properties;
using System;
using System.Net.Mail;

namespace MetroPlayOutServer.Mail
{
    /// <summary>
    /// Sends operator mail through the SMTP server of the settings MailServer and MailPort.
    /// </summary>
    public static class MailSender
    {
        /// <summary>
        /// A failure is logged, never thrown.
        /// </summary>
        public static void SendMessage(string subject, string body)
        {
            try
            {
                using (var client = new SmtpClient(Settings.Default.MailServer, Settings.Default.MailPort))
                {
                    client.Send(Settings.Default.MailFrom, Settings.Default.MailTo, subject, body);
                }
                Logger.Info($"Mail '{subject}' sent to {Settings.Default.MailTo}");
            }
            catch (Exception e)
            {
                Logger.Error($"Mail '{subject}' to {Settings.Default.MailTo} failed", e);
            }
        }
    }
}
