using System;

namespace WKRace.Client
{
    /// <summary>
    /// What a player files, and what the client knows when they do.
    /// </summary>
    internal sealed class BugReportContext
    {
        public string Url;
        public Guid PlayerId;
        public byte[] Token;
        /// What is on screen and how this copy was built.
        public string Info;
        /// <summary>
        /// Read lazily, so the log is taken at the moment the report is sent.
        /// </summary>
        public Func<string> SessionLog;
    }
}
