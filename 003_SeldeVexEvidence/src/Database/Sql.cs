/*
 * Exception types for database errors: one carries an integer code, the other only a message.
 */
#nullable enable
using SeldeVex.Evidence.Contracts;
namespace SeldeVex.Evidence.Database;
sealed class SqliteFailure:Exception{public SqliteFailure(int code,string message):base(message)=>Code=code;internal int Code{get;}}
sealed class SchemaVersionException:Exception{public SchemaVersionException(string message):base(message){}}
