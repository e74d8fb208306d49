/*
 * Small static helpers. One resolves a configured path against a base folder, the application
 * folder or a user environment variable. One checks whether a process with a matching name is
 * running. One reads the executable's link time from its PE header, which Globals uses to build
 * its version string.
 */
using System;
using System.Linq;
using LATTE;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace AurixFlasher
{
    class SupportClass
    {
        /// <summary>
        /// Picks the rule from sPath2's form. A '$' anywhere makes the first segment an environment
        /// variable, read at user level and else from the process. A leading ".." resolves against
        /// Globals.sAppPath. A leading "." or anything else resolves against sPath1.
        /// </summary>
        public static string PathCombine(string sPath1, string sPath2)
        {
            if (Path.IsPathRooted(sPath2))
            {
                // Drops leading separators from rooted paths such as "\cfg". A drive path such as
                // "C:\cfg" keeps its form, and Path.Combine later returns it unchanged.
                sPath2 = sPath2.TrimStart(Path.DirectorySeparatorChar);
                sPath2 = sPath2.TrimStart(Path.AltDirectorySeparatorChar);
            }

            if (sPath2.Contains('$'))
            {
                string[] delimiters = { "$", " ", "/", "\\" };
                // Example: "$TOOLS/bin/x.exe" splits into TOOLS, bin and x.exe, then TOOLS is
                // replaced by the variable's value and the parts are joined. Spaces also split, so
                // a segment containing a space becomes two folders.
                string[] delims = sPath2.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                // If the variable isn't set at all the value is null, and Path.Combine then throws
                // ArgumentNullException.
                string variable = delims[0].Trim();
                delims[0] = Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.User) ?? Environment.GetEnvironmentVariable(variable);
                sPath2 = "";
                foreach (string d in delims)
                {
                    sPath2 = Path.Combine(sPath2, d);
                }

                return sPath2;
            }
            else if (sPath2.StartsWith(".."))
            {
                string tempPath = Path.Combine(Globals.sAppPath, sPath2);
                string[] delimiters = { "/", "\\" };
                string[] delims = tempPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                // Elementl niza bi trebao izgledati ovako:
                // C:" "DOUT" "ODS_T32_Flaxed" "DCRF_Scripts
                // Ukloniti bi trebalo ".." i jedan element pre njega
                int j = 0;
                // Example: with sAppPath "C:\Tools\App\" and "..\Cfg\a.json" the parts are C:,
                // Tools, App, .., Cfg and a.json. A drive such as C: becomes "C:\", and the ".."
                // removes itself and App. j steps back two, so the next element is checked at its
                // new index.
                foreach (var element in delims)
                {
                    if (delims[j].EndsWith(":"))
                    {
                        delims[j] = delims[j] + "\\";
                    }
                    else if (delims[j].Contains(".."))
                    {
                        delims[j - 1] = "";
                        delims = delims.Take(j - 1).Concat(delims.Skip(j + 1)).ToArray();
                        j -= 2;
                    }
                    j = j + 1;
                }

                tempPath = delims[0];
                foreach (var d in delims)
                {
                    // delims[0] both seeds the path and is added again by the loop; combining
                    // "C:\" with "C:\" yields "C:\", so the example above ends as
                    // C:\Tools\Cfg\a.json.
                    tempPath = Path.Combine(tempPath, d);
                }

                return tempPath;
            }
            else if (sPath2.StartsWith("."))
            {
                // ".\cfg" becomes "cfg" and is placed under sPath1.
                sPath2 = sPath2.Remove(0, 1);
                sPath2 = sPath2.TrimStart(Path.DirectorySeparatorChar);
                sPath2 = sPath2.TrimStart(Path.AltDirectorySeparatorChar);

                return Path.Combine(sPath1, sPath2);
            }
            else
            {
                return Path.Combine(sPath1, sPath2);
            }
        }

        public static bool IsProcessOpen(string name)
        {
            foreach (Process clsProcess in Process.GetProcesses())
            {
                // Case-sensitive substring match on the name without extension, so "flash" also
                // matches "flasher".
                if (clsProcess.ProcessName.Contains(name))
                {
                    return true;
                }
            }
            return false;
        }

        public static DateTime GetLinkerTime(TimeZoneInfo target = null)
        {
            var filePath = Assembly.GetExecutingAssembly().Location;
            // Offset 60 of the DOS header holds the file offset of the PE signature. The link
            // timestamp lies 8 bytes after it, past the 4-byte signature and the Machine and
            // NumberOfSections fields, stored as seconds since 1970 UTC.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            // Only the first 2048 bytes are read, so the PE header must start within them.
            var buffer = new byte[2048];

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            var offset = BitConverter.ToInt32(buffer, c_PeHeaderOffset);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + c_LinkerTimestampOffset);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);

            var tz = target ?? TimeZoneInfo.Local;
            // Converted to the given zone, or to the local zone when target is null.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);

            return localTime;
        }
    }
}
