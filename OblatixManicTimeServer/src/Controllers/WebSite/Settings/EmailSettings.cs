/*
 * Fills a website email-settings object from a global app settings snapshot, copying sender, SMTP
 * provider, port, host, SSL and username values and deriving the enabled flags from which values
 * are present.
 */
using Oblatix.ManicTime.Server.Global.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings;

public class EmailSettings
{
    public bool MailingEnabled { get; set; }
    public string FromMail { get; set; }
    public string FromMailAddress { get; set; }
    public int PredefinedSmtpProviderId { get; set; }
    public int? Port { get; set; }
    public string HostName { get; set; }
    public bool SslEnabled { get; set; }
    public bool AuthEnabled { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }

    public EmailSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        FromMail = settingsSnapshot.GetEmailFromDisplayName();
        FromMailAddress = settingsSnapshot.GetEmailFromAddress();
        PredefinedSmtpProviderId = settingsSnapshot.GetEmailSmtpProviderId();
        Port = settingsSnapshot.GetEmailPort();
        HostName = settingsSnapshot.GetEmailHostName();
        // Mailing counts as enabled whenever a host name is stored, even an empty one.
        MailingEnabled = HostName != null;
        SslEnabled = settingsSnapshot.GetEmailSslEnabled();
        Username = settingsSnapshot.GetEmailUsername();
        // Auth needs both username and password non-null; the stored password is only tested here,
        // never copied into Password.
        AuthEnabled = Username != null && settingsSnapshot.GetEmailPassword() != null;
        Password = "xxxxxxxxx";
    }
}
