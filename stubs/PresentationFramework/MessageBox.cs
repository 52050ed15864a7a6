// Stand-in for WPF's message box where WPF is not available (Mono):
// only the member ExcelLib calls. It writes "caption: text" to standard error.
using System;

namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
        }
    }
}
