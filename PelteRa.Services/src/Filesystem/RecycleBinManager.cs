/*
 * Replaces deletion with a move into a per-instance session folder, <local AppData>\<entry
 * assembly name>\RecycleBin\<GUID>, and hands back a handle that Restore uses to move the item
 * back. Clear, and the finalizer as a fallback, delete the session folder. Construction prunes
 * session folders left by earlier runs when they are over seven days old, but only if no other
 * process with the same executable name is running. Handles resolve against the session folder of
 * the manager that issued them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Filesystem
{
    public class RecycleBinManager : AutoRegisteredGlobalService<IRecycleBinManager>, IRecycleBinManager
    {
        public RecycleBinManager()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Assumes a managed entry assembly; the null-forgiving operators mean a null here
            // throws NullReferenceException from the constructor.
            var appName = Assembly.GetEntryAssembly()!.GetName().Name;
            var binDir = Path.Combine(appData, appName!, "RecycleBin");

            // Pruning runs before this instance picks its own GUID, so the new session folder is
            // never a candidate.
            PrepareRecycleBin(binDir);

            // Only the path is chosen here; Delete creates the folder on first use.
            m_recycleBinPath = Path.Combine(binDir, Guid.NewGuid().ToString());
        }

        ~RecycleBinManager()
        {
            try
            {
                Clear();
            }
            catch (IOException)
            {
                // A folder left behind here is pruned by a later session's cleanup.
            }
            catch (UnauthorizedAccessException)
            {
                // A folder left behind here is pruned by a later session's cleanup.
            }
        }

        public IRecycleBinItemHandle Delete(string path)
        {
            var handle = new RecycleBinItemHandle(path);
            // The item is stored under the handle's hyphenated GUID with no extension, so its
            // original name lives only in the handle.
            var newPath = Path.Combine(m_recycleBinPath, handle.Id);

            // Creating a folder that already exists does nothing, so every Delete call can run
            // this.
            Directory.CreateDirectory(m_recycleBinPath);

            // Directories are checked first. A path that matches neither throws, and nothing is
            // moved.
            if (Directory.Exists(path))
            {
                Directory.Move(path, newPath);
            }
            else if (File.Exists(path))
            {
                File.Move(path, newPath);
            }
            else
            {
                throw new ArgumentException($"File or directory at '{path}' does not exist.");
            }

            return handle;
        }

        public void Restore(IRecycleBinItemHandle handle)
        {
            // Only handles created by this class are accepted. A handle from another manager
            // instance points to a different session folder, so it fails with ArgumentException.
            if (handle is RecycleBinItemHandle binHandle)
            {
                var originalPath = binHandle.OriginalPath;
                var binPath = Path.Combine(m_recycleBinPath, binHandle.Id);

                var parent = Path.GetDirectoryName(originalPath);
                // Recreates the original parent folder in case it was removed after the item was
                // moved out.
                if (parent != null)
                    Directory.CreateDirectory(parent);

                if (Directory.Exists(binPath))
                {
                    // Restore never overwrites: anything now at the original path causes
                    // InvalidOperationException and leaves the item in the bin.
                    if (Directory.Exists(originalPath))
                        throw new InvalidOperationException($"Directory at '{originalPath}' already exists.");

                    Directory.Move(binPath, originalPath);
                }
                else if (File.Exists(binPath))
                {
                    if (File.Exists(originalPath))
                        throw new InvalidOperationException($"File at '{originalPath}' already exists.");

                    File.Move(binPath, originalPath);
                }
                else
                {
                    throw new ArgumentException("File or directory at the recycle bin does not exist.");
                }
            }
            else
            {
                throw new ArgumentException("Invalid handle.");
            }
        }

        /// <summary>
        /// Deletes this session's folder recursively and is a no-op before the first Delete.
        /// Handles issued earlier can no longer be restored after this.
        /// </summary>
        public void Clear()
        {
            if (Directory.Exists(m_recycleBinPath))
            {
                Directory.Delete(m_recycleBinPath, true);
            }
        }

        private string m_recycleBinPath;

        private static void PrepareRecycleBin(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                RecycleBinCleanup(path);
            }
        }

        private static void RecycleBinCleanup(string path)
        {
            // Only perform cleanup if we are the only running instance

            var entry = Assembly.GetEntryAssembly();
            var full = entry!.Location;
            var exe = Path.GetFileNameWithoutExtension(full);

            // The list includes the current process, so a count above one means another instance
            // may still be using its own session folder.
            var processes = Process.GetProcessesByName(exe);

            if (processes.Count() > 1)
                return;

            // All good - we are the only one, so cleanup recycle bin from any old data

            var minDate = DateTime.Now.AddDays(-7);

            foreach (var dirPath in Directory.EnumerateDirectories(path))
            {
                var id = Path.GetFileName(dirPath);

                // Only GUID-named folders, the session folders, are candidates; any other content
                // in RecycleBin is left alone.
                if (Guid.TryParse(id, out _))
                {
                    // Age is the folder's last write time compared against local now minus seven
                    // days. For example, a folder last written eight days ago is removed and one
                    // written six days ago is kept.
                    if (Directory.GetLastWriteTime(dirPath) < minDate)
                    {
                        // A folder that cannot be removed now is tried again by a later session.
                        try { Directory.Delete(dirPath, true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Immutable pairing of the bin entry name, a hyphenated GUID, with the path the item came
        /// from.
        /// </summary>
        private class RecycleBinItemHandle : IRecycleBinItemHandle
        {
            public string Id { get; }
            public string OriginalPath { get; }

            public RecycleBinItemHandle(string originalPath)
            {
                Id = Guid.NewGuid().ToString();
                OriginalPath = originalPath;
            }
        }
    }
}
