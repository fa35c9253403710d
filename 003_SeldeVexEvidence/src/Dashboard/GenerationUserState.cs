/*
 * Copies operator data from a live workspace database into a candidate one, all within one
 * immediate transaction. Merge checks both workspaces, opens a read snapshot of the live database
 * and the existing candidate database, then hands off to MergeCandidate. For each of five tables,
 * MergeCandidate reads rows as SQL literals keyed by their first column. It inserts new rows,
 * updates changed ones under per-table rules, and reads the table back to confirm. A digest of
 * every other table must match before and after, and any failure rolls the whole transaction back.
 */
namespace SeldeVex.Evidence.Dashboard;

using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Users;
using System.Collections.Generic;
using System.Linq;

internal static class GenerationUserState
{
	internal static readonly string[] Tables = new[] { "operators", "operator_profiles", "operator_permissions", "operator_id_reservations", "operator_audit" };
	/// <summary>
	/// Doubles embedded quotes, so a"b becomes "a""b".
	/// </summary>
	static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
	static string[] Columns(Database db, string table) => Database.Columns(db.Version())[table];
	/// <summary>
	/// Each column becomes a ready-to-splice SQL literal. For example, text ab becomes CAST(X'6162'
	/// AS TEXT) and a blob becomes X'..'. Types such as real yield SQL NULL, which Read rejects.
	/// </summary>
	static string[] Expr(string[] cols) => cols.Select(c => @$"CASE typeof({Q(c)}) WHEN 'null' THEN 'NULL' WHEN 'integer' THEN CAST({Q(c)} AS TEXT) WHEN 'text' THEN 'CAST(X''' || hex({Q(c)}) || ''' AS TEXT)' WHEN 'blob' THEN 'X''' || hex({Q(c)}) || '''' ELSE NULL END").ToArray();
	static Dictionary<string, string[]> Read(Database db, string table, string[] cols)
	{
		var rows = db.Query("SELECT " + string.Join(",", Expr(cols)) + " FROM " + Q(table));
		var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
		foreach (var r in rows)
		{
			// A null here means a column held a type that Expr cannot render.
			Workspace.Need(r.All(x => x != null), "GENERATION_USER_TYPE");
			string[] c = r.Select(x => x!).ToArray();
			// The first column is the row identity, so a duplicate key fails the read.
			Workspace.Need(map.TryAdd(c[0], c), "GENERATION_USER_IDENTITY");
		}
		return map;
	}
	static void Insert(Database db, string table, string[] cols, string[] v) => db.Execute("INSERT INTO " + Q(table) + " (" + string.Join(",", cols.Select(Q)) + ") VALUES (" + string.Join(",", v) + ")");
	/// <summary>
	/// The first column is matched with IS, so a NULL-literal key still matches its row.
	/// </summary>
	static void Update(Database db, string table, string[] cols, string[] v) => db.Execute("UPDATE " + Q(table) + " SET " + string.Join(",", cols.Skip(1).Select((c, i) => Q(c) + "=" + v[i + 1])) + " WHERE " + Q(cols[0]) + " IS " + v[0]);
	internal static void Merge(Workspace live, Workspace candidate)
	{
		live.Check();
		candidate.Check();
		Workspace.Need(!string.Equals(live.Folder, candidate.Folder, StringComparison.OrdinalIgnoreCase), "GENERATION_USER_ACTIVE_TARGET");
		using var source = Database.OpenReadSnapshot(live.PathDb);
		using var dest = Database.OpenExisting(candidate.PathDb);
		MergeCandidate(source, dest, () => WorkspaceBackup.CheckPhotoCapacity(candidate, dest));
	}
	internal static void MergeCandidate(Database source, Database dest, Action? capacity = null)
	{
		// Both schemas must be within versions 10 to 12.
		Workspace.Need(source.Version() is >= 10 and <= 12 && dest.Version() is >= 10 and <= 12, "GENERATION_USER_SCHEMA");
		UserRegistry.Validate(source);
		dest.Execute("BEGIN IMMEDIATE");
		try
		{
			// Fingerprints every table outside Tables before any change, for comparison at the
			// end.
			var digest = Inventory.InventoryPlanner.Digest(dest, Database.Columns(dest.Version()).Keys.Except(Tables));
			foreach (var table in Tables)
			{
				string[] cols = Columns(source, table);
				var incoming = Read(source, table, cols);
				var current = Read(dest, table, cols);
				// These three tables may not lose rows: every destination key must also exist in
				// the source. Reservations and audit may keep destination-only rows.
				if (table is "operators" or "operator_profiles" or "operator_permissions")
					Workspace.Need(current.Keys.All(incoming.ContainsKey), "GENERATION_USER_MISSING_CURRENT");
				foreach (var (id, values) in incoming)
				{
					if (!current.TryGetValue(id, out var existing)) Insert(dest, table, cols, values);
					else if (!existing.SequenceEqual(values))
					{
						// Reservation and audit rows are append-only, so any change to an existing
						// row aborts.
						if (table is "operator_id_reservations" or "operator_audit") throw new InvalidOperationException("GENERATION_USER_IMMUTABLE_CONFLICT");
						if (table is "operator_profiles" or "operator_permissions")
						{
							int r = Array.IndexOf(cols, table == "operator_profiles" ? "profile_revision" : "permissions_revision");
							// The incoming revision must be strictly newer: 4 over 3 passes, while
							// 3 over 3 or 2 over 3 fails.
							Workspace.Need(r >= 0 && long.TryParse(values[r], out long i) && long.TryParse(existing[r], out long o) && i > o, "GENERATION_USER_REVISION_CONFLICT");
						}
						Update(dest, table, cols, values);
					}
				}
				// The read-back confirms that every source row now exists with identical values.
				var result = Read(dest, table, cols);
				Workspace.Need(incoming.All(x => result.TryGetValue(x.Key, out var y) && y.SequenceEqual(x.Value)), "GENERATION_USER_READBACK");
			}
			dest.Validate();
			UserRegistry.Validate(dest);
			// Capacity is evaluated once, after the rows are staged. Failure here rolls back every change.
			capacity?.Invoke();
			// Fails if staging touched any non-operator table.
			Workspace.Need(Inventory.InventoryPlanner.Digest(dest, Database.Columns(dest.Version()).Keys.Except(Tables)) == digest, "GENERATION_USER_OPERATIONAL_CHANGED");
			dest.Execute("COMMIT");
		}
		catch { dest.Execute("ROLLBACK"); throw; }
	}
}
