/*
 * Opens a link by running open_browser.bat from the application's base directory, passing the link
 * as one quoted argument with no console window. If starting that process throws, the link goes to
 * the shell's open verb instead, and neither path waits for the started process.
 */
using AgentNotifications.Properties;
using System;
using System.Diagnostics;
using System.IO;

namespace AgentNotifications
{
    static public class OpenHelper
    {
        public static void OpenDefault(string link)
        {
            using (Process Proc = new Process())
            {
                Proc.StartInfo.UseShellExecute = true;
                Proc.StartInfo.FileName = link;
                Proc.StartInfo.Arguments = "";
                Proc.StartInfo.Verb = "open";
                Proc.Start();
            }
        }

        public static void Open(string link)
        {
            try
            {
                var filename = Path.Combine(AppContext.BaseDirectory, "open_browser.bat");

                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = filename;
                    // Double quotes are removed so the whole link stays one argument: a"b is
                    // passed as "ab", and a null link becomes an empty quoted pair.
                    process.StartInfo.Arguments = "\"" + link?.Replace("\"", "") + "\"";
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                }
            }
            catch (Exception)
            {
                OpenDefault(link);
            }
        }
    }
}
