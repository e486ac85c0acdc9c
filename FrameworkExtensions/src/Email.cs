/*
 * Exposes email support and sending as static members that forward straight to Platform.Services.
 * An omitted subject, content or finished callback is passed on as null.
 */
using System;

namespace FrameworkExtensions
{
    public static class Email
    {
        public static bool IsEmailSupported
        {
            get { return Platform.Services.IsEmailSupported; }
        }

        public static void SendEmail(
            String destAddress,
            String subject = null,
            String content = null,
            Action<EmailSendResult> finished = null
        )
        {
            Platform.Services.SendEmail(destAddress, subject, content, finished);
        }
    }
}
