/*
 * Upgrades the schema of the application's database step by step and holds the helpers those steps
 * use. CheckDbVersion reads the stored version number through GetDbVerFromDb, then runs every
 * numbered upgrade block whose number is above that version, in ascending order. Most blocks then
 * record the reached number in App.iCurrentDbVer. Some blocks call private helpers: RebuildViews
 * regenerates one statement per row of a metadata query, and GetObjPollOptionsLog and
 * DeleteObjPollOptionsLog read and then clear a set of rows around steps 100 and 101. The helpers
 * pass their own exceptions to ErrToLog and return, so a failing helper does not stop the upgrade
 * sequence.
 */
using System;
using Quamenix;
using System.DirectoryServices.AccountManagement;
using System.Data;

namespace Ev
{
    public static class objDb
    {
        /// <summary>
        /// Reads one integer through a single-value query on a fresh AdoSQLite. It has no try
        /// block, so any failure propagates to the caller. Inside CheckDbVersion, such a failure
        /// lands in the outer catch before any upgrade step runs.
        /// </summary>
        public static Int32 GetDbVerFromDb()
        {
            AdoSQLite ado_SQLite = new AdoSQLite();
            ado_SQLite.SetQuery = q._366644346;
            return ado_SQLite.ReturnIntOneValue();
        }

