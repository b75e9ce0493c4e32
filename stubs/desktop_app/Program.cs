/*
 * Stand-in for the SP-CRM desktop app, which is outside code that can't be had here. The installer
 * embeds it as payload.zip and starts it after the install; it only records that it was started, in
 * started.txt beside itself, and then ends.
 */
using System;
using System.IO;

namespace DesktopApp
{
    internal static class Program
    {
        static void Main()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(dir, "started.txt"), "Started from " + dir + " in " + Environment.CurrentDirectory);
        }
    }
}
