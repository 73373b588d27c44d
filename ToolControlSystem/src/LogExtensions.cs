/*
 * Starts the shared Common log and writes a startup header to it. The log is self-hosted in the
 * given directory, optionally with a different file base name. It then records the entry program,
 * its version and local time between two star lines, followed by culture settings and the OS
 * version. A flush ends the header. The string properties can also be read on their own.
 */
using System;
using System.IO;
using System.Reflection;
using Common;

namespace ToolControlSystem
{
    public static class LogExtensions
    {
        public static void InitializeLog(string logDirectory, string fileBaseOverride = null)
        {
            if (fileBaseOverride is object)
            {
                Log.SelfHost(logDirectory, fileBaseOverride);
            }
            else
            {
                Log.SelfHost(logDirectory);
            }

            // The {0} placeholder appears twice, so the star line is written above and below the
            // identification line.
            Log.Write("{0}\n{1}\n{0}\n", "*****************************************************************************", CommonIdInfoString);
            Log.Write(CultureInfoString);
            Log.Write(OsVersionInfo);
            Log.Flush();
        }

        public static string CommonIdInfoString
        {
            get
            {
                // GetEntryAssembly can return null, in which case a placeholder name is used
                // instead of a file name.
                var location = Assembly.GetEntryAssembly()?.Location;
                var programName = location is object ? Path.GetFileName(location) : "no program entry";
                return $"{programName}, Version {VersionHelper.VersionString}, Local Time = {DateTime.Now}";
            }
        }

        public static string CultureInfoString
        {
            get
            {
                var info = System.Globalization.CultureInfo.CurrentCulture;
                // Records date and time patterns and separators of the current culture, for
                // reading date and time values in the log.
                return info is object ?
                    $"Culture settings\nName = {info.EnglishName}, ShortDatePattern = {info.DateTimeFormat.ShortDatePattern}, DateSeparator = {info.DateTimeFormat.DateSeparator}, ShortTimePattern = {info.DateTimeFormat.ShortTimePattern}, TimeSeparator = {info.DateTimeFormat.TimeSeparator}, KeyboardLayoutId = {info.KeyboardLayoutId}" :
                   "Current culture null";
            }
        }

        public static string OsVersionInfo
        {
            get
            {
                // Any exception becomes its message, so building the header never fails here.
                try
                {
                    return Environment.OSVersion.ToString();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }
    }
}
