/*
 * Builds the administrator mail for a dictation that speech recognition rejected, from the item
 * information given to the constructor. The subject names only the file, while the body gives the
 * full path, the rejection code as number and name, and the reason.
 */
using System.Collections.Generic;
using System.IO;
using Zentevik.GALNENIA.SpeechExec.Recognition;

namespace SEEDNSSrServerImpl.Mail
{
    public class RejectedJobEmailItemBuilder : IEmailItemBuilder
    {
        private readonly RecognitionItemInformation _recognitionItemInformation;

        public RejectedJobEmailItemBuilder(RecognitionItemInformation recognitionItemInformation)
        {
            _recognitionItemInformation = recognitionItemInformation;
        }

        public IEnumerable<EmailItem> BuildEmails()
        {
            var info = _recognitionItemInformation;
            // Gives null when no administrator address is set, as ToAdministrators does.
            return EmailItem.ToAdministrators(
                "Dictation rejected by speech recognition: " + Path.GetFileName(info.OriginalDictationPath),
                $"The speech recognition service rejected the dictation '{info.OriginalDictationPath}'.\r\n" +
                $"Rejection code: {(int)info.RejectionCode} ({info.RejectionCode})\r\n" +
                $"Reason: {info.RejectionReason}");
        }
    }
}
