using System;
using System.IO;
using Ev;
using Xunit;

namespace Parts.Tests.Ev
{
    /// <summary>001_Ev keeps its state in statics (App, AppSettings): its tests run one at a time.</summary>
    [CollectionDefinition("Ev", DisableParallelization = true)]
    public class EvCollection { }

    static class EvEnv
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "ev-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Settings loaded (Lite), every AdoSQLite pointed at a fresh evidence.db in Dir.</summary>
        public static void FreshDb()
        {
            Directory.CreateDirectory(Dir);
            _ = AppSettings.App_TypeOfLicence;
            App.MySQL = App.SQL = false;
            AppSettings.SQL_PWD = string.Empty;
            AppSettings.App_PathToDb = Dir;
            File.Delete(Path.Combine(Dir, App.DbName));
        }

        public static void Exec(string sql)
        {
            foreach (string s in sql.Split(new[] { ";\n", ";\r\n" }, StringSplitOptions.None))
                if (s.Trim().Length > 0)
                    new AdoSQLite { SetQuery = s }.ExecuteCommand();
        }
    }
}
