using System;

namespace Oblatix.ManicTime.Server
{
    public enum UrlMessageType
    {
        Info,
        Error
    }

    public static partial class Urls
    {
        /// <summary>
        /// The relative link of the page that shows the message, and leads back to returnUrl when
        /// one is given.
        /// </summary>
        public static string Message(string message, UrlMessageType type, string? returnUrl = null)
        {
            return "message?type=" + type.ToString().ToLowerInvariant() + "&text=" + Uri.EscapeDataString(message)
                + (returnUrl == null ? "" : "&returnUrl=" + Uri.EscapeDataString(returnUrl));
        }
    }
}
