// Stand-in of the EASendMail library (no registry serves it): the mail and error types only; SmtpProfile sends
// through System.Net.Mail.
using System;

namespace EASendMail
{
    public class SmtpMail
    {
        public string From { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string TextBody { get; set; }
    }

    public class SmtpServerException : Exception
    {
        public SmtpServerException(string errorCode, string message)
            : base($"{message} (error {errorCode})")
        {
        }
    }
}
