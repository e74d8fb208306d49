using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AurixFlasher.Tests
{
    /// <summary>
    /// Runs the built AurixFlasher.exe as a child process, as the README's start command does, in a
    /// folder of its own that holds the Intel HEX files a test writes.
    /// </summary>
    public class Flasher : IDisposable
    {
        public const string NoDifference = "::Flash memory differences found: 0 Bytes";
        public const uint AppWords = 5120;    // 20 KB: crosses a logical sector and fills both look-up tables
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "AurixFlasher-" + Guid.NewGuid().ToString("n"));

        public Flasher()
        {
            Directory.CreateDirectory(Folder);
        }

        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AurixFlasher.exe");

        /// <summary>A file in this test's folder, by its full path.</summary>
        public string In(string name) => Path.Combine(Folder, name);

        public string App => In("App.hex");

        public static uint AppWord(uint i) => 0x11110000 + i * 7;

        /// <summary>
        /// The program image: AppWords words from the cached flash address 0x80000000 on, or from
        /// the given segment, and the start address 0x80000020.
        /// </summary>
        public string WriteApp(string name, ushort segment = 0x8000, params string[] moreRecords)
        {
            var lines = new List<string> { Record(4, 0, (byte)(segment >> 8), (byte)segment) };
            for (uint i = 0; i < AppWords; i += 4)
            {
                byte[] data = Enumerable.Range(0, 4).SelectMany(k => BitConverter.GetBytes(AppWord(i + (uint)k))).ToArray();
                lines.Add(Record(0, (int)(i * 4), data));
            }
            lines.AddRange(moreRecords);
            lines.Add(Record(5, 0, 0x80, 0x00, 0x00, 0x20));
            lines.Add(Record(1, 0));
            File.WriteAllLines(In(name), lines);
            return name;
        }

        /// <summary>One Intel HEX record with its checksum.</summary>
        public static string Record(int type, int address, params byte[] data)
        {
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Runs the flasher with the part's memory kept in this folder's device.img; returns the
        /// exit code and what it printed.
        /// </summary>
        public (int code, string output) Run(params string[] args) => Run("mono", new[] { Exe }.Concat(args));

        /// <summary>A run that only verifies the part against App.hex.</summary>
        public (int code, string output) VerifyApp(params string[] more) =>
            Run(new[] { "-prog", "off", "-erase", "off", "-ver", "on" }.Concat(more).Concat(new[] { "-hex", App }).ToArray());

        public (int code, string output) Run(string program, IEnumerable<string> args)
        {
            var info = new ProcessStartInfo(program, string.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["AURIX_DEVICE_IMAGE"] = In("device.img");
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        public string Read(string name) => File.ReadAllText(In(name));

        static string Stubs
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs");
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
