using PelteRa.Intelligence.Core.Storage;

namespace PelteRa.Intelligence.Distribution;

/// <summary>
/// Atomic activation: stage next version to a new file (never touching the
/// live DB), fully checkpoint it, then atomically swap. The current version is preserved
/// as .backup so one prior version remains available for rollback.
/// </summary>
public sealed class CacheActivator
{
    private readonly string m_active;
    private readonly string m_backup;

    public CacheActivator(string activeDbPath)
    {
        m_active = activeDbPath;
        m_backup = activeDbPath + ".backup";
    }

    public bool CanRollback => File.Exists(m_backup);

    /// <summary>Apply `apply` to a fresh staging copy of the current cache, then swap.</summary>
    public void Activate(Action<CanonicalStore> apply)
    {
        string dir = Path.GetDirectoryName(m_active);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string staging = m_active + ".staging-" + Guid.NewGuid().ToString("N");

        if (File.Exists(m_active))
            File.Copy(m_active, staging, overwrite: true);

        try
        {
            using (var store = CanonicalStore.Open(staging))
            {
                apply.Invoke(store);
                store.Checkpoint();
            }
        }
        catch
        {
            SafeDelete(staging);
            DeleteSidecars(staging);
            throw;
        }

        DeleteSidecars(staging);
        Swap(staging);
    }

    /// <summary>Import a bundle directory into a staged copy of the current cache, then swap. Verifier-gated.</summary>
    public void ActivateBundle(string bundleDir, IBundleVerifier verifier) =>
        Activate(store => IntelligenceBundle.Import(bundleDir, store, verifier));

    public void Rollback()
    {
        if (!File.Exists(m_backup))
            throw new InvalidOperationException("No prior cache version to roll back to.");
        DeleteSidecars(m_active);
        SafeDelete(m_active);
        File.Move(m_backup, m_active);
    }

    private void Swap(string staging)
    {
        DeleteSidecars(m_active);
        if (File.Exists(m_active))
        {
            SafeDelete(m_backup);
            File.Replace(staging, m_active, m_backup);   // atomic swap, preserves old as backup
        }
        else
        {
            File.Move(staging, m_active);
        }
    }

    private static void DeleteSidecars(string dbPath)
    {
        SafeDelete(dbPath + "-wal");
        SafeDelete(dbPath + "-shm");
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
