/*
 * Collects every message written through Trace from construction until disposal, so tests can
 * search the output line by line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RS.Enterprise.Common.ClientServer.Tests
{
    /// <summary>
    /// Records what is written through System.Diagnostics.Trace while it is alive (the library's logger writes there).
    /// </summary>
    public sealed class TraceCapture : TraceListener
    {
        /// <summary>
        /// Trace writes may come from other threads, so every access to this buffer takes its lock.
        /// </summary>
        private readonly StringBuilder mText = new StringBuilder();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            lock (mText) { mText.Append(message); }
        }

        public override void WriteLine(string message)
        {
            lock (mText) { mText.AppendLine(message); }
        }

        public IList<string> Lines
        {
            // Splitting on the platform newline matches what AppendLine adds, and text from Write
            // calls joins the current line.
            get { lock (mText) { return mText.ToString().Split(Environment.NewLine).ToList(); } }
        }

        public string LineWith(string text)
        {
            // Returns null when no captured line contains the text.
            return Lines.FirstOrDefault(l => l.Contains(text));
        }

        protected override void Dispose(bool disposing)
        {
            // Without this, the global listener list would keep this instance receiving output
            // after disposal.
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
