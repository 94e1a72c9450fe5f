using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// The name and HL7 data type of a segment, field, component or subcomponent.
    /// </summary>
    public class HL7Description
    {
        public HL7Description(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public string Type { get; }
    }

    /// <summary>
    /// Names HL7 v2 parts from the definitions shipped with DravaZo (HL7v2Definitions.txt, an
    /// embedded resource): segment fields, data type components and the segment groups of message
    /// structures. One table serves versions 2.3 to 2.5.1, so the version may also be empty.
    /// </summary>
    public class HL7DescriptionManager
    {
        private static readonly Lazy<Definitions> definitions = new Lazy<Definitions>(Definitions.Load);

        /// <summary>
        /// Reads the definitions the version uses, once.
        /// </summary>
        public Task PopulateVersion(string hl7Version)
        {
            _ = definitions.Value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the segment groups of the message structure (e.g. ADT_A01), once.
        /// </summary>
        public Task PopulateSegmentGroups(string messageStructureId, string hl7Version)
        {
            _ = definitions.Value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Paths are "PID", "PID-5", "PID-5.1" or "PID-5.1.1": components and subcomponents are
        /// named from the data type of the part above them, e.g. PID-5.1.1 is FN.1 "Surname". A
        /// part that is not defined is named by its path and has no type.
        /// </summary>
        public HL7Description GetNameByPath(string path, string hl7Version)
        {
            var splitter = new PathSplitter(path, true);
            if (!splitter.IsValid)
            {
                return new HL7Description(path, "");
            }

            var all = definitions.Value;
            if (string.IsNullOrEmpty(splitter.Field))
            {
                return all.Segments.TryGetValue(splitter.Segment, out var segmentName)
                    ? new HL7Description(segmentName, "")
                    : new HL7Description(path, "");
            }

            if (!all.Parts.TryGetValue(splitter.Segment + "-" + splitter.Field, out var description))
            {
                return new HL7Description(path, "");
            }

            foreach (var position in new[] { splitter.Component, splitter.SubComponent }.Where(p => !string.IsNullOrEmpty(p)))
            {
                if (!all.Parts.TryGetValue(description.Type + "." + position, out description))
                {
                    return new HL7Description(path, "");
                }
            }

            return description;
        }

        /// <summary>
        /// The groups of a message structure as CRLF-separated lines "GROUP\SUBGROUP-SEG|SEG", or ""
        /// for a structure with no groups. A message type such as ADT_A04 gives the groups of the
        /// structure it uses.
        /// </summary>
        public string GetSegmentGroups(string messageStructureId, string hl7Version)
        {
            var all = definitions.Value;
            var id = messageStructureId ?? "";
            if (all.Structures.TryGetValue(id, out var structureId))
            {
                id = structureId;
            }

            return all.Groups.TryGetValue(id, out var groups) ? string.Join("\r\n", groups) : "";
        }

        private class Definitions
        {
            public Dictionary<string, string> Segments { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, HL7Description> Parts { get; } = new Dictionary<string, HL7Description>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<string>> Groups { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Structures { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public static Definitions Load()
            {
                var result = new Definitions();
                using var stream = typeof(HL7DescriptionManager).Assembly.GetManifestResourceStream("DravaZo.HL7v2Definitions.txt");
                using var reader = new StreamReader(stream);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var columns = line.Split('|', 3);
                    switch (columns[0])
                    {
                        case "S":
                            result.Segments[columns[1]] = columns[2];
                            break;
                        case "F":
                        case "C":
                            var typeAndName = columns[2].Split('|', 2);
                            result.Parts[columns[1]] = new HL7Description(typeAndName[1], typeAndName[0]);
                            break;
                        case "G":
                            if (!result.Groups.TryGetValue(columns[1], out var groups))
                            {
                                result.Groups[columns[1]] = groups = new List<string>();
                            }
                            groups.Add(columns[2]);
                            break;
                        case "M":
                            result.Structures[columns[1]] = columns[2];
                            break;
                    }
                }
                return result;
            }
        }
    }
}
