using System;
using System.Text;

namespace ProductionApp
{
    /// <summary>
    /// The stored password is the Base64 form of its UTF-8 text, as the settings QR code carries it.
    /// </summary>
    public static class PasswordHelper
    {
        public static string DecodePassword(string password)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(password ?? string.Empty));
        }
    }
}