        public static void CheckDbVersion()
        {
            // One try block covers the whole sequence. The first statement that throws ends the
            // run, and App.iCurrentDbVer keeps the last number assigned before the failure.
            try
            {
                AdoSQLite ado_SQLite = new AdoSQLite();
                ado_SQLite.SetQuery = q._366644496;
                // i_db_ver is read once and never changed, so every later test compares against
                // the version found at startup, not against the steps already applied in this run.
                Int32 i_db_ver = GetDbVerFromDb();

                #region PORADIE                        
                // The blocks are independent ifs, not else-ifs, so every block above the stored
                // version runs. For example, a stored version of 60 skips every block up to the
                // one guarded by less than 61, then runs the blocks for 61 through 108 in order. A
                // stored version of 108 or more runs nothing.
                if (i_db_ver < 2)
                { 
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366644530;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 2;
                }
                if (i_db_ver < 3)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366643868;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 3;
                }
                if (i_db_ver < 4)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366643978;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 4;
                }                
                if (i_db_ver < 5)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366643591;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 5;
                }
                if (i_db_ver < 6)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366643679;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 6;
                }
                // These blocks send one statement built by concatenating fragments, starting with
                // q._366642565. That fragment opens most of the multi-part statements in this
                // method.
                if (i_db_ver < 7)
                {
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366642565 + q._366642578 + q._366642259;
                    ado_SQLite.ExecuteCommand();
                }
                if (i_db_ver < 8)
                {
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366642565 + q._366642281 + q._366641833;
                    ado_SQLite.ExecuteCommand();
                }
                if (i_db_ver < 9)
                {
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366642565 + q._366641791 + q._366641613 + q._366641307 + q._366641437 + q._366641453 + q._366640979;
                    ado_SQLite.ExecuteCommand();
                }
                if (i_db_ver < 10)
                {
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366642565 + q._366640999 + q._366640932 + q._366622893 + q._366623028 + q._366622625 + q._366622752 + q._366622726 + q._366618183 + q._366616986 + q._366617126 + q._366617055;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 10;
                }
                if (i_db_ver < 11)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366616758;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 11;
                }
                if (i_db_ver < 12)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366616864;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 12;
                }                
                if (i_db_ver < 13)
                {                    
                    ado_SQLite = new AdoSQLite();
                    ado_SQLite.SetQuery = q._366616512; 
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 13;
                }
                // From here on, most blocks reuse whichever AdoSQLite instance was assigned last
                // instead of creating one. Each block sets its own query text before executing.
                if (i_db_ver < 14)
                {
                    ado_SQLite.SetQuery = q._366642565 + q._366616168 + q._366616332;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 14;
                }
                if (i_db_ver < 15)
                {                    
                    ado_SQLite.SetQuery = q._366615971;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 15;
                }
                if (i_db_ver < 16)
                {                    
                    ado_SQLite.SetQuery = q._366616050;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 16;
                }
                if (i_db_ver < 17)
                {                    
                    ado_SQLite.SetQuery = q._366615699;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 17;
                }
                if (i_db_ver < 18)
                {                    
                    ado_SQLite.SetQuery = q._366615485;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 18;
                }
                if (i_db_ver < 19)
                {                    
                    ado_SQLite.SetQuery = q._366615652;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 19;
                }
                if (i_db_ver < 20)
                {                    
                    ado_SQLite.SetQuery = q._366615160;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 20;
                }
                if (i_db_ver < 21)
                {                    
                    ado_SQLite.SetQuery = q._366630934;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 21;
                }
                if (i_db_ver < 22)
                {                    
                    ado_SQLite.SetQuery = q._366630724;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 22;
                }
                if (i_db_ver < 23)
                {
                    ado_SQLite.SetQuery = q._366642565 + q._366630284 + q._366629742 + q._366605981 + q._366604712;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 23;
                }
                if (i_db_ver < 24)
                {                    
                    ado_SQLite.SetQuery = q._366604927;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 24;
                }
                if (i_db_ver < 25)
                {                    
                    ado_SQLite.SetQuery = q._366604551;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 25;
                }
                if (i_db_ver < 26)
                {                    
                    ado_SQLite.SetQuery = q._366604593;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 26;
                }
                if (i_db_ver < 27)
                {                    
                    ado_SQLite.SetQuery = q._366604414;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 27;
                }
                if (i_db_ver < 28)
                {                    
                    ado_SQLite.SetQuery = q._366604040;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 28;
                }
                if (i_db_ver < 29)
                {                    
                    ado_SQLite.SetQuery = q._366604097;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 29;
                }
                if (i_db_ver < 30)
                {                    
                    ado_SQLite.SetQuery = q._366603903;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 30;
                }
                if (i_db_ver < 31)
                {                    
                    ado_SQLite.SetQuery = q._366603533;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 31;
                }
                if (i_db_ver < 32)
                {                    
                    ado_SQLite.SetQuery = q._366603568;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 32;
                }
                if (i_db_ver < 33)
                {                    
                    ado_SQLite.SetQuery = q._366598587; 
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 33;
                }
                if (i_db_ver < 34)
                {
                    ado_SQLite.SetQuery = q._366642565 + q._366598731 + q._366604230;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 34;
                }
                if (i_db_ver < 35)
                {
                    ado_SQLite.SetQuery = q._366642565 + q._366604381 + q._366604156 + q._366603449 + q._366602378;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 35;
                }
                if (i_db_ver < 36)
                {                    
                    ado_SQLite.SetQuery = q._366602273;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 36;
                }
                if (i_db_ver < 37)
                {                    
                    ado_SQLite.SetQuery = q._366602074;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 37;
                }
                if (i_db_ver < 38)
                {                    
                    ado_SQLite.SetQuery = q._366600605;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 38;
                }
                if (i_db_ver < 39)
                {                    
                    ado_SQLite.SetQuery = q._366600249;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 39;
                }
                if (i_db_ver < 40)
                {                    
                    ado_SQLite.SetQuery = q._366597571;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 40;
                }
                if (i_db_ver < 41)
                {                    
                    ado_SQLite.SetQuery = q._366597273;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 41;
                }
                if (i_db_ver < 42)
                {                    
                    ado_SQLite.SetQuery = q._366597452;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 42;
                }
                if (i_db_ver < 43)
                {                    
                    ado_SQLite.SetQuery = q._366597208;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 43;
                }
                // Numbers 44 to 49 have no blocks of their own, so a database stored at any of
                // those versions runs only this block before continuing with 51.
                if (i_db_ver < 50)
                {
                    ado_SQLite.SetQuery = q._366596786 + q._366716905 + q._366716092 + q._366716028;
                    ado_SQLite.ExecuteCommand();

                    // The views are rebuilt right after this block's statement runs. RebuildViews
                    // passes its own errors to ErrToLog instead of throwing, so the version is
                    // still set to 50 even if the rebuild fails.
                    RebuildViews();

                    App.iCurrentDbVer = 50;
                }
                if (i_db_ver < 51)
                {                    
                    ado_SQLite.SetQuery = q._366715955;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 51;
                }
                if (i_db_ver < 52)
                {                    
                    ado_SQLite.SetQuery = q._366714285;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 52;
                }
                if (i_db_ver < 53)
                {                    
                    ado_SQLite.SetQuery = q._366713772;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 53;
                }
                if (i_db_ver < 54)
                {                    
                    ado_SQLite.SetQuery = q._366700981;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 54;
                }
                if (i_db_ver < 55)
                {                    
                    ado_SQLite.SetQuery = q._366700750;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 55;
                }
                if (i_db_ver < 56)
                {                    
                    ado_SQLite.SetQuery = q._366700487;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 56;
                }
                if (i_db_ver < 57)
                {                    
                    ado_SQLite.SetQuery = q._366700591;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 57;
                }
                if (i_db_ver < 58)
                {                    
                    ado_SQLite.SetQuery = q._366699995;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 58;
                }
                if (i_db_ver < 59)
                {                    
                    ado_SQLite.SetQuery = q._366700092;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 59;
                }
                if (i_db_ver < 60)
                {                    
                    ado_SQLite.SetQuery = q._366699595;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 60;
                }
                if (i_db_ver < 61)
                {                    
                    ado_SQLite.SetQuery = q._366699379;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 61;
                }
                if (i_db_ver < 62)
                {
                    // The statement for step 62 depends on the current schema. When the table
                    // named by q._366698582 is missing, an extra fragment is inserted between the
                    // opening fragment and the rest, and otherwise it is left out.
                    bool i_map = fceDb.TableExists(q._366698582);
                    string s_q = q._366642565;
                    if (!i_map)
                        s_q += q._366698567;
                    s_q += q._366678705;
                    ado_SQLite.SetQuery = s_q;
                    ado_SQLite.ExecuteCommand(); 

                    App.iCurrentDbVer = 62;
                }
                if (i_db_ver < 63)
                {
                    ado_SQLite.SetQuery = q._366678660;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 63;
                }
                if (i_db_ver < 64)
                {
                    ado_SQLite.SetQuery = q._366678430;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 64;
                }
                if (i_db_ver < 65)
                {
                    ado_SQLite.SetQuery = q._366689294;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 65;
                }
                if (i_db_ver < 66)
                {
                    ado_SQLite.SetQuery = q._366688884;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 66;
                }
                if (i_db_ver < 67)
                {
                    ado_SQLite.SetQuery = q._366688992;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 67;
                }
                if (i_db_ver < 68)
                {
                    ado_SQLite.SetQuery = q._366642565 + q._366683812;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 68;
                }
                if (i_db_ver < 69)
                {
                    // The first statement of step 69 runs on a fresh instance inside a catch that
                    // discards any exception, so its failure does not stop the upgrade. The second
                    // statement then runs outside that guard.
                    try
                    {
                        ado_SQLite = new AdoSQLite();
                        ado_SQLite.SetQuery = q._366683688;
                        ado_SQLite.ExecuteCommand();
                    }
                    catch { }

                    // If the guarded statement failed, the second statement still runs on the
                    // instance created just above.
                    ado_SQLite.SetQuery = q._366683227;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 69;
                }
                if (i_db_ver < 70)
                {
                    ado_SQLite.SetQuery = q._366683435 + q._366683120;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 70;
                }
                if (i_db_ver < 71)
                {
                    ado_SQLite.SetQuery = q._366682758;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 71;
                }
                if (i_db_ver < 72)
                {
                    ado_SQLite.SetQuery = q._366682329;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 72;
                }
                if (i_db_ver < 73)
                {
                    ado_SQLite.SetQuery = q._366682120;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 73;
                }
                if (i_db_ver < 74)
                {
                    ado_SQLite.SetQuery = q._366668053;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 74;
                }
                if (i_db_ver < 75)
                {
                    ado_SQLite.SetQuery = q._366661332;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 75;
                }
                if (i_db_ver < 76)
                {
                    ado_SQLite.SetQuery = q._366672963;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 76;
                }
                if (i_db_ver < 77)
                {
                    ado_SQLite.SetQuery = q._366518460;
                    ado_SQLite.ExecuteCommand();

                    App.iCurrentDbVer = 77;
                }
                // Numbers 78 to 99 have no blocks, so any stored version from 77 to 99 runs this
                // block next.
                if (i_db_ver < 100)
                {
                    ado_SQLite.SetQuery = q._366518175;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 100;

                    // After step 100's statement, rows are fetched through GetObjPollOptionsLog. A
                    // null result, meaning the fetch failed, and an empty table are both skipped
                    // without reporting anything.
                    DataTable o_dt_log = GetObjPollOptionsLog();
                    if ((o_dt_log != null) && (o_dt_log.Rows.Count > 0))
                    {
                        string s_log = string.Empty;
                        // Every cell of every row is appended, each followed by q._366377882, and
                        // each row ends with q._366377799. For example, 2 rows of 3 columns give 6
                        // cell entries and 2 row terminators.
                        for (Int32 i = 0; i < o_dt_log.Rows.Count; i++)
                        {
                            for (Int32 j = 0; j < o_dt_log.Columns.Count; j++)
                                s_log += o_dt_log.Rows[i][j].ToString() + q._366377882;
                            s_log += q._366377799;
                        }
                        // The collected text is wrapped in an Exception with the prefix
                        // q._366517876 and passed to ErrToLog. Nothing is thrown, so the upgrade
                        // continues.
                        new ErrToLog(new Exception(q._366517876 + s_log), true, App.AppName);
                    }
                }
                if (i_db_ver < 101)
                {
                    ado_SQLite.SetQuery = q._366517805;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 101;
                    // Step 101 clears the rows read in step 100. Because the blocks run in order,
                    // a database starting below 100 reports those rows before they are deleted.
                    DeleteObjPollOptionsLog();
                }
                if (i_db_ver < 102)
                {
                    ado_SQLite.SetQuery = q._366513666;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 102;
                }
                if (i_db_ver < 103)
                {
                    ado_SQLite.SetQuery = q._366513804;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 103;
                }
                if (i_db_ver < 104)
                {
                    // Step 104 builds its statement from the database type flags App.SQL and
                    // App.MySQL. For App.SQL, the text is cut into separately executed pieces:
                    // each piece is closed with q._366512360, executed, and the buffer is
                    // restarted from q._366649334. For the other types, everything goes out in one
                    // execution at the end.
                    string s_q = q._366512868;
                    if (App.SQL)
                    {
                        s_q += q._366512360;
                        ado_SQLite.SetQuery = s_q; ado_SQLite.ExecuteCommand();
                        s_q = q._366649334;
                    }
                    s_q += q._366512419;
                    // Only App.SQL is tested here, so MySQL and the remaining types both take the
                    // q._366522409 fragment.
                    if (App.SQL)
                        s_q += q._366512607;
                    else
                        s_q += q._366522409;

                    if (App.SQL)
                    {
                        s_q += q._366512360;
                        ado_SQLite.SetQuery = s_q; ado_SQLite.ExecuteCommand();
                        s_q = q._366649334;
                    }

                    s_q += q._366496824;

                    string s_auto_inc = string.Empty;
                    // These branches choose a pair for each database type, a fragment and the text
                    // stored in s_auto_inc. App.SQL is tested first, so when both flags are set
                    // the App.SQL branch wins.
                    if (App.SQL)
                    {
                        s_q += q._366496511;
                        s_auto_inc = q._366496713;
                    }
                    else if (App.MySQL)
                    {
                        s_q += q._366496328;
                        s_auto_inc = q._366496435;
                    }
                    else
                    {
                        s_q += q._366496051;
                        s_auto_inc = q._366496191;
                    }

                    // The chosen s_auto_inc text is placed between two fixed fragments. After
                    // that, one more choice between App.SQL and the other types and a closing
                    // fragment complete the final statement.
                    s_q += q._366495807;
                    s_q += s_auto_inc;
                    s_q += q._366495585;

                    if (App.SQL)
                        s_q += q._366511650;
                    else
                        s_q += q._366506868;

                    s_q += q._366485254;
                    ado_SQLite.SetQuery = s_q; ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 104;
                }
                if (i_db_ver < 105)
                {
                    ado_SQLite.SetQuery = q._366482596;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 105;
                }
                if (i_db_ver < 106)
                {
                    ado_SQLite.SetQuery = q._366482393;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 106;
                }
                if (i_db_ver < 107)
                {
                    ado_SQLite.SetQuery = q._366481926;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 107;
                }
                if (i_db_ver < 108)
                {
                    // Step 108 picks one of three whole statements: one for App.SQL, one for
                    // App.MySQL, and one for any other database.
                    if (App.SQL)
                        ado_SQLite.SetQuery = q._366481748;
                    else
                        if (App.MySQL)
                            ado_SQLite.SetQuery = q._366481066;
                        else
                            ado_SQLite.SetQuery = q._366480318;
                    ado_SQLite.ExecuteCommand();
                    App.iCurrentDbVer = 108;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure of a step, of a helper that throws, or of the initial version read
                // ends up here and is passed to ErrToLog with the context text q._366480518.
                // Nothing is rethrown.
                new ErrToLog(ex, q._366480518, true, App.AppName);
            }
        }

        /// <summary>
        /// Builds one batch from the pairing of two result sets and executes it as a single
        /// command. The query must return at least two tables, otherwise indexing Tables[1] throws
        /// and the error goes to ErrToLog.
        /// </summary>
        static void ReturnListFlexModelEnumeratorData()
        {
            try
            {
                AdoSQLite ado_SQLite = new AdoSQLite();
                ado_SQLite.SetQuery = q._366480498;
                DataSet ds = ado_SQLite.ReturnDataSet();

                DataTable dt_1 = ds.Tables[0];
                DataTable dt_2 = ds.Tables[1];

                string s_q = q._366642565;

                // Each row of the first table is paired with each row of the second, giving one
                // fragment per pair. For example, 3 rows and 4 rows give 12 fragments. Each
                // fragment holds the first row's q._366806957 value and five values from the
                // second row, separated by q._366487263 and closed with q._366710410.
                for (Int32 i = 0; i < dt_1.Rows.Count; i++)
                {
                    for (Int32 j = 0; j < dt_2.Rows.Count; j++)
                    {
                        s_q += q._366080125
                            + dt_1.Rows[i][q._366806957].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366806957].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366810820].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366810299].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366810847].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366810166].ToString()
                            + q._366487263
                            + dt_2.Rows[j][q._366070441].ToString()
                            + q._366710410;
                    }
                }

                // The batch is closed with q._366070118. RebuildViews closes its batch the same
                // way.
                s_q += q._366070118;

                ado_SQLite.SetQuery = s_q;
                ado_SQLite.ExecuteCommand();
            }
            catch (Exception ex)
            {
                new ErrToLog(q._366070444, ex, true, App.AppName);
            }
        }

        /// <summary>
        /// Regenerates one statement for each row returned by the metadata query and runs them all
        /// together as one batch opened by q._366642565 and closed by q._366070118. Errors are
        /// passed to ErrToLog and not rethrown, so the caller carries on.
        /// </summary>
        static void RebuildViews()
        {
            try
            {
                AdoSQLite aa = new AdoSQLite();
                aa.SetQuery = q._366070366;
                DataTable dt = aa.ReturnDataTable();

                string s_q = q._366642565;

                for (Int32 i = 0; i < dt.Rows.Count; i++)
                {
                    // Each row's five flag columns are turned into booleans through
                    // fce.ReturnBoolean. The extra arguments differ, with false rather than true
                    // in the second position for the second flag.
                    bool b_isMapKeys = fce.ReturnBoolean(dt.Rows[i][q._366643826].ToString(), false, true, false);
                    bool b_isKeys = fce.ReturnBoolean(dt.Rows[i][q._366643828].ToString(), false, false, false);
                    bool b_isStudentfName = fce.ReturnBoolean(dt.Rows[i][q._366643700].ToString(), false, true, false);
                    bool b_isStudentlName = fce.ReturnBoolean(dt.Rows[i][q._366643701].ToString(), false, true, false);
                    bool b_isTeacher = fce.ReturnBoolean(dt.Rows[i][q._366643710].ToString(), false, true, false);

                    // The branches are checked in priority order. If either of the first two flags
                    // is set, the first prefix is used. Otherwise, if the third, fourth and fifth
                    // flags are all set, the second prefix is used, and if the third and fourth
                    // are set without the fifth, the third prefix is used. Any other combination
                    // gets the fourth prefix. The row's q._366806957 value always follows the
                    // prefix, then q._366480595.
                    if ((b_isMapKeys) || (b_isKeys))
                    {
                        s_q += q._366064750 + dt.Rows[i][q._366806957].ToString() + q._366480595;
                    }
                    else if ((b_isStudentfName) && (b_isStudentlName != false) && (b_isTeacher != false))
                    {
                        s_q += q._366064707 + dt.Rows[i][q._366806957].ToString() + q._366480595;
                    }
                    else if ((b_isStudentfName) && (b_isStudentlName != false) && (!b_isTeacher))
                    {
                        s_q += q._366064730 + dt.Rows[i][q._366806957].ToString() + q._366480595;
                    }
                    else
                    {
                        s_q += q._366064096 + dt.Rows[i][q._366806957].ToString() + q._366480595;
                    }
                }
                s_q += q._366070118;

                aa.SetQuery = s_q;
                aa.ExecuteCommand();
            }
            catch (Exception ex)
            {
                new ErrToLog(q._366064047, ex, true, App.AppName);
            }
        }

        /// <summary>
        /// Runs one command and then a query on the same instance, and returns the resulting table.
        /// Callers must handle null, which is returned after any failure.
        /// </summary>
        static DataTable GetObjPollOptionsLog()
        {
            AdoSQLite ado = new AdoSQLite();
            try
            {
                ado.SetQuery = q._366064069;
                // The command runs before the read, so a failure in it skips the read and goes
                // straight to the catch.
                ado.ExecuteCommand();

                ado.SetQuery = q._366061999;
                DataTable dt = ado.ReturnDataTable();
                return dt;
            }
            catch (Exception ex)
            {
                // The error context adds App.DbName to the application name, joined by
                // q._366480595, which identifies the database being upgraded.
                new ErrToLog(q._366061775, ex, true, App.AppName + q._366480595 + App.DbName);
                return null;
            }
        }

        /// <summary>
        /// Runs a single command and passes any failure to ErrToLog without throwing. In step 101,
        /// App.iCurrentDbVer is already set to 101 before this call, so a failed delete does not
        /// change it.
        /// </summary>
        static void DeleteObjPollOptionsLog()
        {
            try
            {
                AdoSQLite ado_SQLite = new AdoSQLite();
                ado_SQLite.SetQuery = q._366061753;
                ado_SQLite.ExecuteCommand();
            }
            catch (Exception ex)
            {
                new ErrToLog(q._366061928, ex, true, App.AppName);
            }
        }
    }
}
