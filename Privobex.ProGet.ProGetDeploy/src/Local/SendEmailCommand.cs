/*
 * Cmdlet that sends one email over SMTP for each pipeline record. BeginProcessing fills in
 * defaults and creates one client from SmtpConfig, so it must run before ProcessRecord.
 * ProcessRecord builds a message from SmtpConfig, adds the recipients, chooses an HTML or plain
 * body and sends it synchronously. Dispose releases the shared client.
 */
using System.Linq;
using System.Management.Automation;
using System.Net.Mail;
using System.Net.Mime;

namespace Privobex.ProGet.ProGetDeploy.Local
{
    [Cmdlet(VerbsCommunications.Send, "Email")]
    public sealed class SendEmailCommand : PSCmdlet, System.IDisposable
    {
        /// <summary>
        /// Null until BeginProcessing, which is why Dispose checks it; it is then reused by every
        /// record.
        /// </summary>
        private SmtpClient client;

        [Parameter(Mandatory = true, Position = 1)]
        public string[] To { get; set; }
        [Parameter(Mandatory = true, Position = 2)]
        public string Subject { get; set; }
        [Parameter(Position = 3)]
        public string Message { get; set; }
        [Parameter(Position = 4)]
        public string HtmlMessage { get; set; }
        [Parameter]
        public string[] Cc { get; set; }
        [Parameter]
        public string[] Bcc { get; set; }

        protected override void BeginProcessing()
        {
            // These defaults let ProcessRecord assign Subject and loop over Cc and Bcc without
            // null checks.
            if (this.Subject == null)
                this.Subject = string.Empty;
            if (this.Cc == null)
                this.Cc = new string[0];
            if (this.Bcc == null)
                this.Bcc = new string[0];

            this.client = SmtpConfig.CreateClient();
        }
        protected override void ProcessRecord()
        {
            var message = SmtpConfig.CreateMessage();

            foreach (var email in this.To)
            {
                // An invalid address throws here, before anything is sent.
                message.To.Add(email);
            }
            foreach (var email in this.Cc)
            {
                message.CC.Add(email);
            }
            foreach (var email in this.Bcc)
            {
                message.Bcc.Add(email);
            }

            message.Subject = this.Subject;
            // When both texts are set, the result is an HTML body plus a text/plain alternate
            // view. When only Message is set, the else branch gives a plain body.
            if (!string.IsNullOrWhiteSpace(this.HtmlMessage))
            {
                message.IsBodyHtml = true;
                message.Body = this.HtmlMessage;
                if (!string.IsNullOrWhiteSpace(this.Message))
                    message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(this.Message, new ContentType("text/plain")));
            }
            else
            {
                message.Body = this.Message;
            }

            // For To = a@x, b@y this shows "Sending email to a@x;b@y...".
            this.WriteHost("Sending email to {0}...", string.Join(";", this.To));
            // Send blocks; a failure throws, so "Email sent." is skipped.
            this.client.Send(message);
            this.WriteHost("Email sent.");
        }
        public void Dispose()
        {
            if (this.client != null)
                this.client.Dispose();
        }
    }
}
