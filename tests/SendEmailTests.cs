/*
 * Starts a netDumbster SMTP server on a random loopback port, points SmtpConfig.xml at it and runs
 * Send-Email. It then checks the single mail received: its subject, its To and Cc lists, and two
 * message parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using netDumbster.smtp;
using Xunit;

namespace Privobex.ProGet.ProGetDeploy.Tests
{
    public class SendEmailTests
    {
        [Fact]
        public void SendsHtmlWithPlainTextAlternativeToAllRecipients()
        {
            using (var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build())
            {
                // Written beside the test binaries, the folder that Module imports the module
                // from; the empty userName means no credentials are sent.
                File.WriteAllText(
                    Path.Combine(AppContext.BaseDirectory, "SmtpConfig.xml"),
                    "<smtp><host>127.0.0.1</host><port>" + server.Configuration.Port + "</port><enableSsl>false</enableSsl>"
                    + "<userName /><password /><from>deploy@example.com</from></smtp>");

                Module.Run("Send-Email -To a@example.com,b@example.com -Cc c@example.com -Subject Deployed -Message 'plain text' -HtmlMessage '<b>html</b>'");

                var mail = Assert.Single(server.ReceivedEmail);
                Assert.Equal("Deployed", mail.Subject);
                Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Equal(new[] { "c@example.com" }, mail.CcAddresses.Select(a => a.Address));
                // The test requires the HTML part to come first and the plain text part second.
                Assert.Equal(2, mail.MessageParts.Length);
                Assert.Equal("<b>html</b>", mail.MessageParts[0].BodyData.Trim());
                Assert.Equal("plain text", mail.MessageParts[1].BodyData.Trim());
            }
        }
    }
}
