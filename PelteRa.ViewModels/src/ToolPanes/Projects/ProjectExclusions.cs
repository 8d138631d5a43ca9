using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelteRa.ViewModels.ToolPanes.Projects;

/// <summary>
/// Project Explorer "exclude from Validate" membership. Single source of truth for BOTH the tree's
/// red excluded-X overlay and CLI `validate`'s skip set — read live from a sidecar
/// `{projectRoot}/.ssexclude` (one folder-relative path with '/' separators per line). The app is
/// the only decider of inclusion (the repo Director also holds in-project exclusions in memory for
/// the model-driven validate parity, opted in via ValidateExpansionOptions.UseInProjectExclusions);
/// the CLI / this helper just read the file, per HLR_19222e3b2d7343b2.
///
/// Keys are project-folder-relative paths with '/' separators — the exact convention the Director /
/// ValidateExpansion project-exclusion set expects, so app tree state and CLI validate agree.
///
/// NEGATIVE-SET mirror of the Director's AcceptedRootsSidecar, with two deliberate differences:
/// the Explorer is a unified tree (not a curated worksheet list), so there is no scaffold-vs-
/// explicit provenance split, and absent sidecar means "nothing excluded" rather than "all
/// selected". The key helpers and I/O shape match the Director's accepted-roots copies.
/// </summary>
internal static class ProjectExclusions
{
   /// <summary>
   /// The sidecar lives in the project root itself, so it travels with the project and is shared
   /// with the CLI reading the same file.
   /// </summary>
   private const string SidecarName = ".ssexclude";
   /// <summary>
   /// Keyed by project root, case-insensitively, so differently cased spellings of one root share
   /// one cached set.
   /// </summary>
   private static readonly ConcurrentDictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);

   private sealed class Entry
   {
      /// <summary>
      /// Last-write ticks of the sidecar when the set was loaded, -1 when the file was absent, or
      /// long.MinValue until a read succeeds; a different stamp forces a reload.
      /// </summary>
      public long Stamp;
      public HashSet<string> Set = new(StringComparer.OrdinalIgnoreCase);
      /// <summary>True while the sidecar could not be read; the file is then left untouched.</summary>
      public bool Unreadable;
   }

   /// <summary>
   /// Drops the cached set for <paramref name="projectRoot"/> so the next read re-evaluates.
   /// Tree code calls this right after it mutates the sidecar (the write-time stamp refresh in
   /// <see cref="Save"/> already covers app-side writes; invalidation is the belt-and-braces for a
   /// missing root or an out-of-band edit).
   /// </summary>
   public static void Invalidate(string projectRoot)
   {
      // A null or empty root drops every cached project, not just one.
      if (string.IsNullOrEmpty(projectRoot)) { Cache.Clear(); return; }
      Cache.TryRemove(projectRoot, out _);
   }

   /// <summary>
   /// Computes the folder-relative, '/'-separated membership key for an item under
   /// <paramref name="projectRoot"/>. Null for invalid input or a path outside the project.
   /// </summary>
   public static string KeyFor(string projectRoot, string itemFullPath)
   {
      if (string.IsNullOrEmpty(projectRoot) || string.IsNullOrEmpty(itemFullPath)) return null;
      try
      {
         string rel = Path.GetRelativePath(projectRoot, itemFullPath);
         // A path outside the root comes back as "..\x" or, on another drive, still rooted; both
         // mean "not in this project".
         if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
            return null;
         return Norm(rel);
      }
      catch (ArgumentException) { return null; }
   }

   /// <summary>True if the item itself is excluded (not merely under an excluded folder). Missing/empty input flags false — never crashes.</summary>
   public static bool IsExcluded(string projectRoot, string relativePath)
   {
      if (string.IsNullOrEmpty(projectRoot) || string.IsNullOrEmpty(relativePath)) return false;
      return Get(projectRoot).Contains(Norm(relativePath));
   }

   /// <summary>
   /// True if the item is excluded, OR sits under one of the project's excluded subtrees — so a
   /// freshly added descendant of an excluded folder reads excluded before the tree has explicitly
   /// marked it. Containment is what CLI `validate` already does via its in-memory excluded-folder
   /// set. Missing/empty input flags false.
   /// </summary>
   public static bool IsExcludedOrUnder(string projectRoot, string relativePath)
   {
      if (string.IsNullOrEmpty(projectRoot) || string.IsNullOrEmpty(relativePath)) return false;
      string norm = Norm(relativePath);
      HashSet<string> set = Get(projectRoot);
      if (set.Contains(norm)) return true;
      // Linear scan over every key; the trailing "/" keeps "a/bc" from counting as under "a/b".
      foreach (string excluded in set)
         if (norm.StartsWith(excluded + "/", StringComparison.OrdinalIgnoreCase))
            return true;
      return false;
   }

   /// <summary>Snapshot of excluded keys — for diagnostics/tests; not a live view. Empty for invalid input.</summary>
   public static IReadOnlyCollection<string> Snapshot(string projectRoot)
      => string.IsNullOrEmpty(projectRoot) ? Array.Empty<string>() : Get(projectRoot).ToArray();

   /// <summary>Number of excluded keys. 0 for invalid input.</summary>
   public static int Count(string projectRoot)
      => string.IsNullOrEmpty(projectRoot) ? 0 : Get(projectRoot).Count;

   /// <summary>
   /// Flags or unflags one folder-relative path and atomically rewrites the sidecar (every exclude
   /// mutation persists immediately, per the Project Explorer slice contract). No-op when the
   /// inputs are empty or the membership state is unchanged.
   /// </summary>
   public static void SetExcluded(string projectRoot, string relativePath, bool excluded)
   {
      if (string.IsNullOrEmpty(projectRoot) || string.IsNullOrEmpty(relativePath)) return;
      HashSet<string> set = Get(projectRoot);
      string norm = Norm(relativePath);
      // HashSet Add/Remove report whether membership changed, so an unchanged flag causes no disk
      // write.
      bool changed = excluded ? set.Add(norm) : set.Remove(norm);
      if (changed)
         Save(projectRoot, set);
   }

   /// <summary>
   /// Drops every excluded descendant of <paramref name="relativePrefix"/> (a '/'-separated
   /// path relative to <paramref name="projectRoot"/>), persisting once. Removing a FOLDER node
   /// from Project Explorer deletes the whole subtree on disk, so its endpoint/descendant excludes
   /// are meaningless afterwards — and since keys are resolved lexically they would otherwise
   /// attach to a LATER-created item at the same relative path, silently excluding the wrong file.
   /// (Removing a single FILE does NOT call this: its endpoint key is a no-op and a folder
   /// exclusion above it must survive sibling removals.) The exact entry is included; a null or
   /// empty prefix is treated as "the whole project" and clears everything.
   /// </summary>
   public static void ClearUnder(string projectRoot, string relativePrefix)
   {
      if (string.IsNullOrEmpty(projectRoot)) return;
      HashSet<string> set = Get(projectRoot);
      string prefix = Norm(relativePrefix ?? string.Empty);
      int before = set.Count;
      // An empty prefix matches every key, so the whole set is cleared.
      set.RemoveWhere(p => prefix.Length == 0
                           || string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase)
                           || p.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase));
      if (set.Count != before)
         Save(projectRoot, set);
   }

   private static HashSet<string> Get(string root)
   {
      long stamp = SidecarStamp(root);
      // The stamp is taken before GetOrAdd, so a fresh entry and an existing one are compared
      // against the same reading.
      Entry entry = Cache.GetOrAdd(root, r => new Entry { Stamp = long.MinValue });
      // An external edit, creation or deletion of the sidecar changes the stamp, and the set is
      // reloaded in place on the next read.
      if (entry.Stamp != stamp)
      {
         HashSet<string> loaded = Load(root);
         entry.Unreadable = loaded == null;
         entry.Set = loaded ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         entry.Stamp = loaded == null ? long.MinValue : stamp;
      }
      return entry.Set;
   }

   private static long SidecarStamp(string root)
   {
      try
      {
         string file = Path.Combine(root, SidecarName);
         // -1 stands for "no sidecar"; a missing file and an unreadable one look the same and both
         // read as nothing excluded.
         return File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks : -1L;
      }
      catch { return -1L; }
   }

   private static HashSet<string> Load(string root)
   {
      HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
      bool migrated = false;
      try
      {
         string file = Path.Combine(root, SidecarName);
         if (File.Exists(file))
         {
            foreach (string raw in File.ReadAllLines(file))
            {
               string key = Norm(raw);
               if (key.Length == 0) continue;
               // Existence checks hit the disk once per line, so load cost grows with the number
               // of excluded keys.
               string normalized = Migrate(root, key);
               // Ordinal compare: any change by Migrate, even case-only, marks the file for
               // rewriting.
               migrated |= !string.Equals(normalized, key, StringComparison.Ordinal);
               set.Add(normalized);
            }
         }
      }
      catch { return null; /* unreadable sidecar reads as "nothing excluded" and is retried next read */ }
      // Rewrite once when normalizing.
      if (migrated)
         Save(root, set);
      return set;
   }

   /// <summary>
   /// Drops a stale leading segment: when the key does not exist on disk but the remainder after
   /// its first segment does, the remainder becomes the key.
   /// </summary>
   private static string Migrate(string root, string key)
   {
      int slash = key.IndexOf('/');
      // Keys with no '/' or that already exist on disk are kept as they are, so a key for an item
      // deleted later is not rewritten.
      if (slash <= 0 || Exists(root, key)) return key;
      // A leading segment that still exists is not stale, so the key is kept.
      if (Exists(root, key[..slash])) return key;
      // Example: "Old/Docs/a.txt" with no such item but an existing "Docs/a.txt" becomes
      // "Docs/a.txt".
      string rest = key[(slash + 1)..];
      if (rest.Length == 0 || !Exists(root, rest)) return key;
      return rest;
   }

   private static bool Exists(string root, string relative)
   {
      try
      {
         string full = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
         return File.Exists(full) || Directory.Exists(full);
      }
      catch { return false; }
   }

   private static void Save(string root, HashSet<string> set)
   {
      if (Cache.TryGetValue(root, out Entry held) && held.Unreadable) return;
      try
      {
         string file = Path.Combine(root, SidecarName);
         if (set.Count == 0)
         {
            if (File.Exists(file)) File.Delete(file);   // empty set ≡ no sidecar (harmless no-op otherwise)
         }
         else
         {
            // Sorted output keeps the file stable across saves regardless of hash order.
            File.WriteAllLines(file, set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
         }
      }
      catch { /* best effort: a read-only root keeps the in-memory set + the Director's in-project list */ }
      // Refresh the cache stamp to this write's, so reading back our own write won't look external.
      if (Cache.TryGetValue(root, out Entry entry))
         entry.Stamp = SidecarStamp(root);
   }

   /// <summary>
   /// Backslashes become '/' and outer whitespace and slashes are removed, so "\Docs\a.txt " and
   /// "Docs/a.txt" give the same key.
   /// </summary>
   private static string Norm(string s) => s.Replace('\\', '/').Trim().Trim('/');
}
