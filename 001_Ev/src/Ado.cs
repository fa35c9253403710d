/*
 * Wraps SqlClient calls behind one object that holds a connection string, a SQL text or stored
 * procedure name, and a Hashtable of named parameter values. Callers fill these through
 * constructors, setters and the AddParameter* methods, which add a key prefix and turn empty input
 * into DBNull.Value. One of the Return*, Get* or Execute* methods then copies every stored
 * parameter onto a SqlCommand, runs the query text when it is set and the stored procedure
 * otherwise, and shapes the result. The non-transactional methods open a new connection on each
 * call and leave the parameters in place, so calling again reruns them. ExcecuteCommandTransaction
 * instead keeps one connection and transaction in fields across calls, clears the parameters after
 * each successful call, and is finished by ConfirmTransaction or RejectTransaction.
 */
namespace Ev
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Windows.Forms;

    /// <summary>
    /// Each instance holds the setup for one command, and that setup stays between executions until
    /// a setter or AddParameter* call overwrites it.
    /// </summary>
    public class Ado
    {        
        /// <summary>
        /// Connection string for every SqlConnection opened here. The name-only and Hashtable
        /// constructors leave it null, so SetConnectionString must run before any query method on
        /// such an instance.
        /// </summary>
        private string sCsSql;
        /// <summary>
        /// When non-empty, this text wins over sStoreProcedure in every execution method; the
        /// stored procedure runs only while this is null or empty.
        /// </summary>
        private string sQuery;
        private string sStoreProcedure;
        /// <summary>
        /// Written after execution by ExecuteCommand and ExcecuteCommandTransaction from the Int
        /// output parameter named by sOutputParametrName. The transactional path resets it to 0
        /// before running.
        /// </summary>
        private int iOutputNumber;
        private string sOutputParametrName;
        private string sReturnValueName;
        private string sReturnValue;
        /// <summary>
        /// Transaction, Connection and CommandTransaction are created together by
        /// ExcecuteCommandTransaction and reused by later calls for as long as Connection stays
        /// open.
        /// </summary>
        private SqlTransaction Transaction;
        private SqlConnection Connection;
        private SqlCommand CommandTransaction;
        /// <summary>
        /// Keyed by full parameter name. Every execution method copies all entries onto its
        /// command, and assigning an existing key again replaces its value instead of adding a
        /// second entry.
        /// </summary>
        private Hashtable htParameters = new Hashtable();
        private string server = string.Empty;
        private string database = string.Empty;
        private string uid = q.ci(1369366315);
        private string pwd = string.Empty;

        public Ado()
        {
            // Fills the q.ci(1369366474) template with the field defaults in the order server,
            // database, uid, pwd.
            this.sCsSql = string.Format(q.ci(1369366474), this.server, this.database, this.uid, this.pwd);            
        }        

        public Ado(string DataSource, string UID, string PWD, string Database)
        {
            // An empty password is replaced with the uid field's value. Field initializers have
            // already run at this point, so that value is set. A null PWD is not equal to
            // string.Empty and passes through unchanged.
            if (PWD == string.Empty)
            {
                PWD = this.uid;
            }
            // Fills the same template as the parameterless constructor, with the arguments in the
            // order DataSource, UID, PWD, Database.
            this.sCsSql = string.Format(q.ci(1369366474), DataSource, UID, PWD, Database);            
        }

        public Ado(string DataSource, string Database, bool IntegratedSecurity = true)
        {
            // Builds the connection string from only the server and database, through the two-slot
            // q.ci(1369366438) template.
            this.sCsSql = string.Format(q.ci(1369366438), DataSource, Database);
        }

        /// <summary>
        /// Sets only the output and return-value parameter names. The connection string, query and
        /// procedure still have to be supplied through the setters.
        /// </summary>
        public Ado(string NazevVystupnhoParametru, string NazevVystupniHodnoty)
        {
            this.sOutputParametrName = NazevVystupnhoParametru;
            this.sReturnValueName = NazevVystupniHodnoty;
        }

        public Ado(Hashtable Parametry)
        {
            // Keeps the caller's Hashtable by reference. AddParameter* calls and the Clear in
            // ExcecuteCommandTransaction therefore change the caller's table as well.
            this.htParameters = Parametry;
        }

        public string SetQuery
        {
            set
            {
                this.sQuery = value;
            }
        }

        public string SetConnectionString
        {
            set
            {
                this.sCsSql = value;
            }
        }

        public string SetStoredProcedureName
        {
            set
            {
                this.sStoreProcedure = value;
            }
        }

        /// <summary>
        /// Returns the live table, not a copy. Entries added through it skip the key prefixing and
        /// DBNull handling of the AddParameter* methods.
        /// </summary>
        public Hashtable AddParameters
        {
            get
            {
                return this.htParameters;
            }
        }

        public void AddParameter(string sKey, object oValue)
        {            
            // Adds the q.ci(1369366028) prefix unless the key already starts with it. A key "Id"
            // becomes the prefix followed by "Id", and an already prefixed key is kept as is, so
            // calling twice never doubles the prefix.
            if (sKey.IndexOf(q.ci(1369366028)) != 0)
            {
                sKey = q.ci(1369366028) + sKey;
            }           
            // Any value whose ToString is empty is stored as DBNull.Value; this covers both "" and
            // DBNull.Value itself. A null oValue throws NullReferenceException from ToString
            // before anything is stored.
            if (string.IsNullOrEmpty(oValue.ToString()))
            {
                htParameters[sKey] = System.DBNull.Value;                
            }
            else
            {
                htParameters[sKey] = oValue;
            }
        }
        
        public void AddParameterAsInt(string sKey, object oValue)
        {
            if (sKey.IndexOf(q.ci(1369366028)) != 0)
            {
                sKey = q.ci(1369366028) + sKey;
            }

            if (string.IsNullOrEmpty(oValue.ToString()))
            {
                htParameters[sKey] = DBNull.Value;
                return;
            }

            // The text only has to parse with int.Parse under the current culture. The original
            // object is stored, not the parsed int, so a string "42" stays a string and
            // AddWithValue later infers its SQL type from the string. Text out of Int32 range such
            // as "2147483648" fails the check.
            if (IsInt(oValue.ToString()))
            {
                htParameters[sKey] = oValue;
            }
            else
            {
                // The message comes from the q.ci(1369366068) template, filled with
                // q.ci(1369366079), the rejected text and the prefixed key.
                throw new ApplicationException(string.Format(q.ci(1369366068), q.ci(1369366079), oValue.ToString(), sKey));
            }
        }

        public void AddParameterAsDouble(string sKey, object oValue)
        {
            if (sKey.IndexOf(q.ci(1369366028)) != 0)
            {
                sKey = q.ci(1369366028) + sKey;
            }

            if (string.IsNullOrEmpty(oValue.ToString()))
            {
                htParameters[sKey] = DBNull.Value;
                return;
            }

            if (IsDouble(oValue.ToString()))
            {
                string sDouble = oValue.ToString();
                // With the culture's decimal mark also present ("1,234.5" in en-US) the group
                // marks go first; a lone comma ("3,5") still becomes the decimal point.
                if (sDouble.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                    sDouble = sDouble.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, string.Empty);
                // The stored value is a string, not a double, so the server does the final numeric
                // conversion. Only after this point is a comma turned into '.' and the
                // q.ci(1369365782) text removed.
                htParameters[sKey] = sDouble.Replace(',', '.').Replace(q.ci(1369365782), string.Empty);
            }
            else
            {
                throw new ApplicationException(string.Format(q.ci(1369366154), q.ci(1369366197), oValue.ToString(), sKey));
            }
        }

        public void AddParameterAsDate(string sKey, string sValue)
        {
            if (sKey.IndexOf(q.ci(1369366028)) != 0)
            {
                sKey = q.ci(1369366028) + sKey;
            }

            // Both null and empty input become DBNull.Value, and nothing is parsed.
            if (sValue == string.Empty || sValue == null)
            {
                htParameters[sKey] = DBNull.Value;
            }
            else
            {
                // Expects DD.MM.YYYY, optionally followed by a space and more text. Part 0 is
                // taken as the day and part 1 as the month. The year is the text before the first
                // space in part 2, and anything after that space is ignored, so the stored
                // DateTime is at midnight.
                string[] sDateAndTime = sValue.Split('.');

                string[] sTime = sDateAndTime[0].Split(' ');
                string[] sDate = sDateAndTime[1].Split(' ');
                string[] sYear = sDateAndTime[2].Split(' ');
                                                
                // Input with fewer than three dot-separated parts throws IndexOutOfRangeException.
                // Non-numeric pieces throw FormatException from int.Parse, and a day or month out
                // of range throws ArgumentOutOfRangeException from the DateTime constructor.
                DateTime dtCas =
                                    new DateTime(
                                                    int.Parse(sYear[0]),
                                                    int.Parse(sDateAndTime[1]),
                                                    int.Parse(sDateAndTime[0]));

                htParameters[sKey] = dtCas;
            }
        }

        public void AddParameterAsDateTime(string sKey, object oValue)
        {
            if (sKey.IndexOf(q.ci(1369366028)) != 0)
            {
                sKey = q.ci(1369366028) + sKey;
            }

            if (string.IsNullOrEmpty(oValue.ToString()))
            {
                htParameters[sKey] = DBNull.Value;
            }
            else
            {
                // Works only when the value's text form uses the DD.MM.YYYY hh:mm[:ss] layout. For
                // a DateTime argument this depends on how the current culture formats dates.
                string sComplete = oValue.ToString();

                string[] sDateAndTime = sComplete.Split('.');

                string[] sTime = sDateAndTime[0].Split(' ');
                string[] sDate = sDateAndTime[1].Split(' ');
                string[] sYear = sDateAndTime[2].Split(' ');

                // With no space after the year there is no time part, so the date-only parser
                // handles it. The key passed on is already prefixed, and AddParameterAsDate sees
                // the prefix at position 0 and does not add it again.
                if (sYear.Length == 1)
                {
                    this.AddParameterAsDate(sKey, oValue.ToString());
                    return;
                }
                                                
                string[] sHoursAndMinutes = sYear[1].Split(':');

                DateTime dtCas;
                // hh:mm gives seconds of 0, and any other count of colon pieces is read as
                // hh:mm:ss. As in the date parser, part 0 is the day and part 1 the month.
                if (sHoursAndMinutes.Length == 2)
                {
                    dtCas =
                                        new DateTime(
                                                        int.Parse(sYear[0]),
                                                        int.Parse(sDateAndTime[1]),
                                                        int.Parse(sDateAndTime[0]),
                                                        int.Parse(sHoursAndMinutes[0]),
                                                        int.Parse(sHoursAndMinutes[1]),0);
                }
                else
                {
                    dtCas =
                                        new DateTime(
                                                        int.Parse(sYear[0]),
                                                        int.Parse(sDateAndTime[1]),
                                                        int.Parse(sDateAndTime[0]),
                                                        int.Parse(sHoursAndMinutes[0]),
                                                        int.Parse(sHoursAndMinutes[1]),
                                                        int.Parse(sHoursAndMinutes[2]));
                }
                htParameters[sKey] = dtCas;
            }
        }

        public bool IsDouble(string h)
        {
            // double.Parse uses the current culture's separators, and any exception, including the
            // one for null, is turned into false.
            try {
                double.Parse(h);
                return true;
            } 
            catch {
                return false;
            }
        }
        
        public bool IsInt(string h)
        {
            try
            {
                // Rejects decimals ("12.0"), text and values out of Int32 range; any exception,
                // including the one for null, gives false.
                int.Parse(h);
                return true;
            }
            catch
            {
                return false;
            }
        }       

        /// <summary>
        /// Valid only after ExecuteCommand or ExcecuteCommandTransaction has run with an output
        /// parameter name set; until then it keeps its last value, starting at 0.
        /// </summary>
        public int GetOutputNumber
        {
            get
            {
                return this.iOutputNumber;
            }
        }

        /// <summary>
        /// Names an Int output parameter that is added on top of htParameters. The name is used
        /// exactly as given, without the prefix that AddParameter adds.
        /// </summary>
        public string AddOutputParameter
        {
            set
            {
                this.sOutputParametrName = value;
            }
        }

        /// <summary>
        /// Names an Int parameter with ParameterDirection.ReturnValue. Like the output name, it is
        /// used exactly as given.
        /// </summary>
        public string SetReturnValueName
        {
            set
            {
                this.sReturnValueName = value;
            }
        }

        /// <summary>
        /// Text form of the return value from the last ExecuteCommand or
        /// ExcecuteCommandTransaction. The transactional path resets it to empty before running.
        /// </summary>
        public string GetReturnValue
        {
            get
            {
                return this.sReturnValue;
            }
        }

        /// <summary>
        /// Requires an earlier ExcecuteCommandTransaction call; before that Transaction and
        /// Connection are null. Connection is not reset to null here; a later transactional call
        /// on this instance finds it closed and opens a new one.
        /// </summary>
        public void ConfirmTransaction()
        {
            this.Transaction.Commit();
            if (Connection.State == ConnectionState.Open)
            {
                Connection.Close();
            }
        }

        public void RejectTransaction()
        {
            // Undoes every command run by ExcecuteCommandTransaction since its connection was
            // opened, then closes that connection, following the same preconditions as
            // ConfirmTransaction.
            this.Transaction.Rollback();
            if (Connection.State == ConnectionState.Open)
            {
                Connection.Close();
            }
        }
        
        public DataSet ReturnDataSet()
        {
            DataSet dts = new DataSet();
            using (SqlConnection conn = new SqlConnection(sCsSql))
            {
                           
                SqlCommand cmd = conn.CreateCommand();
                // Parameters are copied but not removed, so running the same instance again sends
                // the same values.
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                // A fresh SqlCommand defaults to CommandType.Text, so only the stored-procedure
                // branch has to set the type.
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                SqlDataAdapter sda = new SqlDataAdapter();
                sda.SelectCommand = cmd;
                conn.Open();
                // Result sets go into the DataSet under the table name q.ci(1369365790). Fill
                // leaves the connection in the state it found, and the using block closes it. The
                // returned DataSet no longer needs the connection.
                sda.Fill(dts, q.ci(1369365790));
                return dts;
            }
        }

        public DataTable ReturnDataTable()
        {
            DataTable dtb = new DataTable();
            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {                
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                SqlDataAdapter sda = new SqlDataAdapter();
                sda.SelectCommand = cmd;
                conn.Open();
                // Fill(DataTable) loads only the first result set; use ReturnDataSet when the
                // command returns more than one.
                sda.Fill(dtb);
                return dtb;
            }
        }

        public string ReturnOneValue()
        {
            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {                
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                try
                {
                    conn.Open();                    
                    // ExecuteScalar gives the first column of the first row. DBNull turns into "".
                    // With no rows it returns null, and the ToString call then throws, which the
                    // catch below wraps.
                    return cmd.ExecuteScalar().ToString();
                }
                catch (Exception x)
                {
                    // Every failure, including a failed Open, becomes an ApplicationException
                    // whose message is q.ci(1369365769) followed by the original message; the
                    // inner exception is not attached.
                    throw new ApplicationException(q.ci(1369365769) + x.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        public SqlDataReader ReturnRow()
        {
            // The connection is not in a using block, because it has to outlive this method. With
            // CommandBehavior.CloseConnection, closing or disposing the returned reader closes it,
            // so the caller owns the reader and must close it.
            SqlConnection conn = new SqlConnection(this.sCsSql);
            SqlCommand cmd = conn.CreateCommand();
            foreach (DictionaryEntry p in this.htParameters)
            {
                cmd.Parameters.AddWithValue((string)p.Key, p.Value);
            }
            if (!string.IsNullOrEmpty(this.sQuery))
            {
                cmd.CommandText = this.sQuery;
            }
            else
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = this.sStoreProcedure;
            }
            try
            {
                conn.Open();
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // On failure the connection is disposed here, since no reader exists to close it.
                // The original exception is rethrown unwrapped, unlike the Get* methods.
                conn.Dispose();
                throw;
            }
        }

        public List<string> GetRow()
        {
            List<string> lrow = new List<string>();

            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                try
                {
                    conn.Open();
                    // SingleRow asks the provider for at most one row, so the loop normally runs
                    // once. A query returning no rows gives an empty list.
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        while (reader.Read())
                        {
                            for (int iSloupec = 0; iSloupec < reader.FieldCount; iSloupec++)
                            {
                                // Every value becomes text, and SQL NULL (DBNull.Value) becomes
                                // "".
                                lrow.Add(reader.GetValue(iSloupec).ToString());
                            }
                        }
                        return lrow;
                    }
                }
                catch (Exception x)
                {
                    throw new ApplicationException(q.ci(1369365769) + x.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        
        public ArrayList GetArray()
        {
            ArrayList alArray = new ArrayList();

            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                try
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        while (reader.Read())
                        {
                            for (int iFieldCount = 0; iFieldCount < reader.FieldCount; iFieldCount++)
                            {
                                // Values keep their provider types, and SQL NULL stays as
                                // DBNull.Value instead of becoming text.
                                alArray.Add(reader.GetValue(iFieldCount));
                            }
                        }
                        return alArray;
                    }
                }
                catch (Exception x)
                {
                    throw new ApplicationException(q.ci(1369365769) + x.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        
        public Dictionary<string, object> GetDictionary()
        {
            Dictionary<string, object> alDictionary = new Dictionary<string, object>();

            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                try
                {
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        while (reader.Read())
                        {
                            for (int iSloupec = 0; iSloupec < reader.FieldCount; iSloupec++)
                            {
                                // Keys are the column names. Two columns with the same name, such
                                // as two unnamed expressions, make Add throw ArgumentException,
                                // which the catch wraps as ApplicationException.
                                alDictionary.Add(reader.GetName(iSloupec), reader[iSloupec]);
                            }
                        }
                        return alDictionary;
                    }
                }
                catch (Exception x)
                {
                    throw new ApplicationException(q.ci(1369365769) + x.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        public void ExecuteCommand()
        {            
            using (SqlConnection conn = new SqlConnection(this.sCsSql))
            {
                SqlCommand cmd = conn.CreateCommand();
                foreach (DictionaryEntry p in this.htParameters)
                {
                    cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                // The output and return-value parameters are added after the copied ones. A name
                // that is also a key in htParameters would appear twice on the command.
                if (!string.IsNullOrEmpty(this.sOutputParametrName))
                {
                    cmd.Parameters.Add(this.sOutputParametrName, SqlDbType.Int);
                    cmd.Parameters[this.sOutputParametrName].Direction = ParameterDirection.Output;
                }
                if (!string.IsNullOrEmpty(this.sReturnValueName))
                {
                    SqlParameter pReturnValue = cmd.Parameters.Add(this.sReturnValueName, SqlDbType.Int);
                    pReturnValue.Direction = ParameterDirection.ReturnValue;
                }
                if (!string.IsNullOrEmpty(this.sQuery))
                {
                    cmd.CommandText = this.sQuery;                    
                }
                else
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = this.sStoreProcedure;
                }
                conn.Open();                                
                // Output and return values are readable only once ExecuteNonQuery has completed,
                // which is why they are read after it.
                cmd.ExecuteNonQuery();
                if (!string.IsNullOrEmpty(this.sOutputParametrName))
                {
                    // The (int) unboxing needs a non-null Int result; if the procedure leaves the
                    // output as NULL, the value is DBNull and the cast throws
                    // InvalidCastException.
                    this.iOutputNumber = (int)cmd.Parameters[this.sOutputParametrName].Value;
                }
                if (!string.IsNullOrEmpty(this.sReturnValueName))
                {
                    // A NULL return value becomes "" through DBNull.ToString.
                    this.sReturnValue = cmd.Parameters[this.sReturnValueName].Value.ToString();
                }
            }
        }
        
        public void ExcecuteCommandTransaction()
        {
            // The first call, or any call after ConfirmTransaction or RejectTransaction has closed
            // the connection, opens a new connection and begins a new transaction. While the
            // connection stays open, later calls join the same transaction, so several commands
            // commit or roll back together.
            if (this.Connection == null || this.Connection.State != ConnectionState.Open)
            {
                this.Connection = new SqlConnection(this.sCsSql);
                this.CommandTransaction = Connection.CreateCommand();
                this.CommandTransaction.Connection = this.Connection;
                this.Connection.Open();
                this.Transaction = this.Connection.BeginTransaction();
                this.CommandTransaction.Transaction = this.Transaction;
            }
            
            // Resetting these keeps a call without output or return names from showing values left
            // by the previous call.
            this.iOutputNumber = 0;
            this.sReturnValue = string.Empty;
            foreach (DictionaryEntry p in this.htParameters)
            {
                this.CommandTransaction.Parameters.AddWithValue((string)p.Key, p.Value);
            }
            
            if (!string.IsNullOrEmpty(this.sOutputParametrName))
            {
                CommandTransaction.Parameters.Add(this.sOutputParametrName, SqlDbType.Int);
                CommandTransaction.Parameters[this.sOutputParametrName].Direction = ParameterDirection.Output;
            }
            if (!string.IsNullOrEmpty(this.sReturnValueName))
            {
                SqlParameter pReturnValue = CommandTransaction.Parameters.Add(this.sReturnValueName, SqlDbType.Int);
                pReturnValue.Direction = ParameterDirection.ReturnValue;
            }
            if (!string.IsNullOrEmpty(this.sQuery))
            {
                // CommandTransaction is reused across calls, so its type is set explicitly here.
                // Otherwise a query run after a stored-procedure call would still run as
                // StoredProcedure.
                CommandTransaction.CommandType = CommandType.Text;
                CommandTransaction.CommandText = this.sQuery;
            }
            else
            {
                CommandTransaction.CommandType = CommandType.StoredProcedure;
                CommandTransaction.CommandText = this.sStoreProcedure;
            }
            
            CommandTransaction.ExecuteNonQuery();

            if (!string.IsNullOrEmpty(this.sOutputParametrName))
            {
                iOutputNumber = (int)CommandTransaction.Parameters[this.sOutputParametrName].Value;
            }
            if (!string.IsNullOrEmpty(this.sReturnValueName))
            {
                this.sReturnValue = CommandTransaction.Parameters[this.sReturnValueName].Value.ToString();
            }
            
            // Clearing happens only after a successful execution, so each call needs its
            // parameters added again. If ExecuteNonQuery throws, this is skipped and both the
            // table and the command keep that call's parameters.
            htParameters.Clear();
            CommandTransaction.Parameters.Clear();           
        }

        ~Ado()
        {
            // Closing an open connection that still has an uncommitted transaction makes SQL
            // Server roll that transaction back, so work never passed to ConfirmTransaction is not
            // kept.
            if (Connection != null)
            {
                if (Connection.State == ConnectionState.Open)
                {
                    Connection.Close();
                }
            }
        }
    }
}
