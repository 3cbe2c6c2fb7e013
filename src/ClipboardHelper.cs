using System.Runtime.InteropServices;
using System.Threading;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    internal static class ClipboardHelper
    {
        /// <summary>
        /// Three tries in total, including the first one.
        /// </summary>
        private const int Attempts = 3;
        private const int RetryDelayMs = 50;

        /// <summary>
        /// Put text on the clipboard, retrying briefly when another process holds
        /// it. Returns false only after repeated failures.
        /// </summary>
        public static bool TrySetText(string text)
        {
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    System.Windows.Clipboard.SetText(text);
                    return true;
                }
                catch (ExternalException)
                {
                    // Sleep only between attempts, so the final failure returns at once; worst
                    // case adds two 50 ms waits.
                    if (attempt < Attempts) Thread.Sleep(RetryDelayMs);
                }
            }
            return false;
        }
    }
}
