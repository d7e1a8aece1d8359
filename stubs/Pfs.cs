// Stand-in reader for the maker's pfs parameter files, shared by the ODBC and XML configuration
// stand-ins: "[Section]" ... "EndSect" blocks holding "Key = 'value'" lines, where a value may be a
// comma-separated list and "//" starts a comment.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LANNOLOR.Services.Provider
{
    /// <summary>
    /// A pfs section: its keys in file order and its sub-sections.
    /// </summary>
    public class PfsSection
    {
        public PfsSection(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public List<KeyValuePair<string, List<string>>> Keys { get; } = new List<KeyValuePair<string, List<string>>>();

        public List<PfsSection> Sections { get; } = new List<PfsSection>();

        /// <summary>
        /// The first value of the first key of that name, or null.
        /// </summary>
        public string this[string key] => Keys.Where(k => k.Key == key).Select(k => k.Value.FirstOrDefault()).FirstOrDefault();

        /// <summary>
        /// Reads a pfs file; its top-level sections are the sections of the returned root.
        /// </summary>
        public static PfsSection Read(string path)
        {
            var stack = new Stack<PfsSection>();
            stack.Push(new PfsSection(null));
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = Regex.Replace(raw, @"//.*$", "").Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var section = new PfsSection(line.Substring(1, line.Length - 2));
                    stack.Peek().Sections.Add(section);
                    stack.Push(section);
                }
                else if (line == "EndSect")
                {
                    if (stack.Count < 2)
                        throw new InvalidDataException("EndSect without a section in " + path);
                    stack.Pop();
                }
                else
                {
                    var i = line.IndexOf('=');
                    if (i < 0)
                        throw new InvalidDataException("Not a key line: " + line);
                    var values = Regex.Matches(line.Substring(i + 1), @"'([^']*)'|([^,\s]+)")
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                    stack.Peek().Keys.Add(new KeyValuePair<string, List<string>>(line.Substring(0, i).Trim(), values));
                }
            }
            if (stack.Count != 1)
                throw new InvalidDataException("A section is not closed in " + path);
            return stack.Pop();
        }
    }
}
