/*
 * Decides whether a downloaded file may be opened by checking both its file-name extension and its
 * declared type against one block list of program and script types. A match on either one blocks
 * the file.
 */
using System;
using System.Linq;

namespace Valmeza
{
    public static class ShellInfo
    {
        // Extensions and MIME subtypes of programs and scripts.
        private static readonly string[] unsafeTypes = {
            "exe", "msi", "msp", "bat", "cmd", "com", "scr", "pif", "ps1", "psm1", "vbs", "vbe", "js", "jse",
            "wsf", "wsh", "jar", "sh", "hta", "cpl", "lnk", "reg", "msc", "app", "dll", "inf", "url",
            "application", "gadget", "appx", "appref-ms", "scf", "vb", "py", "pl",
            "x-msdownload", "x-msdos-program", "x-ms-installer", "x-msi", "x-executable", "x-sh", "x-bat",
            "javascript", "x-javascript", "java-archive", "vnd.microsoft.portable-executable" };

        /// <summary>
        /// "report.PDF" with "application/pdf" checks "pdf" twice and returns true. "a.tar.exe"
        /// checks only "exe" and returns false. A name without a dot checks "", which is not in the
        /// list.
        /// </summary>
        public static bool canOpen(string fileName, string fileType)
        {
            string name = fileName ?? "";
            int dot = name.LastIndexOf('.');
            return !isUnsafe(dot < 0 ? "" : name.Substring(dot + 1)) && !isUnsafe(fileType);
        }

        private static bool isUnsafe(string type)
        {
            // Takes "exe", ".exe" or "application/x-msdownload".
            string t = (type ?? "").Trim().ToLowerInvariant().TrimStart('.');
            // "application/x-msdownload" becomes "x-msdownload". With no slash, LastIndexOf gives
            // -1, so the whole string is kept.
            t = t.Substring(t.LastIndexOf('/') + 1);
            return unsafeTypes.Contains(t);
        }
    }
}
