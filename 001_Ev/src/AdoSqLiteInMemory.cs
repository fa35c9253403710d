/*
 * Points the AdoSQLite base at a fresh in-memory SQLite database.
 */
namespace Ev
{
    using System;

    public class AdoSqLiteInMemory : AdoSQLite
    {
        public AdoSqLiteInMemory()
        {
            this._connectionString = @"Data Source=:memory:;Version=3;New=True";
        }
    }
}
