/*
 * Collects the absolute source directories that have been handed over. These come either from
 * request files under state/source-handover/requests or from the Sources in the notes and
 * notes-auto registrations of ArchiveRegistry. Submit adds one request per normalized directory,
 * Pending reads them all back and checks them, and RetireLegacy records the accepted list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RoKMailArchive
{
    public static class SourceHandover
    {
        public static void Submit(string root, IEnumerable<Source> sources)
        {
            foreach (Source source in sources)
            {
                string directory = Normalize(source.Directory);
                string request = Path.Combine(root, "state", "source-handover", "requests", ArchivePaths.SourceKey(directory) + ".json");
                // An existing request is never rewritten, so repeated submissions of one directory
                // leave a single file.
                if (!File.Exists(request)) ArchivePaths.Json(request, directory);
            }
        }

        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                throw new InvalidDataException("A collection source must be an absolute path.");
            // Trailing separators are trimmed, so a path with and without a final separator maps
            // to the same request file.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        public static string[] Pending(string root)
        {
            var sources = new List<string>();
            string requests = Path.Combine(root, "state", "source-handover", "requests");
            if (Directory.Exists(requests))
            {
                foreach (string file in Directory.GetFiles(requests, "*.json"))
                {
                    // A null request decodes to an empty string, which Normalize rejects. A file
                    // whose name does not match the key of its content also aborts the whole call.
                    string source = Normalize(JsonSerializer.Deserialize<string>(File.ReadAllBytes(file)) ?? "");
                    if (Path.GetFileNameWithoutExtension(file) != ArchivePaths.SourceKey(source))
                        throw new InvalidDataException("Source handover identity mismatch.");
                    sources.Add(source);
                }
            }
            foreach (string name in new[] { "notes", "notes-auto" })
            {
                string path = Path.Combine(ArchiveRegistry.DirectoryFor(root), name + ".json");
                if (!File.Exists(path)) continue;
                Registration registration = JsonSerializer.Deserialize<Registration>(File.ReadAllBytes(path))
                    ?? throw new InvalidDataException("Invalid Notes collection registration.");
                if (registration.Sources == null) throw new InvalidDataException("Missing Notes collection sources.");
                sources.AddRange(registration.Sources.Select(s => Normalize(s.Directory)));
            }
            // Duplicates across requests and registrations are removed, ignoring case, keeping the
            // first occurrence's spelling.
            return sources.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static void RetireLegacy(string root, IReadOnlyCollection<string> accepted)
        {
            ArchivePaths.Json(Path.Combine(root, "state", "source-handover", "accepted.json"), accepted.ToArray());
        }
    }
}
