/*
 * Searches a local SQLite address table through direct winsqlite3 calls and turns the matching
 * rows into ApprovalChoice items. Where builds exact-match filter clauses and PrefixWhere builds
 * prefix-match ones, and a non-empty ADM code takes priority in both. Search and VerifiedSession
 * open the file through RuianDistribution.OpenVerified, keep the returned stream until they are
 * disposed, and send every query through Query. Query refuses to run while journal or WAL side
 * files exist, then QueryReadOnly opens a fresh read-only connection, reads up to 201 rows and
 * formats up to 200. Each result also carries a capped flag and the count of rows without
 * coordinates.
 */
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SeldeVex.Evidence.Integrity;

namespace SeldeVex.Evidence.Ruian;

/// <summary>Offline vyhledání adresy v ověřených zdrojových datech.</summary>
internal static class RuianAddressSearch
{
    /// <summary>
    /// Each import below loads this library only from System32, as set by
    /// DefaultDllImportSearchPaths.
    /// </summary>
    private const string Dll = "winsqlite3.dll";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Callback(nint ctx, int n, nint values, nint names);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_open_v2(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out nint db,
        int flags,
        nint vfs);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_close(nint db);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_db_readonly(
        nint db,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name
    );
    /// <summary>
    /// On failure, error receives a message that SQLite allocates and that must be released with
    /// sqlite3_free.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int sqlite3_exec(
        nint db,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
        Callback cb,
        nint ctx,
        out nint error
    );

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void sqlite3_free(nint ptr);

    private static string Lit(object v)
    {
        return DataIntegrity.Literal(v);
    }

    /// <summary>
    /// A trimmed, non-empty adm overrides the other fields and must be plain digits and positive
    /// (NumberStyles.None rejects signs and spaces), so " 0042 " gives "adm=" + Lit(42). Otherwise
    /// municipality and house are required, and an optional street may match either the street or
    /// the part column.
    /// </summary>
    internal static string Where(string adm, string municipality, string street, string house)
    {
        adm = adm.Trim();
        municipality = municipality.Trim();
        street = street.Trim();
        house = house.Trim();
        if (adm.Length > 0)
        {
            if (!
                long.TryParse(adm, NumberStyles.None, CultureInfo.InvariantCulture, out var a) || a <= 0
                                                                                               )
                throw new InvalidOperationException(
                    "Neplatný kód ADM."
                );
            return "adm=" + Lit(a);
        }

        if (municipality.Length == 0 || house.Length == 0)
            throw new InvalidOperationException(
                "Zadej obec a číslo domu nebo ADM."
            );
        return
            "municipality=" + Lit(municipality) + " COLLATE NOCASE AND house=" +
            Lit(house) +
            (street.Length == 0
                ? ""
                : " AND (street=" + Lit(street) + " COLLATE NOCASE OR part=" +
                  Lit(street) + " COLLATE NOCASE)");
    }

    internal static string PrefixWhere(
        string adm,
        string municipality,
        string street,
        string house
    )
    {
        // Compares the first length(value) characters of the column with value, so "Pra" matches
        // "Praha"; SQLite NOCASE folds only ASCII letters, so accented characters must match
        // exactly.
        static string Prefix(string col, string value)
        {
            return "substr(" + col + ",1,length(" + Lit(value) + "))=" +
                   Lit(value) +
                   " COLLATE NOCASE";
        }

        adm = adm.Trim();
        municipality = municipality.Trim();
        street = street.Trim();
        house = house.Trim();
        if (adm.Length > 0)
            return Where(adm, "", "", "");
        // Without an ADM code, municipality must have 2 to 200 characters, street at most 200 and
        // house at most 30.
        if (municipality.Length < 2 || municipality.Length > 200 || street.Length > 200 ||
            house.Length > 30)
            throw new InvalidOperationException(
                "Zadej nejméně dva znaky obce (s diakritikou) nebo kód ADM."
            );
        // A house value containing '/' is matched against the composed text
        // house/orientation+suffix, so "12/3" matches house 12, orientation 3, suffix a; coalesce
        // keeps a missing orientation from turning the whole expression into NULL.
        return Prefix("municipality", municipality) +
               (street.Length == 0
                   ? ""
                   : " AND (" + Prefix("street", street) + " OR " +
                     Prefix("part", street) + ")") +
               (house.Length == 0
                   ? ""
                   : " AND " + Prefix(
                       house.Contains('/')
                           ? "(house||'/'||coalesce(orientation,'')||coalesce(orientation_suffix,''))"
                           : "house",
                       house
                   ));
    }

    internal static (ApprovalChoice[], bool, int) Search(
        string path,
        string adm,
        string municipality,
        string street,
        string house
    )
    {
        // The clause is built before the session opens, so invalid input throws before the file is
        // touched.
        var w = Where(adm, municipality, street, house);
        using VerifiedSession session = new(path);
        return session.Query(w);
    }

    internal sealed class VerifiedSession : IDisposable
    {
        private readonly string path;
        /// <summary>
        /// Held open for the session's lifetime and released only by Dispose.
        /// </summary>
        private readonly FileStream hold;
        private bool disposed;

        internal VerifiedSession(string path)
        {
            (this.path, hold, _) = RuianDistribution.OpenVerified(path);
        }

        internal (ApprovalChoice[] Items, bool Capped, int M) Suggestions(
            string adm,
            string municipality,
            string street,
            string house
        )
        {
            return Query(PrefixWhere(adm, municipality, street, house));
        }

        internal ApprovalChoice Resolve(string key)
        {
            // The part after "ADM:" is validated by Where; the lookup must return exactly one
            // listed row whose key text equals the given key, so a row lacking coordinates is
            // rejected as well.
            if (!key.StartsWith("ADM:", StringComparison.Ordinal))
                throw new InvalidOperationException("Vyber adresu z RÚIAN.");
            var (items, _, _) = Query(Where(key[4..], "", "", ""));
            if (items.Length != 1 || items[0].Key != key)
                throw new InvalidOperationException(
                    "ADM v ověřené databázi RÚIAN nebyl nalezen nebo nemá souřadnice."
                );
            return items[0];
        }

        internal (ApprovalChoice[] Items, bool Capped, int M) Query(string where)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Checked on every query, not once, because side files can appear after the session
            // opens.
            if (new[] { "-wal", "-shm", "-journal" }.Any(s => File.Exists(path + s)))
                throw new InvalidDataException(
                    "RÚIAN: neočekávaný vedlejší soubor."
                );
            return QueryReadOnly(path, where);
        }

        public void Dispose()
        {
            // Dispose is idempotent; later Query calls throw ObjectDisposedException.
            if (!disposed)
            {
                disposed = true;
                hold.Dispose();
            }
        }
    }

    private static (ApprovalChoice[] Items, bool Capped, int M) QueryReadOnly(
        string path,
        string where
    )
    {
        nint db = 0;
        try
        {
            Database.Database.Extended();
            // Flag 1 is SQLITE_OPEN_READONLY, and the open is also confirmed through
            // sqlite3_db_readonly on the main database.
            if (sqlite3_open_v2(path, out db, 1, 0) != 0 ||
                sqlite3_db_readonly(db, "main") != 1)
                throw new IOException("RÚIAN: read-only open failed.");
            var rows = new List<string[]>();
            Exception? callbackError = null;
            // Exceptions are caught inside the callback and stored, and returning 1 makes SQLite
            // stop; the stored exception is rethrown once exec returns. A NULL column gives a null
            // string here.
            Callback callback = (_, n, values, _) =>
            {
                try
                {
                    var r = new string[n];
                    for (var i = 0; i < n; i++)
                        r[i] = Marshal.PtrToStringUTF8(
                            Marshal.ReadIntPtr(
                                values,
                                i * nint.Size
                            )
                        )!;
                    rows.Add(
                        r
                    );
                    return 0;
                }
                catch (Exception ex)
                {
                    callbackError = ex;
                    return 1;
                }
            };
            // LIMIT 201 fetches one row more than is shown so that the caller can tell the result
            // was cut off. Column 11 is 1 when either coordinate is NULL.
            int rc = sqlite3_exec(
                db,
                "SELECT adm,municipality,part,street,building_type,house,orientation,orientation_suffix,postal,printf('%!.26g',lat),printf('%!.26g',lon),lat IS NULL OR lon IS NULL FROM address WHERE " +
                where + " ORDER BY adm LIMIT 201",
                callback,
                0,
                out nint error
            );
            try
            {
                if (callbackError is not null) throw callbackError;
                if (rc != 0)
                    throw new IOException(
                        "RÚIAN: " + Marshal.PtrToStringUTF8(error)
                    );
            }
            finally
            {
                if (error != 0) sqlite3_free(error);
                // Keeps the delegate reachable until exec has returned, so it is not collected
                // while native code still holds its pointer.
                GC.KeepAlive(callback);
            }
            var list = new List<ApprovalChoice>();
            var missing = 0;
            // Rows without coordinates are counted rather than listed, and only rows among the
            // first 200 are counted.
            foreach (var r in rows.Take(200))
            {
                if (r[11] == "1")
                {
                    missing++;
                    continue;
                }

                // Builds the house number label with a prefix for the evidence building type and
                // "/orientation+suffix" when present, for example 12, 3, a gives "12/3a".
                var no = (r[4] == "č.ev." ? "č. ev. " : "") + r[5];
                if (!string.IsNullOrEmpty(r[6])) no += "/" + r[6] + r[7];
                // The first line uses street, otherwise part, otherwise municipality, followed by
                // the number.
                var lines = new List<string>
                {
                    (!string.IsNullOrEmpty(r[3])
                        ? r[3]
                        : !string.IsNullOrEmpty(r[2])
                            ? r[2]
                            : r[1]) + " " + no
                };

                if (!string.IsNullOrEmpty(r[3]))
                {
                    var part = r[2];
                    // The part line is added only when a street was shown and the part differs
                    // from the municipality.
                    if (part is { Length: > 0 } && part != r[1])
                        lines.Add(
                            part
                        );
                }

                // The last line joins postal code and municipality, skipping empty values.
                lines.Add(
                    string.Join(
                        " ",
                        new[] { r[8], r[1] }.Where(v => !string.IsNullOrEmpty(v))
                    )
                );
                list.Add(
                    new(
                        "ADM:" + r[0],
                        string.Join(
                            ", ",
                            lines
                        ),
                        double.Parse(
                            r[9],
                            CultureInfo.InvariantCulture
                        ),
                        double.Parse(
                            r[10],
                            CultureInfo.InvariantCulture
                        )
                    )
                );
            }

            // Capped is true only when 201 rows came back.
            return (list.ToArray(), rows.Count > 200, missing);
        }
        finally
        {
            // Closed in finally, so the connection is released on every exit, including thrown
            // errors.
            if (db != 0) sqlite3_close(db);
        }
    }
}

/// <summary>
/// Holds a state date, archive name, and byte sizes and hashes for the archive and database.
/// </summary>
internal sealed record RuianSeed(
    string StateDate,
    string Archive,
    long ArchiveBytes,
    string ArchiveHash,
    long DbBytes,
    string DbHash
);
