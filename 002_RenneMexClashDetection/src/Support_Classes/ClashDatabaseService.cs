using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Data;
using Autodesk.Navisworks.Api.DocumentParts;

using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Tables this plugin keeps in the Navisworks document database.
    /// </summary>
    public static class ClashDatabaseService
    {
        // Navisworks' own conventions: a DB is open on the document, every
        // transaction runs on its Connection.
        private static DocumentDatabase Db => Application.MainDocument.Database;

        public static void EnsureAssigneesTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS assignees(display_name TEXT)");
        }

        public static void EnsureDashboardTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS dashboard(display_name TEXT,chart_type TEXT,group_by TEXT,filter_by TEXT,stack_by TEXT)");
            // CREATE TABLE IF NOT EXISTS does nothing to a table that already exists, so a
            // dashboard table lacking stack_by only gets that column from this call.
            TryAddColumn("dashboard", "stack_by");
        }

        private static void TryAddColumn(string table, string column)
        {
            try
            {
                foreach (DataRow row in Query("PRAGMA table_info(" + table + ")").Rows)
                {
                    if (row["name"].ToString() == column)
                    {
                        return;
                    }
                }

                using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Reset))
                {
                    NavisworksCommand cmd = trans.Connection.CreateCommand();
                    cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " TEXT";
                    cmd.ExecuteNonQuery();
                    trans.Commit();
                }
            }
            catch
            {
            }
        }

        public static void EnsureLevelsTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS levels(display_name TEXT, elevation DOUBLE, system_guid TEXT)");
        }

        public static void EnsureClashZonesTable()
        {
            try
            {
                using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Reset))
                {
                    NavisworksCommand cmd = trans.Connection.CreateCommand();
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS clash_zones(zone TEXT, clash_guid TEXT)";
                    cmd.ExecuteNonQuery();

                    // ExecuteScalar gives null when the index is missing, and Convert.ToString
                    // turns that into an empty string. So both a missing index and a non-unique
                    // one fall into the cleanup below.
                    cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='index' AND name='idx_clash_zones_guid'";
                    string existingIndex = Convert.ToString(cmd.ExecuteScalar());
                    if (existingIndex.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        cmd.CommandText = "DROP INDEX IF EXISTS idx_clash_zones_guid";
                        cmd.ExecuteNonQuery();
                        // Keeps only the row with the largest rowid for each clash_guid. For
                        // example, rows (A, g1) at rowid 1 and (B, g1) at rowid 4 leave only B.
                        // This must run before the unique index is created, because duplicate
                        // guids would make that CREATE fail.
                        cmd.CommandText = "DELETE FROM clash_zones WHERE rowid NOT IN (SELECT MAX(rowid) FROM clash_zones GROUP BY clash_guid)";
                        cmd.ExecuteNonQuery();
                    }

                    // With this unique index in place, an INSERT OR REPLACE keyed on clash_guid
                    // can overwrite a clash's zone instead of adding a row.
                    cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS idx_clash_zones_guid ON clash_zones(clash_guid)";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS zone_fingerprint(key TEXT PRIMARY KEY, value TEXT)";
                    cmd.ExecuteNonQuery();

                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged. The transaction is not committed, so none of the
                // schema steps above are applied.
                ClashManager.LogError(ex);
            }
        }

        // Skips the schema transaction when the table already exists.
        private static void CreateTable(string sql)
        {
            // The table name is whatever lies between the fixed prefix and the first "(". For
            // example, "CREATE TABLE IF NOT EXISTS assignees(display_name TEXT)" gives
            // "assignees". The SQL must start with exactly that prefix and have no space before
            // the parenthesis.
            string tableName = sql.Substring("CREATE TABLE IF NOT EXISTS ".Length).Split('(')[0];
            // HasTable returns false when MainDocument has no models, so creation is still
            // attempted in that case.
            if (HasTable(Application.MainDocument, tableName))
            {
                return;
            }

            try
            {
                using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Reset))
                {
                    NavisworksCommand cmd = trans.Connection.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        #region Bulk loads

        public static List<string> LoadAssignees()
        {
            EnsureAssigneesTable();
            // SQLite's DISTINCT compares case-sensitively, so "Bob" and "bob" both come back. The
            // list is then re-sorted with a current-culture, case-insensitive comparer, which
            // replaces the SQL ordering.
            return ClashDbMappers.MapDisplayNames(Query("SELECT DISTINCT display_name FROM assignees ORDER BY display_name"))
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static Dictionary<string, List<string>> LoadDashboards()
        {
            // There is no Ensure call here, so Query fails if the dashboard table has not been
            // created yet.
            return ClashDbMappers.MapDashboards(Query("SELECT display_name, chart_type, group_by, filter_by, stack_by FROM dashboard"));
        }

        public static Dictionary<string, double> LoadLevels()
        {
            return ClashDbMappers.MapLevels(Query("SELECT display_name, elevation, system_guid FROM levels"));
        }

        /// <summary>
        /// The levels the Levels window saved, as the pane and the grouping by level read them.
        /// </summary>
        public static Dictionary<string, double> LoadLevelsOrGridLevels()
        {
            EnsureLevelsTable();
            Dictionary<string, double> d_Levels = LoadLevels();

            // The grid is consulted only when no levels have been saved. Each grid level gets its
            // elevation plus the grid origin's Z; for example, elevation 3.5 with origin Z 100
            // gives 103.5. When two levels share a display name, the first one wins.
            if (d_Levels.Count == 0)
            {
                var gs = Autodesk.Navisworks.Api.Application.MainDocument.Grids.ActiveSystem;
                if (gs != null)
                {
                    var levels = gs.Levels;
                    var baseOrigin = gs.Origin.Z;
                    foreach (var level in levels)
                        if (!d_Levels.ContainsKey(level.DisplayName))
                            d_Levels.Add(level.DisplayName, level.Elevation + baseOrigin);
                }
            }

            // The dictionary is rebuilt by adding entries in ascending elevation order.
            return d_Levels
                .OrderBy(x => x.Value)
                .ToDictionary(x => x.Key, x => x.Value);
        }

        public static (Dictionary<Guid, string> Zones, HashSet<string> Fingerprint) LoadClashZones()
        {
            return ClashDbMappers.MapClashZones(Query("SELECT zone, clash_guid FROM clash_zones"));
        }

        private static DataTable Query(string sql)
        {
            using (PerformanceDiagnostics.Measure("Database read"))
            {
                DataTable target = new DataTable();
                // Every call builds a new adapter and table and loads all rows the SQL returns.
                // Errors propagate to the caller.
                NavisworksDataAdapter adapter = new NavisworksDataAdapter(sql, Db.Value);
                adapter.Fill(target);
                return target;
            }
        }
        #endregion

        #region Dashboard writes

        /// <summary>
        /// display_name has no uniqueness constraint, so inserting a name that already exists adds
        /// a second row. UpdateDashboard and DeleteDashboard then act on every row with that name.
        /// </summary>
        public static void InsertDashboard(string name, string chart, string group, string filter, string stack)
        {
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@p1", name);
                cmd.Parameters.AddWithValue("@p2", chart);
                cmd.Parameters.AddWithValue("@p3", group);
                cmd.Parameters.AddWithValue("@p4", filter);
                cmd.Parameters.AddWithValue("@p5", stack);
                cmd.CommandText = "INSERT INTO dashboard(display_name, chart_type, group_by, filter_by, stack_by) VALUES(@p1, @p2, @p3, @p4, @p5);";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        public static void UpdateDashboard(string name, string chart, string group, string filter, string stack)
        {
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@p1", chart);
                cmd.Parameters.AddWithValue("@p2", group);
                cmd.Parameters.AddWithValue("@p3", filter);
                cmd.Parameters.AddWithValue("@p4", stack);
                // The parameter numbering differs from InsertDashboard's: here @p5 is the name
                // used in the WHERE clause.
                cmd.Parameters.AddWithValue("@p5", name);
                cmd.CommandText = "UPDATE dashboard SET chart_type=@p1, group_by=@p2, filter_by=@p3, stack_by=@p4 WHERE display_name=@p5;";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        public static void DeleteDashboard(string name)
        {
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@p1", name);
                cmd.CommandText = "DELETE FROM dashboard WHERE display_name=@p1;";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }
        #endregion

        #region Assign Clashes rules

        public static void EnsureAssignRulesTables()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS assign_rules(position INTEGER, selection_set TEXT, assignee TEXT)");
            CreateTable("CREATE TABLE IF NOT EXISTS ez_settings(key TEXT PRIMARY KEY, value TEXT)");
        }

        public static List<AssignRule> LoadAssignRules()
        {
            List<AssignRule> rules = new List<AssignRule>();
            foreach (DataRow row in Query("SELECT selection_set, assignee FROM assign_rules ORDER BY position").Rows)
            {
                rules.Add(new AssignRule { SetName = row["selection_set"].ToString(), Assignee = row["assignee"].ToString() });
            }
            return rules;
        }

        public static void SaveAssignRules(IList<AssignRule> rules)
        {
            // The whole table is replaced in one transaction. Each stored position is the rule's
            // index in the input list, counting skipped incomplete rules. So [complete,
            // incomplete, complete] is stored at positions 0 and 2, and LoadAssignRules' ORDER BY
            // position keeps their relative order.
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand del = trans.Connection.CreateCommand();
                del.CommandText = "DELETE FROM assign_rules;";
                del.ExecuteNonQuery();
                for (int i = 0; i < rules.Count; i++)
                {
                    if (!rules[i].IsComplete)
                    {
                        continue;
                    }
                    NavisworksCommand ins = trans.Connection.CreateCommand();
                    ins.Parameters.AddWithValue("@p1", i);
                    ins.Parameters.AddWithValue("@p2", rules[i].SetName);
                    ins.Parameters.AddWithValue("@p3", rules[i].Assignee);
                    ins.CommandText = "INSERT INTO assign_rules(position, selection_set, assignee) VALUES(@p1, @p2, @p3);";
                    ins.ExecuteNonQuery();
                }
                trans.Commit();
            }
        }

        public static string GetSetting(string key)
        {
            // Every row is read and keys are compared ordinally and case-sensitively in C#. A
            // missing key gives null. The ez_settings table must already exist.
            foreach (DataRow row in Query("SELECT key, value FROM ez_settings").Rows)
            {
                if (row["key"].ToString() == key)
                {
                    return row["value"].ToString();
                }
            }
            return null;
        }

        public static void SetSetting(string key, string value)
        {
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@p1", key);
                cmd.Parameters.AddWithValue("@p2", value);
                // key is the primary key, so INSERT OR REPLACE overwrites an existing value
                // instead of adding a second row.
                cmd.CommandText = "INSERT OR REPLACE INTO ez_settings(key, value) VALUES(@p1, @p2);";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        // The Document overloads read or write a settings table on a specific document's own database
        // (e.g. the source file while the merged file is current) without requiring MainDocument to
        // resolve to it.
        #endregion

        #region Per-file settings

        public static bool HasSettingsTable(Document document)
        {
            return HasTable(document, "ez_settings");
        }

        public static bool HasTable(Document document, string name)
        {
            // Models.Count before document.Database: the database also exists on an empty document
            // but nothing is queryable until a model is loaded.
            if (document == null || document.Models.Count == 0)
            {
                return false;
            }

            DataTable table = new DataTable();
            try
            {
                // Single quotes in the name are doubled so the literal stays intact; for example,
                // O'Brien becomes 'O''Brien'.
                new NavisworksDataAdapter("SELECT name FROM sqlite_master WHERE type='table' AND name='" + name.Replace("'", "''") + "'", document.Database.Value).Fill(table);
            }
            catch (InvalidOperationException ex) when (ex.Message.IndexOf("Database is not open", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // document.Database hasn't finished loading yet, even with a model present. Treated
                // as "no table".
                return false;
            }
            return table.Rows.Count > 0;
        }

        public static void EnsureSettingsTable(Document document)
        {
            if (HasSettingsTable(document))
            {
                return;
            }

            // This transaction is begun with Edited, while CreateTable uses Reset.
            using (NavisworksTransaction trans = document.Database.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS ez_settings(key TEXT PRIMARY KEY, value TEXT)";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        public static string GetSetting(Document document, string key)
        {
            if (!HasSettingsTable(document))
            {
                return null;
            }

            DataTable table = new DataTable();
            // Only an exact key match is returned. Since key is the primary key there is at most
            // one row. The key's quotes are doubled as in HasTable.
            new NavisworksDataAdapter("SELECT value FROM ez_settings WHERE key='" + key.Replace("'", "''") + "'", document.Database.Value).Fill(table);
            return table.Rows.Count == 0 ? null : table.Rows[0]["value"].ToString();
        }

        public static void SetSetting(Document document, string key, string value)
        {
            // Creating the table first means the first write on a file also adds ez_settings to
            // it.
            EnsureSettingsTable(document);
            using (NavisworksTransaction trans = document.Database.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@value", value);
                cmd.CommandText = "INSERT OR REPLACE INTO ez_settings(key,value) VALUES(@key,@value)";
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }
        #endregion

        #region Daily clash history

        public static void EnsureHistoryTable()
        {
            CreateTable("CREATE TABLE IF NOT EXISTS clash_history(day TEXT, test TEXT, status TEXT, assignee TEXT, level TEXT, zone TEXT, count INTEGER)");
        }

        public static List<HistoryRow> LoadHistory()
        {
            List<HistoryRow> rows = new List<HistoryRow>();
            if (!HasTable(Application.MainDocument, "clash_history"))
            {
                return rows;
            }

            DataTable table = Query("SELECT day, test, status, assignee, level, zone, count FROM clash_history");
            foreach (DataRow row in table.Rows)
            {
                rows.Add(new HistoryRow
                {
                    Day = DateTime.ParseExact(row["day"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Test = row["test"].ToString(),
                    Status = row["status"].ToString(),
                    Assignee = row["assignee"].ToString(),
                    Level = row["level"].ToString(),
                    Zone = row["zone"].ToString(),
                    Count = Convert.ToInt32(row["count"], CultureInfo.InvariantCulture)
                });
            }
            return rows;
        }

        public static void ReplaceHistoryDay(DateTime day, IList<HistoryRow> rows)
        {
            EnsureHistoryTable();
            // Only the date part goes into the key, so any time on the same calendar day replaces
            // the same set of rows.
            string dayKey = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                // The delete and the inserts share one transaction, so a day's rows are swapped as
                // a unit. An empty rows list simply clears that day.
                NavisworksCommand del = trans.Connection.CreateCommand();
                del.Parameters.AddWithValue("@p1", dayKey);
                del.CommandText = "DELETE FROM clash_history WHERE day=@p1;";
                del.ExecuteNonQuery();

                foreach (HistoryRow row in rows)
                {
                    NavisworksCommand ins = trans.Connection.CreateCommand();
                    ins.Parameters.AddWithValue("@p1", dayKey);
                    ins.Parameters.AddWithValue("@p2", row.Test);
                    ins.Parameters.AddWithValue("@p3", row.Status);
                    ins.Parameters.AddWithValue("@p4", row.Assignee);
                    ins.Parameters.AddWithValue("@p5", row.Level);
                    ins.Parameters.AddWithValue("@p6", row.Zone);
                    ins.Parameters.AddWithValue("@p7", row.Count);
                    ins.CommandText = "INSERT INTO clash_history(day, test, status, assignee, level, zone, count) VALUES(@p1, @p2, @p3, @p4, @p5, @p6, @p7);";
                    ins.ExecuteNonQuery();
                }
                trans.Commit();
            }
        }
        #endregion

        public static void DeleteClashZones(IEnumerable<string> clashGuids)
        {
            // The input is enumerated once into a list. With nothing to delete, no transaction is
            // opened.
            List<string> guids = new List<string>(clashGuids);
            if (guids.Count == 0)
            {
                return;
            }

            using (NavisworksTransaction trans = Db.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                // GUIDs are deleted in batches of at most 500 through one reused command; for
                // example, 1203 GUIDs run as 500, 500 and 203. Each GUID is inlined as a quoted
                // literal with its quotes doubled, and a null entry becomes an empty string.
                for (int i = 0; i < guids.Count; i += 500)
                {
                    List<string> chunk = guids.GetRange(i, Math.Min(500, guids.Count - i));
                    cmd.CommandText = "DELETE FROM clash_zones WHERE clash_guid IN ('" + string.Join("','", chunk.Select(g => (g ?? string.Empty).Replace("'", "''"))) + "');";
                    cmd.ExecuteNonQuery();
                }
                trans.Commit();
            }
        }
    }
}
