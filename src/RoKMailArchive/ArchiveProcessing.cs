/*
 * Keeps one JSON registration per processing profile under state/processing. Each registration
 * records a scope and the set of revision keys that consumer has completed. Register and Complete
 * each check the file without the lock, then check again inside an ArchivePaths.Acquire scope
 * before writing, so unchanged state causes no write. Snapshot and Pending let retention hold back
 * any revision that some registered consumer has not completed. CompleteLocalDelivery switches
 * completed revisions marked for local processing from delivery-pending to delivery-complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace RoKMailArchive
{
    public static class ArchiveProcessing
    {
        private static string DirectoryFor(string root) => Path.Combine(root, "state", "processing");

        /// <summary>
        /// The profile path is made absolute and upper-cased before hashing, so paths that differ
        /// only in letter case or relative form share one registration file.
        /// </summary>
        private static string PathFor(string root, string profile) =>
            Path.Combine(DirectoryFor(root), ArchivePaths.Key(Path.GetFullPath(profile).ToUpperInvariant()) + ".json");

        public static void Register(string root, string profile, string scope, CancellationToken token = default)
        {
            string path = PathFor(root, profile);
            token.ThrowIfCancellationRequested();
            // A changed scope replaces the registration with an empty Completed set, so every
            // revision counts as pending again for that profile.
            if (File.Exists(path) && Read(path).Scope == scope) return;
            using (ArchivePaths.Acquire(root, token, TimeSpan.FromSeconds(2)))
            {
                if (File.Exists(path) && Read(path).Scope == scope) return;
                ArchivePaths.Json(path, new Consumer(scope, new HashSet<string>()));
            }
        }

        public static void Complete(string root, string profile, string scope, HashSet<string> completed, CancellationToken token = default)
        {
            string path = PathFor(root, profile);
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) return;
            Consumer current = Read(path);
            // Nothing is written when the profile was never registered, when its scope has
            // changed, or when the stored set already equals the new one.
            if (current.Scope != scope || current.Completed.SetEquals(completed)) return;
            using (ArchivePaths.Acquire(root, token, TimeSpan.FromSeconds(2)))
            {
                if (!File.Exists(path) || Read(path).Scope != scope) return;
                if (!Read(path).Completed.SetEquals(completed))
                    ArchivePaths.Json(path, new Consumer(scope, completed));
            }
        }

        private static Consumer Read(string path)
        {
            Consumer consumer = JsonSerializer.Deserialize<Consumer>(File.ReadAllBytes(path));
            if (consumer == null || consumer.Scope == null || consumer.Completed == null)
                throw new InvalidDataException("Invalid processing registration; originals retained.");
            return consumer;
        }

        public static Consumer[] Snapshot(string root)
        {
            if (!Directory.Exists(DirectoryFor(root))) return Array.Empty<Consumer>();
            return Directory.GetFiles(DirectoryFor(root), "*.json").Select(Read).ToArray();
        }

        /// <summary>
        /// With no consumers registered this returns false, so nothing is held back.
        /// </summary>
        public static bool Pending(Consumer[] consumers, ArchiveRevision revision) =>
            consumers.Any(c => !c.Completed.Contains(BattleArchivePolicy.Key(revision)));

        public static void CompleteLocalDelivery(string root, HashSet<string> completed, CancellationToken token = default)
        {
            foreach (ArchiveRevision revision in ArchivePaths.SnapshotRevisions(root, token))
            {
                if (!completed.Contains(BattleArchivePolicy.Key(revision)) || !BattleArchivePolicy.DeliveryPending(revision.File)
                    || !File.Exists(Path.Combine(Path.GetDirectoryName(revision.File), "local-processing")))
                    continue;
                using (ArchivePaths.Acquire(root, token, TimeSpan.FromSeconds(2)))
                {
                    if (!File.Exists(revision.File)) continue;
                    string folder = Path.GetDirectoryName(revision.File);
                    // The delivery-complete marker is written before delivery-pending is removed,
                    // so the folder is never left with neither marker.
                    ArchivePaths.Write(Path.Combine(folder, "delivery-complete"), Array.Empty<byte>());
                    File.Delete(Path.Combine(folder, "delivery-pending"));
                }
            }
        }

        public sealed record Consumer(string Scope, HashSet<string> Completed);
    }
}
