/*
 * Builds job log entries from a numeric message id, a status and printf-style parameters, and
 * saves them through native calls on Interop. The % operator fills the parameters one at a time,
 * matching each to the next specifier in the localized message text, and joins them with the "}<}"
 * delimiter. getFormattedMessage later splits them back and substitutes them into that text in
 * order. MJL.entry saves an entry and stores the id written back by the native call, while format
 * only builds one.
 */
using System;
using System.Text;

namespace NimbusCommon
{
    public static class MJL 
    {
        public static JLEntry entry(JLEntry e)
        {
            // EntryId is narrowed to int for the native call, and whatever it writes back replaces
            // it.
            int entryId = (int) e.EntryId; 
            Interop.saveJobEntryEx(e.JobId, e.Status, e.MessageId, e.Parameters, ref entryId);
            e.EntryId = entryId;
            return e;
        }

        public static JLEntry entry(Int64 jobId, int status, int messageId)
        {
            int entryId = 0;
            // Saved with empty parameters, so only the message id and status are recorded.
            Interop.saveJobEntryEx(jobId, status, messageId, "", ref entryId);
            return new JLEntry()
            {
                EntryId = entryId,
                JobId = jobId,
                MessageId = messageId,
                Status = status
            };
        }

        /// <summary>
        /// Not saved: EntryId stays 0 until the entry is passed to entry(JLEntry).
        /// </summary>
        public static JLEntry format(Int64 jobId, int status, int messageId)
        {
            return new JLEntry()
            {
                JobId = jobId,
                MessageId = messageId,
                Status = status
            };
        }
    }

    public class JLEntry
    {
        int status = 999;
        Int64 jobId = 0;
        string parameters = "";

        int param = 0;
        /// <summary>
        /// printfx matches one specifier from % up to the first letter, with no '%' or whitespace
        /// between, such as "%d" or "%5.2f".
        /// </summary>
        System.Text.RegularExpressions.Regex printfx = new System.Text.RegularExpressions.Regex(@"%[^%\s]*?[a-zA-Z]");
        System.Text.RegularExpressions.Regex delimx = new System.Text.RegularExpressions.Regex(@"\}<\}");

        int messageId = 0;

        Int64 entryId = 0;

        public int Status
        {
            set { status = value;  }
            get { return status; }
        }

        public Int64 JobId
        {
            get { return jobId; }
            set { jobId = value; }
        }

        public int MessageId
        {
            get { return messageId; }
            set { messageId = value; }
        }

        public Int64 EntryId
        {
            get { return entryId; }
            set { entryId = value; }
        }

        public string Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        private string getFormatter(int pos)
        {
            return printfx.Matches(getUnformattedMessage())[pos].ToString();
        }
        
        /// <summary>
        /// Mutates and returns the same entry so calls chain. With the message "Copied %d files to
        /// %s", e % 3 % "x" formats 3 with "%d" and "x" with "%s", and stores the two outputs as
        /// first}&lt;}second.
        /// </summary>
        public static JLEntry operator %(JLEntry e, object o) {
            System.Text.StringBuilder output = new System.Text.StringBuilder(1024);
            Interop.printfStyle(e.getFormatter(e.param++), o.ToString(), output);
            if (e.parameters.Length == 0) e.parameters = output.ToString();
            else
            {
                e.parameters += @"}<}";
                e.parameters += output;
            }
            return e;
        }

        /// <summary>
        /// Needed before filling the same entry again, or the next % uses the specifier after the
        /// last one filled.
        /// </summary>
        public void resetParams() {
            param = 0;
            parameters = "";
        }

        public string getUnformattedMessage()
        {
            int iLen = Interop.STR_LEN;
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(iLen);

            // A non-zero result and an empty buffer both count as not found; iLen starts at the
            // buffer's capacity.
            if (
                    Interop.getNativeLocalizedString(
                        messageId,
                        "en",
                        "us",
                        buffer,
                        ref iLen)!=0
                        || buffer.Length == 0
                    )
            {
                throw new Exception("Localized message " + messageId + " not found");
            }

            return buffer.ToString();
        }

        public string getFormattedMessage()
        {
            // With no message id, the stored parameters are the whole text.
            if (messageId == 0) return parameters;

            string format = getUnformattedMessage();
            string[] lparams = delimx.Split(parameters);

            foreach (string p in lparams) {
                // Each call replaces only the first specifier left, so the parameters land in
                // order.
                format = printfx.Replace(format, p, 1);
            }

            format = format.Replace("%%","%"); //%% is an escaped % sign.

            return format;
        }
    }
}
