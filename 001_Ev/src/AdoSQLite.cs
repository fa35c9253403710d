/*
 * Wraps ADO.NET access to one of three back ends, SQL Server, MySQL or SQLite, picked by the SQL
 * and MySQL flags: SQL wins, and SQLite is used when neither is set. The default constructor
 * copies the flags from App and builds the matching connection string from AppSettings and App. A
 * caller first loads state, either a query text through SetQuery (rewritten into the chosen
 * dialect when set) or a stored procedure name, plus named parameters in a Hashtable whose keys
 * get an '@' prefix, and then calls one Return*, Get* or Execute* method. The plain methods open,
 * use and dispose their own connection per call and never clear the loaded parameters. The
 * *Transaction methods lazily open one shared connection, command and transaction kept in fields,
 * reuse them across calls and clear the query and parameters once the command has run;
 * ConfirmTransaction or RejectTransaction ends that transaction and resets the fields.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
namespace Ev
{
	/// <summary>
	///  Třída pro práci s SQLite databází, vrací datasety, data tabulky, object, int, string, jednu hodnotu, jeden řádek v dictionary, pole a reader, pouští SP s parametry
	/// </summary>
	public class AdoSQLite
	{
		#region ADO
		///<summary>
		///Hashtable pro plnění SQL parametrů
		///</summary>
		private Hashtable _parameters = new Hashtable(StringComparer.OrdinalIgnoreCase);//pro name nezalezi na velkych/malych pismenech
		/// <summary>
		/// hashtable pro odesílání parametrů s importy (IMG,BLOB)
		/// </summary>
		private Hashtable _imgParameters = new Hashtable(StringComparer.OrdinalIgnoreCase);//pro name nezalezi na velkych/malych pismenech
		/// <summary>
		/// Na true pokud používáme SQL server, na false pokud SQLite
		/// </summary>
		private bool _sql = false;
		/// <summary>
		/// _mySql only counts when _sql is false: every dispatch below tests SQL first, then MySQL,
		/// and falls back to SQLite when both are false.
		/// </summary>
		private bool _mySql = false;
		/// <summary>
		/// String pro connect string
		/// </summary>
		protected string _connectionString = null;
		/// <summary>
		/// String pro deklaraci SQL dotazu
		/// </summary>
		private string _query = null;
		/// <summary>
		/// string pro název uložené procedury
		/// </summary>
		private string _storedProcedureName = null;
		/// <summary>
		/// cislo pro vraceni z uložené procedury
		/// </summary>
		private int _outputNumber;
		/// <summary>
		/// parametr pro output
		/// </summary>
		private string _outputParameterName = null;
		/// <summary>
		/// parametr pro vraceni hodnoty return
		/// </summary>
		private string _returnValueName = null;
		/// <summary>
		/// vraceni hodnoty return sp
		/// </summary>
		private string _returnValue = null;
		/// <summary>
		/// transakce, spojení a příkaz pro SQLite
		/// </summary>
		private SQLiteTransaction _sqliteTransaction;
		/// <summary>
		/// SQLite connection and command created together by the first *Transaction call and kept
		/// open until ConfirmTransaction or RejectTransaction; the plain query methods build their
		/// own and never touch these.
		/// </summary>
		private SQLiteConnection _sqliteConnection;
		private SQLiteCommand _sqliteCommand;
		/// <summary>
		/// transakce, spojení a příkaz pro SQL server
		/// </summary>
		private SqlTransaction _sqlTransaction;
		/// <summary>
		/// SQL Server counterpart of the shared transactional connection and command, with the same
		/// lifetime.
		/// </summary>
		private SqlConnection _sqlConnection;
		private SqlCommand _sqlCommand;
		/// <summary>
		/// transakce, spojení a příkaz pro MySQL
		/// </summary>
		private MySqlTransaction _mySqlTransaction;
		/// <summary>
		/// MySQL counterpart of the shared transactional connection and command, with the same
		/// lifetime.
		/// </summary>
		private MySqlConnection _mySqlConnection;
		private MySqlCommand _mySqlCommand;
		/// <summary>
		/// nahrazovat hranaté závorky pro MySQL
		/// </summary>
		private bool _replaceBracketsForMySql = true;

		public AdoSQLite()
		{
			// Both flags are taken from App before the host test below, so that test can only
			// switch them off, never on.
			SQL = App.SQL;
			MySQL = App.MySQL;
			// A database path containing this host name turns both server flags off, so such an
			// installation always takes the SQLite branch below even when App selects a server.
			if (AppSettings.App_PathToDb.Contains("dbserver.example"))
			{
				SQL = false;
				MySQL = false;
			}


			if (SQL)
			{
				// An empty user ID selects integrated Windows authentication
				// (Trusted_Connection=True); otherwise the user name and password from AppSettings
				// are written into the string.
				if (String.IsNullOrEmpty(AppSettings.SQL_UID))
					_connectionString = String.Format("Server={0};Database={1}; Trusted_Connection=True;", AppSettings.SQL_DataSource, AppSettings.SQL_Database);
				else
					_connectionString = String.Format("Server={0};User ID={1};Password={2};Database={3}", AppSettings.SQL_DataSource, AppSettings.SQL_UID, AppSettings.SQL_PWD, AppSettings.SQL_Database);
			}
			else if (MySQL)
			{
				// Without a user ID the MySQL string has the same form as the SQL Server one and
				// carries no port; the port setting is used only when a user ID is present.
				if (String.IsNullOrEmpty(AppSettings.SQL_UID))
                    _connectionString = string.Format("Server={0};Database={1}; Trusted_Connection=True;",AppSettings.SQL_DataSource,AppSettings.SQL_Database);
				else
				{
                    _connectionString = String.Format("Server={0};Port={1};Uid={2};Password={3};Database={4}", AppSettings.SQL_DataSource, AppSettings.SQL_Port, AppSettings.SQL_UID, AppSettings.SQL_PWD, AppSettings.SQL_Database);
					// Convert Zero Datetime=True makes the MySQL connector return zero dates such
					// as 0000-00-00 as DateTime.MinValue instead of failing; the next line raises
					// the default command timeout to 280 seconds.
					_connectionString = _connectionString + ";Convert Zero Datetime=True";
					_connectionString = _connectionString + ";default command timeout=280";
				}
			}
			else
			{
				// An empty configured path puts the database file App.DbName in the application's
				// base directory; otherwise the file name is joined to the configured folder.
				string pathToDb = String.Empty;
				if (String.IsNullOrEmpty(AppSettings.App_PathToDb))
				{
					pathToDb = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.DbName);
				}
				else
				{
					pathToDb = System.IO.Path.Combine(AppSettings.App_PathToDb, App.DbName);
				}
				// A ':' as second character marks a drive-rooted path, and GetFullPath normalises
				// it, e.g. C:\data\..\x.db becomes C:\x.db. Reading index 1 needs at least two
				// characters, which the joined file name supplies.
				if (pathToDb.Substring(1, 1) == @":")
					pathToDb = System.IO.Path.GetFullPath(pathToDb);
				// defPsw starts as the built-in password and is replaced by App.DbPsw whenever
				// that is set.
				string defPsw = "<db-password>";
				if (!String.IsNullOrEmpty(App.DbPsw))
				{
					defPsw = App.DbPsw;
				}

				// Whether a password is sent at all depends on AppSettings.SQL_PWD being
				// non-empty, but the value placed in the string is defPsw, not SQL_PWD.
				if (String.IsNullOrEmpty(AppSettings.SQL_PWD))
				{
					_connectionString = @"Data Source=" + pathToDb + ";Version=3;New=False;Compress=True;";
				}
				else
				{
					_connectionString = @"Data Source=" + pathToDb + ";Version=3;New=False;Compress=True;Password=" + defPsw;
				}
			}
		}

		/// <summary>
		/// Konstruktor pro lookup fci
		/// </summary>
		/// <param name="NazevVystupnhoParametru">Klíč pro získání Hodnot</param>
		/// <param name="NazevVystupniHodnoty">Klíč pro získání hodnot</param>
		public AdoSQLite(
			string NazevVystupnhoParametru,
			string NazevVystupniHodnoty
		)
		{
			// Only the output and return names are set here; both flags stay false and
			// _connectionString stays null, so the instance uses SQLite and needs
			// SetConnectionString or SetConnStringToDb before any query runs.
			_outputParameterName = NazevVystupnhoParametru;
			_returnValueName = NazevVystupniHodnoty;
		}

		/// <summary>
		/// konstruktor pro plnění parametrů pro lookup fci
		/// </summary>
		/// <param name="Parametry"></param>
		public AdoSQLite(Hashtable Parametry)
		{
			// The caller's Hashtable replaces the internal one by reference, so later Add* calls
			// write into the caller's table and its own key comparer applies instead of the
			// case-insensitive one. Flags and connection string stay unset as in the other
			// overload.
			_parameters = Parametry;
		}

		/// <summary>
		/// k-1,k-0 SQLlite
		/// </summary>
		public bool SQL
		{
			get
			{
				return _sql;
			}
			// Changing the flag does not rewrite a query already passed to SetQuery, because
			// dialect rewriting happens only when the query is set; set the flags before the
			// query.
			set
			{
				_sql = value;
			}
		}
		/// <summary>
		/// Ignored wherever SQL is true, since each branch tests SQL first.
		/// </summary>
		public bool MySQL
		{
			get
			{

				return _mySql;
			}
			set
			{

				_mySql = value;
			}
		}
		/// <summary>
		/// Write-only; false keeps square brackets in MySQL queries unchanged. Like the flags it
		/// only affects queries set afterwards.
		/// </summary>
		public bool ReplaceSqueryBracketForMySQL
		{
			set
			{
				_replaceBracketsForMySql = value;
			}
		}
		/// <summary>
		/// Zaheslujeme Db
		/// </summary>
		public void ZaheslujDb()
		{
			// Works on a fixed file name resolved against the current working directory, not on
			// _connectionString, and sets the built-in password on that file through
			// ChangePassword.
			SQLiteConnection cnn = new SQLiteConnection("Data Source=database.db; Version=3;");
			cnn.Open();
			SQLiteCommand cmd = cnn.CreateCommand();
			cmd.CommandText = "SELECT coalesce(DataMedia, 'ZA') FROM Media WHERE MediaID=1";
			cmd.CommandText = "SELECT coalesce(IdMedia, 'ZA') FROM T_MEDIA WHERE IdMedia=1";
			cmd.ExecuteNonQuery();
			cnn.ChangePassword("<db-password>");
			cnn.Close();
		}
		/// <summary>
		/// ODZaheslujeme Db
		/// </summary>
		public void OdheslujDb()
		{
			// Opens the same fixed file with the built-in password; ChangePassword with an empty
			// string removes the password, so the file can then be opened by a connection string
			// that carries none.
			SQLiteConnection cnn = new SQLiteConnection("Data Source=database.db; Version=3; New=False;Compress=True;Password=<db-password>");
			cnn.Open();
			cnn.ChangePassword(string.Empty);
			cnn.Close();
		}
		/// <summary>
		/// Backupnout DB
		/// </summary>
		public void BackupDb(string path)
		{
			// The destination string carries no password, while the source side uses whatever
			// _connectionString holds, including its password.
			string desPath = "Data Source=" + path + ";Version=3;New=False;Compress=True;";
			// Both connections are disposed by the using blocks whether the copy finishes or
			// throws.
			using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(this._connectionString))
				using (System.Data.SQLite.SQLiteConnection destinationConnection = new System.Data.SQLite.SQLiteConnection(desPath))
			{
				connection.Open();
				destinationConnection.Open();
				// Copies schema main into schema main; -1 pages copies the whole database in one
				// step, with no progress callback and zero retry delay.
				connection.BackupDatabase(destinationConnection, "main", "main", -1, null, 0);
			}
		}

		/// <summary>
		/// Destruktor
		/// </summary>
		~AdoSQLite()
		{
			// Only the connection of the type selected now is closed, and only when it is still
			// open. Any exception is swallowed, since an exception escaping a finalizer would end
			// the process.
			try {
				if (SQL) {
					if (_sqlConnection != null) {
						if (_sqlConnection.State == ConnectionState.Open) {
							if (_sqlCommand != null)
								_sqlCommand.Dispose();
							_sqlCommand = null;
							_sqlConnection.Close();
						}
					}
				} else if (MySQL) {
					if (_mySqlConnection != null) {
						if (_mySqlConnection.State == ConnectionState.Open) {
							if (_mySqlCommand != null)
								_mySqlCommand.Dispose();
							_mySqlCommand = null;
							_mySqlConnection.Close();
						}
					}
				} else {
					if (_sqliteConnection != null) {
						if (_sqliteConnection.State == ConnectionState.Open) {
							if (_sqliteCommand != null)
								_sqliteCommand.Dispose();
							_sqliteCommand = null;
							_sqliteConnection.Close();
						}
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// String pro definovani SQL dotazu
		/// </summary>
		public string SetQuery
		{
			set
			{
				// Rewrites SQLite-style text into T-SQL by plain case-sensitive string
				// replacement, so the function names must be written exactly in the case used
				// here.
				if (SQL)
				{
					string setVal = value;
					setVal = setVal.Replace("SUBSTR", "SUBSTRING");
					setVal = setVal.Replace("ifnull", "isnull");
					setVal = setVal.Replace("getdate()", "CURRENT_TIMESTAMP");
					setVal = setVal.Replace("random()", "NEWID()");
					// A LIMIT anywhere (found ignoring case) turns the query into TOP: the leading
					// SELECT is dropped, 'SELECT TOP' is put in front and the word LIMIT removed.
					// The count must follow SELECT directly, e.g. 'SELECT 10 Name FROM T LIMIT'
					// becomes 'SELECT TOP 10 Name FROM T '.
					if (setVal.IndexOf("LIMIT", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						setVal = setVal.TrimStart();
						// Substring(0, 6) needs at least six characters after trimming, so a text
						// of just 'LIMIT' throws ArgumentOutOfRangeException.
						if (setVal.Substring(0, 6).ToUpper() == "SELECT")
							setVal = setVal.Substring(6);
						setVal = "SELECT TOP" + setVal;
						setVal = setVal.Replace("LIMIT", "");
					}
					// Every semicolon is removed, including any inside string literals of the
					// query.
					if (setVal.Contains(";"))
						setVal = setVal.Replace(";", "");
					_query = setVal;
				}
				else if(MySQL){
					// The MySQL branch maps the other way round: CURRENT_TIMESTAMP to sysdate(),
					// getdate() to now(), isnull to ifnull and random() to rand(), again
					// case-sensitively.
					string setVal = value;
					setVal = setVal.Replace("CURRENT_TIMESTAMP", "sysdate()");
					setVal = setVal.Replace("getdate()", "now()");
						setVal = setVal.Replace("isnull", "ifnull");
						setVal = setVal.Replace("random()", "rand()");

					if(_replaceBracketsForMySql){
						// Bracketed identifiers become backtick-quoted, e.g. [Order] becomes
						// `Order`; every bracket is replaced, including ones inside string
						// literals.
						setVal = setVal.Replace("[", "`").Replace("]", "`");
					}
					_query = setVal;
				}
				else
				{
					// SQLite queries are stored exactly as given.
					_query = value;
				}
			}
		}

		/// <summary>
		/// String pro definovani SQL connection stringu
		/// </summary>
		public string SetConnectionString
		{
			set
			{
				_connectionString = value;
			}
		}
		/// <summary>
		/// Points this instance at a SQLite file with no password in the string; a drive-rooted
		/// path is normalised as in the default constructor.
		/// </summary>
		public void SetConnStringToDb(string pathToDb)
		{
			string pathForBackup = pathToDb;
			if (pathForBackup.Substring(1, 1) == @":")
				pathForBackup = System.IO.Path.GetFullPath(pathForBackup);
			_connectionString = @"Data Source=" + pathForBackup + ";Version=3;New=False;Compress=True;";
		}


		/// <summary>
		/// String pro definovani Store procedury
		/// </summary>
		public string SetStoredProcedureName
		{
			set
			{
				_storedProcedureName = value;
			}
		}

		/// <summary>
		/// Hashtable pro parametry
		/// </summary>
		public Hashtable AddParameters
		{
			// Returns the live table, so entries added to it directly skip the '@' prefixing and
			// the DBNull conversion done by the Add* methods.
			get
			{
				return _parameters;
			}
		}

		/// <summary>
		/// The value is true from the first transactional call until the transaction field is
		/// cleared. The field of the active server type is tested.
		/// </summary>
		public bool IsTransaction
		{
			get
			{
				if (SQL)
				{
					if (_sqlTransaction == null)
						return false;
					else
						return true;
				}
				else if (MySQL)
				{
					if (_mySqlTransaction == null)
						return false;
					else
						return true;
				}
				else
				{
					if (_sqliteTransaction == null)
						return false;
					else
						return true;
				}
			}

		}

		/// <summary>
		/// Kontrola, jestli existuje parametr
		/// </summary>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public bool IsExistsParameter(string sKey)
		{
			// Normalises the key as AddParameter does, adding '@' unless it already starts with
			// one, e.g. 'Id' becomes '@Id'. The scan compares upper-cased keys one by one, so it
			// matches regardless of case even on a caller's table without a case-insensitive
			// comparer.
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}

			sKey = sKey.ToUpper();
			foreach (DictionaryEntry sParametr in _parameters)
			{
				if (sParametr.Key.ToString().ToUpper() == sKey)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Kontrola, jestli existuje parametr
		/// </summary>
		/// <param name="sKey"></param>
		/// <returns></returns>
		public bool IsExistsParameterV4(string sKey)
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}

			sKey = sKey.ToUpper();
		// Contains uses the table's own comparer on the upper-cased key, so it matches only when
		// the table ignores case, as the default one does, or the stored key is already upper
		// case.
		return _parameters.Contains(sKey);
		}

		/// <summary>
		/// Plní Hashtable pro výstupní hodnotu.......
		/// </summary>
		/// <param name="sKey">Klíč jména SQL parametru</param>
		/// <param name="oValue">Hodnota pro zadání do SQL parametru</param>
		public void AddParameter(string sKey, object oValue, bool imgParameter = false, bool emptyInteadNULL = false)
		{
			// Every Add* method begins with this key normalisation and removal of an earlier value
			// under the same name; the assignment further down would also overwrite it, since the
			// Hashtable indexer replaces existing keys.
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}

			// Convert.ToString turns null and DBNull into an empty string, so null, DBNull and ""
			// all land here, while 0 or false become "0" or "False" and are stored as given.
			if (String.IsNullOrEmpty(Convert.ToString(oValue)))
			{
				if (emptyInteadNULL)
					_parameters[sKey] = string.Empty;
				else
					_parameters[sKey] = DBNull.Value;
			}
			else
			{
				_parameters[sKey] = oValue;
			}
			// With imgParameter the value is also recorded in _imgParameters, so
			// ExcecuteCommandTransaction binds it with a binary parameter type.
			if (imgParameter)
			{
				AddImgParameter(sKey, oValue);
			}
		}
			/// <summary>
		/// Plní Hashtable pro výstupní hodnotu.......
		/// </summary>
		/// <param name="sKey">Klíč jména SQL parametru</param>
		/// <param name="oValue">Hodnota pro zadání do SQL parametru</param>
			public void AddParameterNotNULL(string sKey, object oValue)
			{
				// Same as AddParameter except that null or empty input is stored as an empty
				// string instead of DBNull.
				if (sKey.IndexOf("@") != 0)
				{
					sKey = "@" + sKey;
				}
				//pokud obsazuje, mazeme stary parametr
				if (IsExistsParameter(sKey))
				{
					_parameters.Remove(sKey);
				}

				if (String.IsNullOrEmpty(Convert.ToString(oValue)))
				{
						_parameters[sKey] = string.Empty;
				}
				else
				{
					_parameters[sKey] = oValue;
				}
			}

		/// <summary>
		/// Plní Hashtable pro výstupní hodnotu.......
		/// </summary>
		/// <param name="sKey">Klíč jména SQL parametru</param>
		/// <param name="oValue">Hodnota pro zadání do SQL parametru</param>
		public void AddImgParameter(string sKey, object oValue)
		{
			// Writes only the marker table; on its own it adds no command parameter, so the same
			// key has to be in _parameters as well for the value to reach the command.
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}

			if (String.IsNullOrEmpty(fce.NullSafeToString(oValue)))
			{
				_imgParameters[sKey] = DBNull.Value;
			}
			else
			{
				_imgParameters[sKey] = oValue;
			}
		}

		/// <summary>
		/// Metoda prida int jako double do parametru
		/// </summary>
		/// <param name="sKey"></param>
		/// <param name="oValue"></param>
		/// <returns></returns>
		public void AddParameterAsInt(string sKey, object oValue)
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}

			// Spaces and commas are removed before validation, so '1 234' and '1,234' both become
			// '1234'. The cleaned text, not an int, is stored, and a value such as '12.5' fails
			// IsInt and throws ApplicationException.
			string dd = fce.NullSafeToString(oValue).Replace(" ", "").Replace(",", "");
			if (String.IsNullOrEmpty(dd))
			{
				_parameters[sKey] = DBNull.Value;
			}
			else
			{
				if (!IsInt(dd))
					throw new System.ApplicationException("Hodnota(" + oValue.ToString() + ") zadaná jako int v parametru" + sKey + " není číslo !");
				_parameters[sKey] = dd;
			}
		}

		/// <summary>
		/// Metoda prida bool jako tinyint do parametru
		/// </summary>
		/// <param name="sKey">název sloupce v db</param>
		/// <param name="oValue">hodnota z controlu</param>
		/// <param name="from01">vstup místo true/false jsou jen hodnoty 0/1</param>
		/// <param name="fromTrueFalse">vstup místo 0/1 jsou jen hodnoty true/false</param>
		public void AddParameterAsBoolean(string sKey, object oValue, bool from01 = false, bool fromTrueFalse = false)
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}

			// Validation honours from01 and fromTrueFalse, but the conversion after it calls
			// ReturnBoolean with fixed arguments; the parameter receives the integer 1 or 0, not a
			// bool.
			if (String.IsNullOrEmpty(fce.NullSafeToString(oValue)))
			{
				_parameters[sKey] = DBNull.Value;
			}
			else
			{
				if (!fce.IsBoolean(Convert.ToString(oValue),from01,fromTrueFalse))
					throw new System.ApplicationException("Hodnota(" + oValue.ToString() + ") zadaná jako bool v parametru" + sKey + " není bool !");
				bool val = fce.ReturnBoolean(fce.NullSafeToString(oValue), false, true, true);
				if (val)
					_parameters[sKey] = 1;
				else
					_parameters[sKey] = 0;
			}
		}



		/// <summary>
		/// Metoda prida req double do parametru
		/// </summary>
		/// <param name="sKey"></param>
		/// <param name="oValue"></param>
		/// <returns></returns>
		public void AddParameterAsDouble(string sKey, object oValue, string roundToFormat = "")
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}

			// As with the int variant the stored value is text, rewritten to use '.' as decimal
			// mark whatever the current culture.
			if (String.IsNullOrEmpty(Convert.ToString(oValue)))
			{
				_parameters[sKey] = DBNull.Value;
			}
			else
			{
				// IsDouble parses with the current culture, so in a comma-decimal culture '3,5'
				// passes and the replacements below turn it into '3.5'.
				if (!IsDouble(fce.NullSafeToString(oValue)))
					throw new System.ApplicationException("Hodnota(" + oValue.ToString() + ") zadaná jako double v parametru" + sKey + " není číslo !");
				// With a format the value is parsed and rendered again, e.g. in a comma-decimal
				// culture '3,456' with format '0.00' becomes 3.456, then '3,46', then '3.46'.
				if (roundToFormat != string.Empty)
				{
					string zaloha = oValue.ToString().Replace(',', '.').Replace(" ", "").Replace(",", "");
					if (IsDouble(oValue.ToString()))
					{
						double val = double.Parse(oValue.ToString());
						_parameters[sKey] = (val).ToString(roundToFormat).Replace(',', '.').Replace(" ", "").Replace(",", "");
					}
					else
					{
						_parameters[sKey] = zaloha;
					}
				}
				else
				{
					string sDouble = oValue.ToString();
					// With the culture's decimal mark also present ("1,234.5" in en-US) the group
					// marks go first; a lone comma ("3,5") still becomes the decimal point.
					if (sDouble.Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
						sDouble = sDouble.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, string.Empty);
					_parameters[sKey] = sDouble.Replace(',', '.').Replace(" ", "").Replace(",", "");
				}
			}
		}

		/// <summary>
		/// Metoda prida string jako datum do parametru
		/// </summary>
		/// <param name="sKey"></param>
		/// <param name="sValue"></param>
		/// <returns></returns>
		public void AddParameterAsDate(string sKey, string sValue)
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}


			// sValue must not be null, because Trim is called on it before the empty check.
			if (String.IsNullOrEmpty(sValue.ToString().Trim()))
			{
				_parameters[sKey] = DBNull.Value;
			}
			else
			{
				// A time part is cut off first: the text before the first ':' is split on spaces
				// and all tokens but the last are joined, so '12.03.2024 10:15' yields
				// '12.03.2024'.
				if (sValue.ToString().IndexOf(":") != -1)
				{
					string[] temp = sValue.ToString().Split(':');
					string[] temp1 = temp[0].Split(' ');
					string finalStr = string.Empty;
					for (int i = 0; i < temp1.Length - 1; i++)
					{
						if (temp1[i] != string.Empty)
						{
							finalStr += temp1[i];
						}
					}
					sValue = finalStr;
				}
				// Parts are split on '.', '/' and '-' after removing spaces; whether the original
				// text contains '-' decides their order below.
				string[] sSplit = sValue.ToString().Replace(" ", "").Split(new char[] { '.', '/', '-' }, StringSplitOptions.RemoveEmptyEntries);

				DateTime datumCas;
				// Without '-' the parts are read as day, month, year, e.g. '12.03.2024' gives 12
				// March 2024; with '-' as year, month, day, e.g. '2024-03-12'. Fewer than three
				// parts throws IndexOutOfRangeException and a non-numeric part FormatException.
				if (sValue.IndexOf('-') == -1)
				{
					string[] sDen = sSplit[0].Split(' ');
					string[] sMesic = sSplit[1].Split(' ');
					string[] sRok = sSplit[2].Split(' ');

					datumCas = new DateTime(Int32.Parse(sRok[0]), Int32.Parse(sSplit[1]), Int32.Parse(sSplit[0]));
				}
				else
				{
					string[] sDen = sSplit[0].Split(' ');
					string[] sMesic = sSplit[1].Split(' ');
					string[] sRok = sSplit[2].Split(' ');
					datumCas = new DateTime(Int32.Parse(sDen[0]), Int32.Parse(sMesic[0]), Int32.Parse(sRok[0]));
				}
				_parameters[sKey] = datumCas;
			}
		}

		/// <summary>
		/// Metoda prida string jako datum do parametru
		/// </summary>
		/// <param name="sKey"></param>
		/// <param name="sValue"></param>
		/// <returns></returns>
		public void AddParameterAsDateTime(string sKey, object oValue)
		{
			if (sKey.IndexOf("@") != 0)
			{
				sKey = "@" + sKey;
			}
			//pokud obsazuje, mazeme stary parametr
			if (IsExistsParameter(sKey))
			{
				_parameters.Remove(sKey);
			}

			if (String.IsNullOrEmpty(fce.NullSafeToString(oValue)))
			{
				_parameters[sKey] = DBNull.Value;
			}
			else
			{
				DateTime datumCas;
				// Text with ':' must be 'day.month.year hours:minutes:seconds', e.g. '12.03.24
				// 10:15:30': splitting on '.' leaves '24 10:15:30' as third part, whose first
				// token is the year and second the time. Seconds are required, since three time
				// parts are read.
				if (oValue.ToString().IndexOf(":") != -1)
				{
					string[] sSplitCas = oValue.ToString().Trim().Split(new char[] { '.' });
					string[] sDen = sSplitCas[0].Trim().Split(new char[] { ' ' });
					string[] sMesic = sSplitCas[1].Trim().Split(new char[] { ' ' });
					string[] sRokCas = sSplitCas[2].Trim().Split(new char[] { ' ' });
					string[] sCas = sRokCas[1].Trim().Split(new char[] { ':' });

					// A two-digit year is widened by the current culture's calendar through
					// ToFourDigitYear, so '24' becomes 2024 under the usual two-digit-year window.
					if (sRokCas[0].Length == 2) //rok 2010 posilam jen 10
					{
						sRokCas[0] = System.Globalization.CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(Int32.Parse(sRokCas[0])).ToString();
					}

					datumCas = new DateTime(Int32.Parse(sRokCas[0]), Int32.Parse(sSplitCas[1]), Int32.Parse(sSplitCas[0]), Int32.Parse(sCas[0]), Int32.Parse(sCas[1]), Int32.Parse(sCas[2]));
				}
				else
				{
					// Without a time the text is split on '.' and '/' after removing spaces: three
					// parts are day, month, year; two parts are day and month in the current year,
					// e.g. '12.3' gives 12 March of this year. Any other count, such as the single
					// part of '2024-03-12', throws ApplicationException.
					string[] sSplit = oValue.ToString().Replace(" ", "").Split(new char[] { '.', '/' }, StringSplitOptions.RemoveEmptyEntries);
					if (sSplit.Length == 3)
					{
						string[] sDen = sSplit[0].Trim().Split(new char[] { ' ' });
						string[] sMesic = sSplit[1].Trim().Split(new char[] { ' ' });
						string[] sRok = sSplit[2].Trim().Split(new char[] { ' ' });
						if (sRok[0].Length == 2) //rok 2011 posilam jen 11
						{
							sRok[0] = System.Globalization.CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(Int32.Parse(sRok[0])).ToString();
						}
						datumCas = new DateTime(Int32.Parse(sRok[0]), Int32.Parse(sSplit[1]), Int32.Parse(sSplit[0]));
					}
					else if (sSplit.Length == 2)
					{
						string[] sDen = sSplit[0].Trim().Split(new char[] { ' ' });
						string[] sMesic = sSplit[1].Trim().Split(new char[] { ' ' });
						DateTime testDate = DateTime.Now;
						string[] sRok = testDate.Year.ToString().Trim().Split(new char[] { ' ' });
						if (sRok[0].Length == 2) //rok 2011 posilam jen 11
						{
							sRok[0] = System.Globalization.CultureInfo.CurrentCulture.Calendar.ToFourDigitYear(Int32.Parse(sRok[0])).ToString();
						}
						datumCas = new DateTime(Int32.Parse(sRok[0]), Int32.Parse(sSplit[1]), Int32.Parse(sSplit[0]));
					}
					else
					{
						throw new System.ApplicationException("Hodnota(" + oValue.ToString() + ") zadaná jako datumčas v parametru" + sKey + " není datum !");
					}
				}
				_parameters[sKey] = datumCas;
			}
		}

		/// <summary>
		/// Vyprázdní Hashtables s parametry
		/// </summary>
		public void ClearParameters()
		{
			// Clears only the parameter collection of the shared transactional command, the SQL
			// Server one when SQL is set and the SQLite one otherwise, and does nothing before a
			// transactional call has created it. The _parameters table keeps its entries, so the
			// next call still sends them.
			if (SQL)
			{
				if (_sqlCommand != null)
					_sqlCommand.Parameters.Clear();
			}
			else
			{
				if (_sqliteCommand != null)
					_sqliteCommand.Parameters.Clear();
			}
		}
		/// <summary>
		/// K-1 zastaralý
		/// </summary>
		/// <param name="h"></param>
		public bool IsDouble(string h)
		{
			// Parsing uses the current culture's number format, so the same text can pass on one
			// machine and fail on another; e.g. '3.5' is rejected in a comma-decimal culture such
			// as cs-CZ.
			double i;
			if (double.TryParse(h, out i))
				return true;
			return false;
		}
		public bool IsInt(string h)
		{
			int i;
			// Also culture-dependent; a leading sign and surrounding whitespace are accepted,
			// fractions and values beyond Int32 range are not, e.g. '2147483648' fails.
			if (int.TryParse(h, out i))
				return true;
			return false;
		}

		/// <summary>
		/// Výsledek funkce, výstab putu z SP
		/// </summary>
		public int GetOutputNumber
		{
			get
			{
				// Holds the value read by the last ExecuteCommand or ExcecuteCommandTransaction
				// that had an output name. ExecuteCommand does not reset it, so a call without an
				// output name leaves the previous number; the transactional method resets it to 0
				// first.
				return _outputNumber;
			}
		}

		/// <summary>
		/// Zadefinování názvu výstupního parametru
		/// </summary>
		public string AddOutputParameter
		{
			set
			{
				// ExecuteCommand and ExcecuteCommandTransaction add a parameter of this name as
				// Int output, except the MySQL branch of the transactional method, which only
				// switches the direction of a parameter already bound under that name.
				_outputParameterName = value;
			}
		}


		/// <summary>
		/// Zadefinování názvu výstupní hodnoty
		/// </summary>
		public string SetReturnValueName
		{
			set
			{
				// A ReturnValue parameter of this name is bound when the command runs, and its
				// value is read back as text for GetReturnValue.
				_returnValueName = value;
			}
		}


		/// <summary>
		/// Vraceni hodnoty return sp
		/// </summary>
		/// <returns></returns>
		public string GetReturnValue
		{
			get
			{
				// Null until a command with a return value name has run;
				// ExcecuteCommandTransaction sets it to an empty string before running.
				return _returnValue;
			}
		}


		#endregion
		#region Transakce
		/// <summary>
		/// Metoda pro potvrzení transakce
		/// </summary>
		public void ConfirmTransaction()
		{
			// A transactional call must have run first, or the transaction field is null and
			// Commit throws NullReferenceException. The connection and transaction fields are
			// reset here, so the next transactional call starts a new transaction.
			if (SQL)
			{
				_sqlTransaction.Commit();
				// The command is disposed and set to null before the close so the next
				// transactional call builds a fresh one bound to its new transaction.
				if (_sqlConnection.State == ConnectionState.Open)
				{
					if (_sqlCommand != null)
						_sqlCommand.Dispose();
					_sqlCommand = null;
					_sqlConnection.Close();
				}
				// IsTransaction reads this field, so it reports false only from here on.
				_sqlTransaction = null;
				_sqlConnection = null;
			}
			else if(MySQL){
				_mySqlTransaction.Commit();
				if (_mySqlConnection.State == ConnectionState.Open) {
					if (_mySqlCommand != null)
						_mySqlCommand.Dispose();
					_mySqlCommand = null;
					_mySqlConnection.Close();
				}
				_mySqlTransaction = null;
				_mySqlConnection = null;
			}
			else
			{
				_sqliteTransaction.Commit();
				if (_sqliteConnection.State == ConnectionState.Open)
				{
					if (_sqliteCommand != null)
						_sqliteCommand.Dispose();
					_sqliteCommand = null;
					_sqliteConnection.Close();
				}
				_sqliteTransaction = null;
				_sqliteConnection = null;

			}
		}

		/// <summary>
		/// Metoda pro zamítnutí transakce
		/// </summary>
		public void RejectTransaction()
		{
			// Unlike ConfirmTransaction every step is null-checked, so this can run in a catch
			// block even when no transactional call has run or the connection never opened; it
			// then only resets the fields.
			if (SQL)
			{
				if (_sqlTransaction != null)
				{
					_sqlTransaction.Rollback();
					_sqlTransaction.Dispose();
				}
				if (_sqlConnection != null)
					if (_sqlConnection.State == ConnectionState.Open)
					{
						if (_sqlCommand != null)
							_sqlCommand.Dispose();
						_sqlCommand = null;
						_sqlConnection.Close();
					}
				_sqlTransaction = null;
				_sqlConnection = null;
			}
			else if(MySQL){
				if (_mySqlTransaction != null) {
					_mySqlTransaction.Rollback();
					_mySqlTransaction.Dispose();
				}
				if (_mySqlConnection != null)
					if (_mySqlConnection.State == ConnectionState.Open) {
						if (_mySqlCommand != null)
							_mySqlCommand.Dispose();
						_mySqlCommand = null;
						_mySqlConnection.Close();
					}
				_mySqlTransaction = null;
				_mySqlConnection = null;
			}
			else
			{
				if (_sqliteTransaction != null)
				{
					_sqliteTransaction.Rollback();
					_sqliteTransaction.Dispose();
				}
				if (_sqliteConnection != null)
					if (_sqliteConnection.State == ConnectionState.Open)
					{
						if (_sqliteCommand != null)
							_sqliteCommand.Dispose();
						_sqliteCommand = null;
						_sqliteConnection.Close();
					}
				_sqliteTransaction = null;
				_sqliteConnection = null;
			}
		}
		#endregion

		/// <summary>
		/// Metoda pro vratku datasetu
		/// </summary>
		/// <returns></returns>
		public DataSet ReturnDataSet()
		{
			// Builds a new connection and command, binds every entry of _parameters, runs the
			// query text when set or else the stored procedure, and fills one table named TABULKA.
			// A query always wins over a procedure name because it is tested first, and nothing is
			// cleared afterwards, so calling again repeats the same command.
			DataSet dsRetVal = new DataSet();
			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							// CommandType is set only for a procedure; query text keeps the
							// default CommandType.Text of a new command.
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (SqlDataAdapter MyDA = new SqlDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dsRetVal, "TABULKA");
							return dsRetVal;
						}
					}
				}
			}
			else if (MySQL) {
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (MySqlDataAdapter MyDA = new MySqlDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dsRetVal, "TABULKA");
							return dsRetVal;
						}
					}
				}
			}
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = new SQLiteCommand(myConnection))
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (SQLiteDataAdapter MyDA = new SQLiteDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dsRetVal, "TABULKA");
							return dsRetVal;
						}
					}
				}
			}
		}


		/// <summary>
		/// Metoda pro vratku datasetu v transakci
		/// </summary>
		/// <returns></returns>
		public DataSet ReturnDataSetTransaction()
		{
			// The first transactional call of the chosen type creates the connection, command and
			// transaction and keeps them in fields; later calls reuse them, so everything up to
			// ConfirmTransaction or RejectTransaction runs in one transaction on one open
			// connection.
			DataSet dsRetVal = new DataSet();
			if (SQL)
			{
				if (_sqlConnection == null)
				{
					_sqlConnection = new SqlConnection(_connectionString);
					_sqlCommand = _sqlConnection.CreateCommand();
					_sqlCommand.Connection = _sqlConnection;
					_sqlConnection.Open();
					// The transaction is attached to the shared command once here, which is why
					// later calls reuse this command instead of creating new ones.
					_sqlTransaction = _sqlConnection.BeginTransaction();
					_sqlCommand.Transaction = _sqlTransaction;
				}
				// Parameters left on the shared command by an earlier call are removed first,
				// otherwise they would be sent along with the current ones.
				_sqlCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_sqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					// CommandType is set explicitly because the shared command may still be
					// StoredProcedure from an earlier call.
					_sqlCommand.CommandType = CommandType.Text;
					_sqlCommand.CommandText = _query;
				}
				else
				{
					_sqlCommand.CommandType = CommandType.StoredProcedure;
					_sqlCommand.CommandText = _storedProcedureName;
				}

				SqlDataAdapter MyDA = new SqlDataAdapter();
				MyDA.SelectCommand = _sqlCommand;
				// No table name is passed, so the filled table gets the adapter's default name
				// Table rather than TABULKA as in ReturnDataSet.
				MyDA.Fill(dsRetVal);
				// Query, procedure name and parameters are cleared only after a successful fill;
				// output and return names are kept.
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dsRetVal;
			}
			else if (MySQL) {
				if (_mySqlConnection == null) {
					_mySqlConnection = new MySqlConnection(_connectionString);
					_mySqlCommand = _mySqlConnection.CreateCommand();
					_mySqlCommand.Connection = _mySqlConnection;
					_mySqlConnection.Open();
					_mySqlTransaction = _mySqlConnection.BeginTransaction();
					_mySqlCommand.Transaction = _mySqlTransaction;
				}
				_mySqlCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_mySqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					_mySqlCommand.CommandType = CommandType.Text;
					_mySqlCommand.CommandText = _query;
				}
				else
				{
					_mySqlCommand.CommandType = CommandType.StoredProcedure;
					_mySqlCommand.CommandText = _storedProcedureName;
				}

				MySqlDataAdapter MyDA = new MySqlDataAdapter();
				MyDA.SelectCommand = _mySqlCommand;
				MyDA.Fill(dsRetVal);
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dsRetVal;
			}
			else
			{
				if (_sqliteConnection == null)
				{
					_sqliteConnection = new SQLiteConnection(_connectionString);
					_sqliteCommand = _sqliteConnection.CreateCommand();
					_sqliteCommand.Connection = _sqliteConnection;
					_sqliteConnection.Open();
					_sqliteTransaction = _sqliteConnection.BeginTransaction();
					_sqliteCommand.Transaction = _sqliteTransaction;
				}
				_sqliteCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_sqliteCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					_sqliteCommand.CommandText = _query;
				}
				else
				{
					_sqliteCommand.CommandType = CommandType.StoredProcedure;
					_sqliteCommand.CommandText = _storedProcedureName;
				}

				SQLiteDataAdapter MyDA = new SQLiteDataAdapter();
				MyDA.SelectCommand = _sqliteCommand;
				MyDA.Fill(dsRetVal);
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dsRetVal;
			}
		}


		/// <summary>
		/// Vraceni datove tabulky
		/// </summary>
		/// <returns></returns>
		public DataTable ReturnDataTable()
		{
			// Same flow as ReturnDataSet but fills a bare DataTable; when the command returns
			// several result sets only the first is loaded.
			DataTable dtRetVal = new DataTable();
			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (SqlDataAdapter MyDA = new SqlDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dtRetVal);
							return dtRetVal;
						}
					}
				}
			}
			else if (MySQL)
			{
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (MySqlDataAdapter MyDA = new MySqlDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dtRetVal);
							return dtRetVal;
						}
					}
				}
			}
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = new SQLiteCommand(myConnection))
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						using (SQLiteDataAdapter MyDA = new SQLiteDataAdapter())
						{
							MyDA.SelectCommand = myCommand;
							myConnection.Open();
							MyDA.Fill(dtRetVal);
							return dtRetVal;
						}
					}
				}
			}
		}

		/// <summary>
		/// Vraceni datove tabulky v transakci
		/// </summary>
		/// <returns></returns>
		public DataTable ReturnDataTableTransaction()
		{
			// Shares the lazily opened transaction with the other *Transaction methods. A failing
			// Fill leaves query, parameters and transaction in place, so the caller chooses
			// between RejectTransaction and ConfirmTransaction.
			DataTable dtRetVal = new DataTable();
			if (SQL)
			{
				if (_sqlConnection == null)
				{
					_sqlConnection = new SqlConnection(_connectionString);
					_sqlCommand = _sqlConnection.CreateCommand();
					_sqlCommand.Connection = _sqlConnection;
					_sqlConnection.Open();
					_sqlTransaction = _sqlConnection.BeginTransaction();
					_sqlCommand.Transaction = _sqlTransaction;
				}
				_sqlCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_sqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					_sqlCommand.CommandType = CommandType.Text;
					_sqlCommand.CommandText = _query;
				}
				else
				{
					_sqlCommand.CommandType = CommandType.StoredProcedure;
					_sqlCommand.CommandText = _storedProcedureName;
				}

				SqlDataAdapter MyDA = new SqlDataAdapter();
				MyDA.SelectCommand = _sqlCommand;
				MyDA.Fill(dtRetVal);
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dtRetVal;
			}
			// A plain if works here as an else if would, since the SQL Server branch above always
			// returns.
			if (MySQL)
			{
				if (_mySqlConnection == null)
				{
					_mySqlConnection = new MySqlConnection(_connectionString);
					_mySqlCommand = _mySqlConnection.CreateCommand();
					_mySqlCommand.Connection = _mySqlConnection;
					_mySqlConnection.Open();
					_mySqlTransaction = _mySqlConnection.BeginTransaction();
					_mySqlCommand.Transaction = _mySqlTransaction;
				}
				_mySqlCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_mySqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					_mySqlCommand.CommandType = CommandType.Text;
					_mySqlCommand.CommandText = _query;
				}
				else
				{
					_mySqlCommand.CommandType = CommandType.StoredProcedure;
					_mySqlCommand.CommandText = _storedProcedureName;
				}

				MySqlDataAdapter MyDA = new MySqlDataAdapter();
				MyDA.SelectCommand = _mySqlCommand;
				MyDA.Fill(dtRetVal);
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dtRetVal;
			}
			else
			{
				if (_sqliteConnection == null)
				{
					_sqliteConnection = new SQLiteConnection(_connectionString);
					_sqliteCommand = _sqliteConnection.CreateCommand();
					_sqliteCommand.Connection = _sqliteConnection;
					_sqliteConnection.Open();
					_sqliteTransaction = _sqliteConnection.BeginTransaction();
					_sqliteCommand.Transaction = _sqliteTransaction;
				}
				_sqliteCommand.Parameters.Clear();

				foreach (DictionaryEntry de in _parameters)
				{
					_sqliteCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					_sqliteCommand.CommandText = _query;
				}
				else
				{
					_sqliteCommand.CommandType = CommandType.StoredProcedure;
					_sqliteCommand.CommandText = _storedProcedureName;
				}

				SQLiteDataAdapter MyDA = new SQLiteDataAdapter();
				MyDA.SelectCommand = _sqliteCommand;
				MyDA.Fill(dtRetVal);
				_parameters.Clear();
				_query = "";
				_storedProcedureName = "";
				return dtRetVal;
			}
		}


		/// <summary>
		/// Vraceni object v 1: sloupci
		/// </summary>
		/// <returns></returns>
		public string ReturnOneValue()
		{
			// ExecuteScalar reads the first column of the first row. No row gives null and thus an
			// empty string, and a NULL column gives DBNull whose text is also empty, so callers
			// cannot tell the two apart.
			string strRetVal;

			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						object returnValue = myCommand.ExecuteScalar();
						strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					}
				}
			}
			else if (MySQL)
			{
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						object returnValue = myCommand.ExecuteScalar();
						strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					}
				}
			}
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = new SQLiteCommand(myConnection))
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						object returnValue = myCommand.ExecuteScalar();
						strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					}
				}
			}
			return strRetVal;
		}//ReturnOneValue()

		/// <summary>
		/// Vraceni sjednotlivé hodnoty
		/// </summary>
		/// <returns></returns>
		public string ReturnOneValue2()
		{
			// SQLite only, whatever the flags say. An empty result makes ToString throw, and like
			// any other failure it is rethrown as ApplicationException carrying the original
			// message after a 'CHYBA (AdoSQLite) :' prefix, with no inner exception.
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}

				try
				{
					myConnection.Open();
					return myCommand.ExecuteScalar().ToString();
				}
				catch (Exception ex)
				{
					throw new System.ApplicationException("CHYBA (AdoSQLite) :" + ex.Message);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Vraceni object v 1: sloupci v tranzakci !!
		/// </summary>
		/// <returns></returns>
		public string ReturnOneValueTransaction()
		{
			// Runs inside the shared transaction like the other *Transaction methods. The finally
			// block clears query, procedure name, output and return names and all parameters
			// whether the scalar succeeded or threw, so a retry has to load everything again.
			if (SQL)
			{
				if (_sqlConnection == null)
				{
					_sqlConnection = new SqlConnection(_connectionString);
					_sqlCommand = _sqlConnection.CreateCommand();
					_sqlCommand.Connection = _sqlConnection;
					_sqlConnection.Open();
					_sqlTransaction = _sqlConnection.BeginTransaction();
					_sqlCommand.Transaction = _sqlTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_sqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_sqlCommand.CommandType = CommandType.Text;
						_sqlCommand.CommandText = _query;
					}
					else
					{
						_sqlCommand.CommandType = CommandType.StoredProcedure;
						_sqlCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _sqlCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_query = "";
					_storedProcedureName = "";
					return strRetVal;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_sqlCommand.Parameters.Clear();
				}
			}//End SQLserver
			else if (MySQL)
			{
				if (_mySqlConnection == null)
				{
					_mySqlConnection = new MySqlConnection(_connectionString);
					_mySqlCommand = _mySqlConnection.CreateCommand();
					_mySqlCommand.Connection = _mySqlConnection;
					_mySqlConnection.Open();
					_mySqlTransaction = _mySqlConnection.BeginTransaction();
					_mySqlCommand.Transaction = _mySqlTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_mySqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_mySqlCommand.CommandType = CommandType.Text;
						_mySqlCommand.CommandText = _query;
					}
					else
					{
						_mySqlCommand.CommandType = CommandType.StoredProcedure;
						_mySqlCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _mySqlCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_query = "";
					_storedProcedureName = "";
					return strRetVal;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_mySqlCommand.Parameters.Clear();
				}
			}
			else
			{
				if (_sqliteConnection == null)
				{
					_sqliteConnection = new SQLiteConnection(_connectionString);
					_sqliteCommand = _sqliteConnection.CreateCommand();
					_sqliteCommand.Connection = _sqliteConnection;
					_sqliteConnection.Open();
					_sqliteTransaction = _sqliteConnection.BeginTransaction();
					_sqliteCommand.Transaction = _sqliteTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_sqliteCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_sqliteCommand.CommandText = _query;
					}
					else
					{
						_sqliteCommand.CommandType = CommandType.StoredProcedure;
						_sqliteCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _sqliteCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_query = "";
					_storedProcedureName = "";
					return strRetVal;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_sqliteCommand.Parameters.Clear();
				}
			}
		}

		/// <summary>
		/// Vraceni pole jednoho byte
		/// </summary>
		/// <returns></returns>
		public byte[] ReturnByteOneValue()
		{
			// The scalar is cast straight to byte[]: no row yields null, while a NULL or
			// non-binary column value makes the cast throw InvalidCastException.
			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						return (byte[])myCommand.ExecuteScalar();
					}
				}
			}//END SQL
			else if (MySQL)
			{
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						return (byte[])myCommand.ExecuteScalar();
					}
				}
			}
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = new SQLiteCommand(myConnection))
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						return (byte[])myCommand.ExecuteScalar();
					}
				}
			}
		}

		/// <summary>
		/// Vraceni byte pole
		/// </summary>
		/// <returns></returns>
		public byte[] ReturnByteOneValue2()
		{
			// SQLite-only variant that wraps every failure, the cast included, in
			// ApplicationException; the Close in finally repeats what the using block does on
			// exit.
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}
				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}

				try
				{
					myConnection.Open();
					return (byte[])myCommand.ExecuteScalar();
				}
				catch (Exception ex)
				{
					throw new System.ApplicationException("CHYBA (AdoSQLite) :" + ex.Message);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}//ReturnByteOneValue2()

		/// <summary>
		/// Vraceni int v 1: sloupci
		/// </summary>
		/// <returns></returns>
		public int ReturnIntOneValue()
		{
			// The scalar's text must parse as Int32 under the current culture; anything else,
			// including no row, NULL, '12.5' or a value beyond Int32 range, comes back as -1,
			// which cannot be told from a real -1 in the data.
			int intRetVal;

			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (_query != "" && _query != null)
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						object returnValue = myCommand.ExecuteScalar();
						string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
						// Query and procedure name are cleared after running but the parameters
						// are kept, unlike ReturnOneValue, which clears nothing.
						_query = "";
						_storedProcedureName = "";

						if (Int32.TryParse(strRetVal, out intRetVal))
							intRetVal = Int32.Parse(strRetVal);
						else
							intRetVal = -1;
					}
				}
			}
			else if (MySQL)
			{
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (_query != "" && _query != null)
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						object returnValue = myCommand.ExecuteScalar();
						string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
						_query = "";
						_storedProcedureName = "";

						if (Int32.TryParse(strRetVal, out intRetVal))
							intRetVal = Int32.Parse(strRetVal);
						else
							intRetVal = -1;
					}
				}
			}
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}

						if (_query != "" && _query != null)
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();
						object returnValue = myCommand.ExecuteScalar();
						string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
						_query = "";
						_storedProcedureName = "";
						if (Int32.TryParse(strRetVal, out intRetVal))
							intRetVal = Int32.Parse(strRetVal);
						else
							intRetVal = -1;
					}
				}
			}
			return intRetVal;
		}//ReturnIntOneValue()

		/// <summary>
		/// Vraceni int JEDNE hodnoty
		/// </summary>
		/// <returns></returns>
		public int ReturnIntOneValue2()
		{
			// SQLite only; an empty result makes ToString throw NullReferenceException, which is
			// rethrown as is instead of becoming -1.
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				int intRetVal;
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}
					if (_query != "" && _query != null)
					{
						myCommand.CommandText = _query;
					}
					else
					{
						myCommand.CommandType = CommandType.StoredProcedure;
						myCommand.CommandText = _storedProcedureName;
					}
					myConnection.Open();
					string strRetVal = myCommand.ExecuteScalar().ToString();
					_query = "";
					_storedProcedureName = "";
					if (Int32.TryParse(strRetVal, out intRetVal))
						return Int32.Parse(strRetVal);
					else
						return -1;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					if (myConnection.State == ConnectionState.Open)
						myConnection.Close();
				}
			}
		}//ReturnIntOneValue2()

		/// <summary>
		/// Vraceni int v 1: sloupci v tranzakci
		/// </summary>
		/// <returns></returns>
		public int ReturnIntOneValueTransaction()
		{
			// Combines the -1 fallback of ReturnIntOneValue with the shared transaction; the
			// finally block wipes query, names and parameters whether or not the scalar succeeded.
			int intRetVal;
			if (SQL)
			{
				if (_sqlConnection == null)
				{
					_sqlConnection = new SqlConnection(_connectionString);
					_sqlCommand = _sqlConnection.CreateCommand();
					_sqlCommand.Connection = _sqlConnection;
					_sqlConnection.Open();
					_sqlTransaction = _sqlConnection.BeginTransaction();
					_sqlCommand.Transaction = _sqlTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_sqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_sqlCommand.CommandType = CommandType.Text;
						_sqlCommand.CommandText = _query;
					}
					else
					{
						_sqlCommand.CommandType = CommandType.StoredProcedure;
						_sqlCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _sqlCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_parameters.Clear();
					_query = "";
					_storedProcedureName = "";

					if (Int32.TryParse(strRetVal, out intRetVal))
						return Int32.Parse(strRetVal);
					else
						return -1;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_sqlCommand.Parameters.Clear();
				}
			}//End SQLserver
			else if (MySQL)
			{
				if (_mySqlConnection == null)
				{
					_mySqlConnection = new MySqlConnection(_connectionString);
					_mySqlCommand = _mySqlConnection.CreateCommand();
					_mySqlCommand.Connection = _mySqlConnection;
					_mySqlConnection.Open();
					_mySqlTransaction = _mySqlConnection.BeginTransaction();
					_mySqlCommand.Transaction = _mySqlTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_mySqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_mySqlCommand.CommandType = CommandType.Text;
						_mySqlCommand.CommandText = _query;
					}
					else
					{
						_mySqlCommand.CommandType = CommandType.StoredProcedure;
						_mySqlCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _mySqlCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_parameters.Clear();
					_query = "";
					_storedProcedureName = "";

					if (Int32.TryParse(strRetVal, out intRetVal))
						return Int32.Parse(strRetVal);
					else
						return -1;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_mySqlCommand.Parameters.Clear();
				}
			}
			else
			{
				if (_sqliteConnection == null)
				{
					_sqliteConnection = new SQLiteConnection(_connectionString);
					_sqliteCommand = _sqliteConnection.CreateCommand();
					_sqliteCommand.Connection = _sqliteConnection;
					_sqliteConnection.Open();
					_sqliteTransaction = _sqliteConnection.BeginTransaction();
					_sqliteCommand.Transaction = _sqliteTransaction;
				}
				try
				{
					foreach (DictionaryEntry de in _parameters)
					{
						_sqliteCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}

					if (_query != "" && _query != null)
					{
						_sqliteCommand.CommandText = _query;
					}
					else
					{
						_sqliteCommand.CommandType = CommandType.StoredProcedure;
						_sqliteCommand.CommandText = _storedProcedureName;
					}
					object returnValue = _sqliteCommand.ExecuteScalar();
					string strRetVal = returnValue == null ? string.Empty : returnValue.ToString();
					_parameters.Clear();
					_query = "";
					_storedProcedureName = "";

					if (Int32.TryParse(strRetVal, out intRetVal))
						return Int32.Parse(strRetVal);
					else
						return -1;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					this._query = string.Empty;
					this._storedProcedureName = string.Empty;
					this._outputParameterName = string.Empty;
					this._returnValueName = string.Empty;
					this._parameters.Clear();
					_sqliteCommand.Parameters.Clear();
				}
			}
		}

		/// <summary>
		/// Vraceni jednoho radku z query
		/// </summary>
		/// <returns></returns>
		public SQLiteDataReader ReturnRow()
		{
			// The connection is not in a using block: CommandBehavior.CloseConnection ties its
			// lifetime to the returned reader, so the caller must close or dispose the reader or
			// the connection stays open.
			SQLiteConnection myConnection = new SQLiteConnection(_connectionString);
			{
				myConnection.Open();
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}
				SQLiteDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);
				return myReader;
			}
		}//ReturnRow()

		/// <summary>
		/// Vrati list stringu z jedne REQUST
		/// </summary>
		/// <returns></returns>
		public List<string> GetRow()
		{
			// SingleRow asks the provider for at most one row, so the loop adds one row's fields
			// in column order; no row gives an empty list, and NULL fields become empty strings
			// because DBNull's text is empty.
			List<string> list = new List<string>();
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}
				try
				{
					myConnection.Open();
					using (SQLiteDataReader myReader = myCommand.ExecuteReader(CommandBehavior.SingleRow))
					{
						while (myReader.Read())
						{
							for (int i = 0; i < myReader.FieldCount; i++)
							{
								list.Add(myReader.GetValue(i).ToString());
							}
						}
						return list;
					}
				}
				catch (Exception ex)
				{
					throw new System.ApplicationException("CHYBA (AdoSQLite) :" + ex.Message);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Vrati array vsech typu (možno kdyz vi jake sloupce jsou jaky typy)
		/// </summary>
		/// <returns></returns>
		public ArrayList GetArray()
		{
			// Same as GetRow but keeps the provider's typed values, so NULL columns appear as
			// DBNull.Value and callers cast by known column position.
			ArrayList fieldValue = new ArrayList();
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}
				try
				{
					myConnection.Open();
					using (SQLiteDataReader myReader = myCommand.ExecuteReader(CommandBehavior.SingleRow))
					{
						while (myReader.Read())
						{
							for (int i = 0; i < myReader.FieldCount; i++)
							{
								fieldValue.Add(myReader.GetValue(i));
							}
						}
						return fieldValue;
					}
				}
				catch (Exception ex)
				{
					throw new System.ApplicationException("CHYBA (AdoSQLite) :" + ex.Message);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Vrati radek z sp ve forme dictionary (klice jsou sloupce v reqestu)....
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, object> GetDictionary()
		{
			// Keys are the reader's column names; two columns with the same name, for example from
			// a join without aliases, make Add throw, which surfaces as ApplicationException.
			// Values stay typed and NULL columns are DBNull.Value.
			Dictionary<string, object> dic = new Dictionary<string, object>();
			using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
			{
				SQLiteCommand myCommand = myConnection.CreateCommand();
				foreach (DictionaryEntry de in _parameters)
				{
					myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}

				if (!String.IsNullOrEmpty(_query))
				{
					myCommand.CommandText = _query;
				}
				else
				{
					myCommand.CommandType = CommandType.StoredProcedure;
					myCommand.CommandText = _storedProcedureName;
				}
				try
				{
					myConnection.Open();
					using (SQLiteDataReader myReader = myCommand.ExecuteReader(CommandBehavior.SingleRow))
					{
						while (myReader.Read())
						{
							for (int i = 0; i < myReader.FieldCount; i++)
							{
								dic.Add(myReader.GetName(i), myReader[i]);
							}
						}
						return dic;
					}
				}
				catch (Exception ex)
				{
					throw new System.ApplicationException("CHYBA (AdoSQLite) :" + ex.Message);
				}
				finally
				{
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Metoda pro provedení uložené procedury bez návratové hodnoty
		/// Metoda naplní odpovídající typy návratové hodnoty
		/// </summary>
		public void ExecuteCommand()
		{
			// Runs the query or procedure with ExecuteNonQuery on its own connection. An output
			// name adds an Int output parameter read back into GetOutputNumber, and a return name
			// adds a ReturnValue parameter whose text goes to GetReturnValue; the (int) unboxing
			// throws InvalidCastException when the output comes back as DBNull.
			if (SQL)
			{
				using (SqlConnection myConnection = new SqlConnection(_connectionString))
				{
					using (SqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}
						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							myCommand.Parameters.Add(new SqlParameter(_outputParameterName, SqlDbType.Int));
							myCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
						}
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							SqlParameter retVal = myCommand.Parameters.Add(_returnValueName, System.Data.SqlDbType.Int);
							retVal.Direction = System.Data.ParameterDirection.ReturnValue;
						}
						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						myCommand.ExecuteNonQuery();

						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							_outputNumber = (int)myCommand.Parameters[_outputParameterName].Value;
						}
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							_returnValue = myCommand.Parameters[_returnValueName].Value.ToString();// Konec
						}
					}
				}
			}//END-END
			else if (MySQL)
			{
				using (MySqlConnection myConnection = new MySqlConnection(_connectionString))
				{
					using (MySqlCommand myCommand = myConnection.CreateCommand())
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}
						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							myCommand.Parameters.Add(new MySqlParameter(_outputParameterName, MySqlDbType.Int32));
							myCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
						}
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							myCommand.Parameters.Add(_returnValueName, MySqlDbType.Int32).Direction = System.Data.ParameterDirection.ReturnValue;
						}
						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						myCommand.ExecuteNonQuery();

						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							_outputNumber = (int)myCommand.Parameters[_outputParameterName].Value;
						}
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							_returnValue = myCommand.Parameters[_returnValueName].Value.ToString();// Konec
						}
					}
				}
			}//END-MySQL
			else
			{
				using (SQLiteConnection myConnection = new SQLiteConnection(_connectionString))
				{
					using (SQLiteCommand myCommand = new SQLiteCommand(myConnection))
					{
						foreach (DictionaryEntry de in _parameters)
						{
							myCommand.Parameters.AddWithValue((string)de.Key, de.Value);
						}
						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							myCommand.Parameters.Add(new SQLiteParameter(_outputParameterName, SqlDbType.Int));
							myCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
						}
						//vraceni navratove hodnoty pokud chceme
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							myCommand.Parameters.Add(_returnValueName, DbType.Int32).Direction = System.Data.ParameterDirection.ReturnValue;
						}
						if (!String.IsNullOrEmpty(_query))
						{
							myCommand.CommandText = _query;
						}
						else
						{
							myCommand.CommandType = CommandType.StoredProcedure;
							myCommand.CommandText = _storedProcedureName;
						}

						myConnection.Open();

						myCommand.ExecuteNonQuery();

						if (!String.IsNullOrEmpty(_outputParameterName))
						{
							_outputNumber = (int)myCommand.Parameters[_outputParameterName].Value;
						}
						if (!String.IsNullOrEmpty(_returnValueName))
						{
							_returnValue = myCommand.Parameters[_returnValueName].Value.ToString();// Konec
						}
					}
				}
			}
		}

		/// <summary>
		/// Metoda pro provedení uložené procedury bez návratové hodnoty v transakci
		/// Metoda naplní odpovídající typy návratové hodnoty
		/// </summary>
		public void ExcecuteCommandTransaction()
		{
			// Runs the command inside the shared transaction. GetOutputNumber and GetReturnValue
			// are reset to 0 and empty text before running, so a failed call leaves those values.
			// Query, procedure, output and return names and all parameters are cleared only after
			// a successful run; on an exception they stay set and the shared command keeps its
			// bound parameters.
			if (SQL)
			{
				if (_sqlConnection == null)
				{
					_sqlConnection = new SqlConnection(_connectionString);
					_sqlCommand = _sqlConnection.CreateCommand();
					_sqlCommand.Connection = _sqlConnection;
					_sqlConnection.Open();
					_sqlTransaction = _sqlConnection.BeginTransaction();
					_sqlCommand.Transaction = _sqlTransaction;
				}

				_outputNumber = 0;
				_returnValue = String.Empty;

				foreach (DictionaryEntry de in _parameters)
				{
					// Keys marked through AddImgParameter are bound with SqlDbType.Image instead
					// of a type inferred from the value; the marker table is not emptied here, so
					// the mark stays for later calls on this instance.
					if (_imgParameters.ContainsKey(de.Key))
					{
						SqlParameter param = new SqlParameter((string)de.Key,System.Data.SqlDbType.Image);  
						param.Value = de.Value;
						_sqlCommand.Parameters.Add(param);  
					}else{
				_sqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);

					}
				}
				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_sqlCommand.Parameters.Add(new SqlParameter(_outputParameterName, SqlDbType.Int));
					_sqlCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
				}
				if (!String.IsNullOrEmpty(_returnValueName))
				{
					SqlParameter retVal = _sqlCommand.Parameters.Add(_returnValueName, System.Data.SqlDbType.Int);
					retVal.Direction = System.Data.ParameterDirection.ReturnValue;
				}
				if (!String.IsNullOrEmpty(_query))
				{
					_sqlCommand.CommandType = CommandType.Text;
					_sqlCommand.CommandText = _query;
				}
				else
				{
					_sqlCommand.CommandType = CommandType.StoredProcedure;
					_sqlCommand.CommandText = _storedProcedureName;
				}

				_sqlCommand.ExecuteNonQuery();

				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_outputNumber = (int)_sqlCommand.Parameters[_outputParameterName].Value;
				}
				if (!String.IsNullOrEmpty(_returnValueName))
				{
					_returnValue = _sqlCommand.Parameters[_returnValueName].Value.ToString();// Konec
				}
				_query = "";
				_storedProcedureName = "";
				_outputParameterName = "";
				_returnValueName = "";
				this._parameters.Clear();
				_sqlCommand.Parameters.Clear();
			}//END SQL server
			else if (MySQL)
			{
				if (_mySqlConnection == null)
				{
					_mySqlConnection = new MySqlConnection(_connectionString);
					_mySqlCommand = _mySqlConnection.CreateCommand();
					_mySqlCommand.Connection = _mySqlConnection;
					_mySqlConnection.Open();
					_mySqlTransaction = _mySqlConnection.BeginTransaction();
					_mySqlCommand.Transaction = _mySqlTransaction;
				}

				_outputNumber = 0;
				_returnValue = String.Empty;

				foreach (DictionaryEntry de in _parameters)
				{
					// MySQL binds the same marked keys as MySqlDbType.Blob.
					if (_imgParameters.ContainsKey(de.Key))
					{
						MySqlParameter param = new MySqlParameter((string)de.Key, MySqlDbType.Blob);  
						param.Value = de.Value;
						_mySqlCommand.Parameters.Add(param);  
					}else{
						_mySqlCommand.Parameters.AddWithValue((string)de.Key, de.Value);
					}
				}
				// No output parameter is added in this branch: the named one must already be among
				// the bound parameters, or the indexer throws; only its direction is switched to
				// Output.
				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_mySqlCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
				}
				if (!String.IsNullOrEmpty(_query))
				{
					_mySqlCommand.CommandType = CommandType.Text;
					_mySqlCommand.CommandText = _query;
				}
				else
				{
					_mySqlCommand.CommandType = CommandType.StoredProcedure;
					_mySqlCommand.CommandText = _storedProcedureName;
				}

				_mySqlCommand.ExecuteNonQuery();

				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_outputNumber = (int)_mySqlCommand.Parameters[_outputParameterName].Value;
				}
				// The return value is likewise read from a parameter of that name that must
				// already be bound, since this branch adds none.
				if (!String.IsNullOrEmpty(_returnValueName))
				{
					_returnValue = _mySqlCommand.Parameters[_returnValueName].Value.ToString();// Konec
				}
				_query = "";
				_storedProcedureName = "";
				_outputParameterName = "";
				_returnValueName = "";
				this._parameters.Clear();
				_mySqlCommand.Parameters.Clear();
			}//end MySQL
			else
			{
				if (_sqliteConnection == null)
				{
					_sqliteConnection = new SQLiteConnection(_connectionString);
					_sqliteCommand = _sqliteConnection.CreateCommand();
					_sqliteCommand.Connection = _sqliteConnection;
					_sqliteConnection.Open();
					_sqliteTransaction = _sqliteConnection.BeginTransaction();
					_sqliteCommand.Transaction = _sqliteTransaction;
				}

				_outputNumber = 0;
				_returnValue = String.Empty;

				// SQLite binds every entry with AddWithValue, marked image keys included, so the
				// parameter type follows the value, e.g. a byte[] is sent as binary.
				foreach (DictionaryEntry de in _parameters)
				{
					_sqliteCommand.Parameters.AddWithValue((string)de.Key, de.Value);
				}
				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_sqliteCommand.Parameters.Add(new SQLiteParameter(_outputParameterName, SqlDbType.Int));
					_sqliteCommand.Parameters[_outputParameterName].Direction = System.Data.ParameterDirection.Output;
				}
				if (!String.IsNullOrEmpty(_returnValueName))
				{
					SQLiteParameter retVal = _sqliteCommand.Parameters.Add(_returnValueName, DbType.Int32);
					retVal.Direction = System.Data.ParameterDirection.ReturnValue;
				}
				if (!String.IsNullOrEmpty(_query))
				{
					_sqliteCommand.CommandText = _query;
				}
				else
				{
					_sqliteCommand.CommandType = CommandType.StoredProcedure;
					_sqliteCommand.CommandText = _storedProcedureName;
				}

				_sqliteCommand.ExecuteNonQuery();

				if (!String.IsNullOrEmpty(_outputParameterName))
				{
					_outputNumber = (int)_sqliteCommand.Parameters[_outputParameterName].Value;
				}
				if (!String.IsNullOrEmpty(_returnValueName))
				{
					_returnValue = _sqliteCommand.Parameters[_returnValueName].Value.ToString();// Konec
				}
				_query = "";
				_storedProcedureName = "";
				_outputParameterName = "";
				_returnValueName = "";
				this._parameters.Clear();
				_sqliteCommand.Parameters.Clear();
			}
		}
	}
}
