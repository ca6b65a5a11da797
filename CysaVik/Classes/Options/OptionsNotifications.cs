/*
 * SMTP account settings for notifications that can build a ready SmtpClient. Password holds the
 * encrypted form: GetPasswordEncrypted produces it, and GetPasswordDecrypted reverses it with the
 * same built-in key. Values must therefore go through GetPasswordEncrypted before they are stored.
 */
using System.Net.Mail;

namespace CysaVik.Classes.Options
{
    public class OptionsNotifications
    {
        const string cEncryptionPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";

        public enum AccountTypes
        {
            Standard,
            Custom,
        }

        public AccountTypes AccountType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool EnableSSL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public OptionsNotifications()
        {
            AccountType = AccountTypes.Standard;
            Host = "";
            Port = 25;
            EnableSSL = false;
            UserName = "";
            Password = "";
        }

        public static string GetPasswordEncrypted(string password)
        {
            return AESEncryption.Encrypt(password, cEncryptionPassword);
        }

        public string GetPasswordDecrypted()
        {
            // A null or empty value skips decryption and gives an empty password.
            if (string.IsNullOrEmpty(Password))
                return "";
            return AESEncryption.Decrypt(Password, cEncryptionPassword);
        }

        public SmtpClient GetSmtpClientFromOptionsNotifications()
        {
            // Credentials are set even when the user name is empty, and mail is sent over the
            // network rather than to a pickup folder.
            return new SmtpClient
            {
                Host = Host,
                Port = Port,
                EnableSsl = EnableSSL,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Credentials = new System.Net.NetworkCredential(UserName, GetPasswordDecrypted()),
                Timeout = 20000,  // 20 Sekunden                                                                                         
            };
        }
    }
}
