/*
 * Stand-in for the LATTE logging library, which no package registry serves: a small working
 * replacement with only the members the flasher calls. It keeps every entry (kind, time, text and
 * the caller's code) in memory, tells whether an abort or an error was added, and writes the whole
 * log as XML that references the stylesheet named at construction (stubs/Logger.xsl).
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LATTE
{
    public class Logger
    {
        private class Entry
        {
            public string Kind;
            public DateTime Time;
            public string Text;
            public int Code;
        }

        private readonly string _appName;
        private readonly string _version;
        private readonly string _xslFileName;
        private readonly List<Entry> _entries = new List<Entry>();

        public Logger(string appName, string version, string xslFileName)
        {
            _appName = appName;
            _version = version;
            _xslFileName = xslFileName;
        }

        /// <summary>
        /// Starts a new log: earlier entries, and with them any abort or error, are dropped.
        /// </summary>
        public void Init()
        {
            _entries.Clear();
        }

        public void AddInfo(string text, int code = -1) { Add("Info", text, code); }
        public void AddWarning(string text, int code = -1) { Add("Warning", text, code); }

        public void AddError(string text, int code = -1) { Add("Error", text, code); }
        public void AddAbort(string text, int code = -1) { Add("Abort", text, code); }

        public bool IsAbort() { return _entries.Exists(e => e.Kind == "Abort"); }
        public bool IsError() { return _entries.Exists(e => e.Kind == "Error"); }

        public void ToXml(string file)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(file, settings))
            {
                writer.WriteStartDocument();
                writer.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + _xslFileName + "\"");
                writer.WriteStartElement("Log");
                writer.WriteAttributeString("application", _appName);
                writer.WriteAttributeString("version", _version);
                foreach (Entry entry in _entries)
                {
                    writer.WriteStartElement("Entry");
                    writer.WriteAttributeString("kind", entry.Kind);
                    writer.WriteAttributeString("time", entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    writer.WriteAttributeString("code", entry.Code.ToString());
                    writer.WriteString(entry.Text);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private void Add(string kind, string text, int code)
        {
            _entries.Add(new Entry { Kind = kind, Time = DateTime.Now, Text = text, Code = code });
        }
    }
}
