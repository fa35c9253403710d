using SeldeVex.Evidence.Backup;
namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class EasyState
{
    internal static string DefaultRoot => Path.Combine(Workspace.Audit, "EASY_SYNC_STATE_100");
    /// <summary>
    /// Rejects directories and reparse points. File.GetAttributes throws if p does not exist.
    /// </summary>
    internal static void SafeFile(string p) => Workspace.Need((File.GetAttributes(p) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "UNSAFE_SYNC_FILE");
    internal static string Logical(Workspace w) {
        using var db = Database.Database.OpenReadSnapshot(w.PathDb);
        return BackupGuard.LogicalHash(db);
    }
}
