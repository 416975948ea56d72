/*
 * Builds an SmtpClient and the sender of a MailMessage from SmtpConfig.xml, which must sit in the
 * folder of the assembly that holds this class. Each call loads the file again, so a changed file
 * takes effect on the next call.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Xml.Linq;

namespace Privobex.ProGet.ProGetDeploy.Local
{
    /// <summary>
    /// Reads the SMTP settings from SmtpConfig.xml beside the module assembly.
    /// </summary>
    internal static class SmtpConfig
    {
        public static SmtpClient CreateClient()
        {
            var config = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(SmtpConfig).Assembly.Location), "SmtpConfig.xml")).Root;

            // The int and bool casts throw ArgumentNullException when port or enableSsl is
            // missing; a missing host gives null.
            var client = new SmtpClient((string)config.Element("host"), (int)config.Element("port"));
            client.EnableSsl = (bool)config.Element("enableSsl");

            var userName = (string)config.Element("userName");
            // A missing or empty userName leaves Credentials unset.
            if (!string.IsNullOrEmpty(userName))
            {
                client.Credentials = new NetworkCredential(userName, (string)config.Element("password"));
            }

            return client;
        }

        public static MailMessage CreateMessage()
        {
            var config = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(SmtpConfig).Assembly.Location), "SmtpConfig.xml")).Root;

            return new MailMessage { From = new MailAddress((string)config.Element("from")) };
        }
    }
}
