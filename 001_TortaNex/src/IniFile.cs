/*
 * Parses a text file of bracketed section headers and key=value lines into named sections of
 * string values, and answers lookups by section and key. FromLines reads the path given at
 * construction, strips comments, and gathers keys until the next header. At each header
 * AddSectionData stores or merges the collected batch. HasValue and GetValue only see what the
 * last successful FromLines call loaded, and they compare section names and keys case-sensitively.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
#nullable disable
namespace TortaNex
{
    // Reads and writes .INI files in a fast, reliable manner.
    public sealed class IniFile
    {
        private readonly List<Section> _sections;

        private readonly string _fullPath = "";
        /// <summary>
        /// Takes the text inside the first [...] anywhere on a line, e.g. "[game]" gives "game".
        /// Because it is tested before key=value, a line like "k = a[1]" starts section "1".
        /// </summary>
        private static readonly Regex RegexSection = new Regex(@"\[(.*?)\]", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// The key group is lazy, so the key ends at the first '='; "ball size = 1.68 " gives key
        /// "ball size" and value "1.68".
        /// </summary>
        private static readonly Regex RegexKeyValue = new Regex(@"^\s*(.*?)\s*=\s*(.*?)\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private sealed class Section
        {
            public string Name { get; private set; }
            public Dictionary<string, string> Data { get; private set; }

            public Section(string name, Dictionary<string, string> data)
            {
                Name = name;
                Data = data;
            }
        }

        public IniFile()
        {
            _sections = new List<Section>();
        }

        public IniFile(string path)
        {
            _sections = new List<Section>();
            _fullPath = path;
        }

        public bool HasValue(string section, string key)
        {
            var val = false;
            if (_sections != null)
            {
                if (_sections.Count > 0)
                {
                    var foundSection = _sections.FirstOrDefault(x => x.Name == section);
                    if (foundSection != null)
                    {
                        val = foundSection.Data.ContainsKey(key);
                    }
                }
            }
            return val;
        }

        public string GetValue(string section, string key)
        {
            var foundSection = _sections.FirstOrDefault(x => x.Name == section);
            if(!HasValue(section,key))
            {
                // A missing section or key returns this placeholder text rather than null.
                return "999999";
            }
            return foundSection.Data[key];
        }

        public void FromLines()
        {
            // With no file, including the empty path of the parameterless constructor, nothing is
            // cleared, so previously loaded sections stay.
            if (File.Exists(_fullPath))
            {
                string[] lines = File.ReadAllLines(_fullPath);
                _sections.Clear();
                // Keys before the first header are gathered under the empty section name.
                string activeSection = string.Empty;
                var data = new Dictionary<string, string>();

                var uncommentedLines = lines.Select(RemoveComment);
                foreach (var line in uncommentedLines)
                {
                    //Check Section
                    if (RegexSection.IsMatch(line))
                    {
                        AddSectionData(activeSection, data);
                        activeSection = RegexSection.Match(line).Groups[1].Value;
                        data = new Dictionary<string, string>();
                    }
                    else if (RegexKeyValue.IsMatch(line))
                    {
                        var keyvalue = RegexKeyValue.Match(line);
                        // A key repeated within a section keeps its last value.
                        data[keyvalue.Groups[1].Value] = keyvalue.Groups[2].Value.Trim();
                    }
                }
                AddSectionData(activeSection, data);
            }
        }

        private void AddSectionData(string sectionName, Dictionary<string, string> sectionData)
        {
            // A section with no keys is not stored. A header seen again merges into the earlier
            // section, with later values replacing earlier ones.
            if (sectionData.Keys.Count > 0)
            {
                var existingSection = _sections.FirstOrDefault(x => x.Name == sectionName);
                if (existingSection == null)
                {
                    var section = new Section(sectionName, sectionData);
                    _sections.Add(section);
                }
                else
                {
                    foreach (var currentData in sectionData)
                    {
                        existingSection.Data[currentData.Key] = currentData.Value;
                    }
                }
            }
        }

        private static string RemoveComment(string strInput)
        {
            var semicolon = strInput.IndexOf(';');
            var hash = strInput.IndexOf('#');

            if (semicolon == -1 && hash == -1)
            {
                return strInput;
            }

            int commentStart;
            if (semicolon == -1) commentStart = hash;
            else if (hash == -1) commentStart = semicolon;
            else commentStart = semicolon < hash ? semicolon : hash;

            // Everything from the first ';' or '#' is dropped, even inside a value: "color = #fff"
            // keeps only "color = ", giving an empty value.
            return strInput.Substring(0, commentStart);
        }
    }
}
