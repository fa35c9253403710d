/*
 * Collects constant SQL text and names used to build queries over the table description and the
 * stored files. The constants are complete statements, WHERE or ORDER BY tails appended to
 * CommonTblDescrSelectSTDCols, and small pieces joined into generated column expressions. FN,
 * ATTACH and Storno give the matching column names, parameter names and flag values, and TypPole
 * and ColType give the kinds and data types of described columns. TableDescription takes the table
 * name from the first row of a description result. Being const, these strings are compiled into
 * the code that uses them, so changing one means rebuilding that code too.
 */
using System.Data;

namespace Quamenix
{
    /// <summary>
    /// SQL fragments of fceDb. The table description lives in TABULKY (one row a table: ID, NAZEV,
    /// ORDERBY, STORNO) and POPIS (one row a column: ID_TABULKY, PORADI, NAZEV, NAZEVSLOUPCE,
    /// NAZEVHLAVICKA, TYP, DATATYP, ZOBRAZ, SELECTSTR, FKTABULKA, TABLENAME of the foreign key,
    /// VZOREC, STORNO); stored files in SOUBORY, their links to records in PRILOHY.
    /// </summary>
    public static class Qry
    {
        /// <summary>
        /// Each result row is one column description from POPIS, with its table's ID, TBNAME and
        /// ORDERBY repeated on every row of that table.
        /// </summary>
        public const string CommonTblDescrSelectSTDCols = "SELECT T.ID, T.NAZEV AS TBNAME, T.ORDERBY, A.NAZEV, A.NAZEVSLOUPCE, A.NAZEVHLAVICKA, A.TYP, A.DATATYP, A.ZOBRAZ, A.SELECTSTR, A.FKTABULKA, A.TABLENAME, A.VZOREC FROM POPIS A INNER JOIN TABULKY T ON T.ID = A.ID_TABULKY";
        public const string CommonTblDescrSelect = CommonTblDescrSelectSTDCols + " WHERE T.ID = @ID";
        /// <summary>
        /// IFNULL turns a NULL STORNO into 0, so columns whose flag was never set are kept and only
        /// those with a non-zero flag drop out.
        /// </summary>
        public const string WhereWithNoAufsn = " AND IFNULL(A.STORNO, 0) = 0";
        public const string Orderby_ColPoradi = "";
        public const string And = " AND A.NAZEV = @NAZEV";
        public const string OrdBy = " ORDER BY A.PORADI";
        /// <summary>
        /// Where_ID, TableName and TableNameUpper each begin with WHERE, so only one of them can
        /// follow CommonTblDescrSelectSTDCols, and any AND tails must come after it.
        /// </summary>
        public const string Where_ID = " WHERE T.ID = @ID";
        public const string TableName = " WHERE T.NAZEV = @TABLENAME";
        /// <summary>
        /// UPPER on both sides makes the name match regardless of case; SQLite's built-in UPPER
        /// changes ASCII letters only, so accented letters must still match exactly.
        /// </summary>
        public const string TableNameUpper = " WHERE UPPER(T.NAZEV) = UPPER(@TABLENAME)";
        public const string TableNameWhere = "SELECT ID FROM TABULKY WHERE NAZEV = @TABLENAME";
        public const string IdTableNameWhere = TableNameWhere;
        /// <summary>
        /// These return STORNO together with ID, so one query both finds the table and tells
        /// whether its flag is set.
        /// </summary>
        public const string IdTableStorno = "SELECT ID, STORNO FROM TABULKY WHERE NAZEV = @TABLENAME";
        public const string IdTableNameStorno = "SELECT ID, STORNO FROM TABULKY WHERE ID = @ID";
        /// <summary>
        /// The fragment ends inside an opened parenthesis and an opened quote, so whatever is
        /// appended must close both.
        /// </summary>
        public const string AndSp = " AND UPPER(A.NAZEVSLOUPCE) IN ('";
        public const string A_NAZEV_NOT = "'";
        public const string ZZaY = "',";
        public const string Select = "SELECT ";
        public const string Equal = " = @ID";
        public const string Where_fkTabule = " WHERE FK_TABULKA = ";
        public const string WhereFk_wildc = "(*)";
        /// <summary>
        /// Replacing the text of Ptrn_SMyTB with a table name turns this into a subquery by name:
        /// with ZBOZI it reads "FK_TABULKA = (SELECT ID FROM TABULKY WHERE NAZEV = 'ZBOZI')".
        /// </summary>
        public const string WhereFk_plnLong = "FK_TABULKA = (SELECT ID FROM TABULKY WHERE NAZEV = '{tb}')";
        public const string Ptrn_SMyTB = "{tb}";
        public const string Ptrn_MyTable = "{mt}";
        public const string Aai = "_H";
        public const string Ptrn_Where = " WHERE ";
        public const string Ptrn_From = " FROM ";
        public const string Ptrn_OrderBy = " ORDER BY ";
        public const string Ptrn_Order = " ";
        public const string Ptrn_ZZaY = " ";
        /// <summary>
        /// Ptrn_As opens a bracket-quoted alias and LitTrN closes it with a comma for the next
        /// column, so expression + Ptrn_As + "Cena" + LitTrN gives "expression AS [Cena],".
        /// </summary>
        public const string Ptrn_As = " AS [";
        public const string Ptrn_With = ")";
        public const string Ptrn_EndAs = ") AS [";
        public const string Ptrn_Endas = " END AS [";
        public const string LitTrN = "],";
        /// <summary>
        /// LitRCZ and Lit_0 begin a constant column, 0 or an empty text, which still needs an alias
        /// name and LitTrN after it.
        /// </summary>
        public const string LitRCZ = " 0 AS [";
        public const string Lit_0 = " '' AS [";
        public const string Litr = " ";
        public const string A_ParamFolSLCBO = ".";
        public const string SQLa = " (SELECT ";
        public const string QryBegin = " (SELECT a";
        public const string ConditionOD = ".";
        public const string _a = " WHERE a";
        public const string Where = ".ID = ";
        public const string QryEnd = ")";
        public const string Between = "%";
        public const string SubSel_Alias = " ";
        public const string SubSel_AliasAai = SubSel_Alias;
        public const string SubSel_Where = " WHERE 1 = 1";
        public const string SubSel_WhereAai = SubSel_Where;
        public const string SubSel_And = " AND ";
        public const string SubSel_IdEq = ".ID IS NOT NULL";
        public const string SubSel_IdEqAai = SubSel_IdEq;
        public const string SubSel_IdEq2 = ".ID IS NOT NULL AND ";
        public const string SubSel_IdEq2Aai = SubSel_IdEq2;
        public const string SubSel_Eq = ".ID = ";
        public const string SubSel_EqAai = SubSel_Eq;
        public const string SubSel_Eq2 = " = ";
        public const string SubSel_Eq2Aai = SubSel_Eq2;
        public const string SubSel_Dot = ".";
        public const string SubSel_End = ")";
        public const string RtBegin = " (SELECT r";
        public const string RtBeginAai = RtBegin;
        public const string RtFrom = ".NAZEV FROM ";
        public const string RtAlias = " r";
        public const string RtAliasAai = RtAlias;
        public const string RtJoin = " INNER JOIN TABULKY t";
        public const string RtOn = " ON t";
        public const string RtEq = ".ID = r";
        public const string RtWhere = ".ID_TABULKY WHERE ";
        public const string RtWhereAai = ".ID_TABULKY WHERE r";
        public const string RtAnd = ".ID IS NOT NULL AND r";
        public const string RtCond = ".ID_ZAZNAM = ";
        public const string RtId = ".ID AND t";
        public const string RtIdEq = ".ID = ";
        public const string RtTbl = ".NAZEV = '";
        public const string RtTblAai = RtTbl;
        /// <summary>
        /// RtEndAs closes the quote that RtTbl opens and the parenthesis that RtBegin opens, then
        /// opens the alias bracket, so a subselect ending in it has to start with RtBegin and
        /// contain RtTbl.
        /// </summary>
        public const string RtEndAs = "') AS [";
        /// <summary>
        /// There are three forms of the day difference: TO_DAYS for MySQL, DATEDIFF(day, ...) for
        /// SQL Server and julianday for SQLite. The julianday difference can be fractional because
        /// julianday counts the time of day too.
        /// </summary>
        public const string Ptrn_ToDays = " (TO_DAYS(";
        public const string Ptrn_DiffCast = ") - TO_DAYS(";
        public const string Ptrn_DaysAs = ")) AS [";
        public const string Ptrn_DfCast = " DATEDIFF(day, ";
        public const string DateDifCon = ", ";
        public const string Ptrn_DtDif = " (julianday(";
        public const string CastDateDif = ") - julianday(";
        public const string Ptrn_DtCast = ".";
        public const string Ptrn_DtDifAs = ")) AS [";
        public const string FcBegin = "(SELECT ";
        public const string FcAlias = " WHERE ";
        /// <summary>
        /// Fc_Open + col + Fc_Mid + col + Fc_Close gives "(CASE WHEN col IS NULL THEN '' ELSE col
        /// END)". This keeps a NULL part from making the whole || concatenation NULL, as SQLite's
        /// || yields NULL when either operand is NULL.
        /// </summary>
        public const string Fc_Open = "(CASE WHEN ";
        public const string Fc_Mid = " IS NULL THEN '' ELSE ";
        public const string Fc_Close = " END)";
        public const string Fc_Conv = "";
        public const string Fc_ConvEnd = " ||";
        public const string A_Param = " ||";
        /// <summary>
        /// Ptrn_CSWH + Ptrn_WH + col + Ptrn_Equal + "1" + Ptrn_TH + "Ano" + Pltn gives " CASE WHEN
        /// col = 1 THEN 'Ano'", and Ptrn_Endas later closes the CASE and opens its alias.
        /// </summary>
        public const string Ptrn_CSWH = " CASE";
        public const string Ptrn_WH = " WHEN ";
        public const string Ptrn_Equal = " = ";
        public const string Ptrn_TH = " THEN '";
        public const string Pltn = "'";
        /// <summary>
        /// Each engine has its own existence check, and each returns a count: for SQLite it is 0 or
        /// 1, because sqlite_master lists each table name once.
        /// </summary>
        public const string TBexist = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @TABLENAME";
        public const string TBexistMySQL = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @TABLENAME";
        public const string TBexistSQL = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TABLENAME";
        public const string TBcolumnexist = "SELECT name AS NAZEV FROM pragma_table_info('{0}')";
        public const string TBcolumnexistMySQL = "SELECT COLUMN_NAME AS NAZEV FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '";
        public const string TBcolumnexistSQL = "SELECT COLUMN_NAME AS NAZEV FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '";
        /// <summary>
        /// These are composite format strings for string.Format. For example,
        /// string.Format(NVARCHAR, 50) gives "NVARCHAR(50)", and string.Format(Autoincrement, 1, 1)
        /// gives " IDENTITY(1, 1)".
        /// </summary>
        public const string CreateTempTable = "CREATE TEMPORARY TABLE [{0}] (";
        public const string t_ = "_t_";
        public const string ColumnName = "[{0}] ";
        public const string INT = "INT";
        public const string BIGINT = "BIGINT";
        public const string NVARCHAR = "NVARCHAR({0})";
        public const string VARBINARY = "VARBINARY(8000)";
        public const string DECIMAL = "DECIMAL(18, 4)";
        public const string Autoincrement = " IDENTITY({0}, {1})";
        public const string NOTNULL = " NOT NULL";
        public const string PrimaryKey = " CONSTRAINT [PK_{0}] PRIMARY KEY (";
        public const string ORDER = "[{0}],";
        /// <summary>
        /// The {0} after the closing parenthesis lets a suffix follow the column list, or nothing
        /// when it is formatted with an empty string.
        /// </summary>
        public const string Close = "){0}";
        /// <summary>
        /// InsertInto + name + columns + column list + values + parameter list + ")" builds a
        /// bracket-quoted INSERT, with each parameter name prefixed by _col.
        /// </summary>
        public const string InsertInto = "INSERT INTO [";
        public const string columns = "] (";
        public const string values = ") VALUES (";
        public const string _col = "@";
        /// <summary>
        /// The last four parameters are named by FN.VAR_DPL_MACHINENAME, FN.VAR_DPL_USERNAME,
        /// FN.VAR_LOGONNAME and FN.VAR_DPL_DATETIME3, and they fill PC, UZIVATEL, LOGIN and DATUM.
        /// </summary>
        public const string InsertFiles = "INSERT INTO SOUBORY (SOUBOR, NAZEV, POPIS, PRIPONA, VELIKOST, BAJTY, DATUM_SOUBORU, PC, UZIVATEL, LOGIN, DATUM) VALUES (@SOUBOR, @NAZEV, @POPIS, @PRIPONA, @VELIKOST, @BAJTY, @DATUM_SOUBORU, @DPL_MACHINENAME, @DPL_USERNAME, @LOGONNAME, @DPL_DATETIME)";
        /// <summary>
        /// ID_SOUBOR is MAX(ID) of SOUBORY, so this must run right after InsertFiles on the same
        /// database, before any other file row is inserted. Otherwise the link points at a
        /// different file.
        /// </summary>
        public const string AttachFirst = "INSERT INTO PRILOHY (ID_SOUBOR, ID_TABULKY, ID_ZAZNAM, CISLO_ZALOHY, NAZEV, KATALOG, POPIS, PRIPONA, VELIKOST, PC, UZIVATEL, LOGIN, DATUM) SELECT MAX(ID), @ID_TABULKY, @ID_ZAZNAM, @CISLO_ZALOHY, @NAZEV, @KATALOG, @POPIS, @PRIPONA, @VELIKOST, @DPL_MACHINENAME, @DPL_USERNAME, @LOGONNAME, @DPL_DATETIME FROM SOUBORY";
    }

    /// <summary>Column and parameter names of the table description and of the stored files.</summary>
    public static class FN
    {
        /// <summary>
        /// These names equal the aliases of CommonTblDescrSelectSTDCols, so they can index the
        /// result columns; SELECTStr, for example, holds "SELECTSTR".
        /// </summary>
        public const string ID = "ID";
        public const string NAZEV = "NAZEV";
        public const string NAZEVSLOUPCE = "NAZEVSLOUPCE";
        public const string NAZEVHLAVICKA = "NAZEVHLAVICKA";
        public const string TYP = "TYP";
        public const string DATATYP = "DATATYP";
        public const string ZOBRAZ = "ZOBRAZ";
        public const string SELECTStr = "SELECTSTR";
        public const string FKTABULKA = "FKTABULKA";
        public const string TABLENAME = "TABLENAME";
        public const string VZOREC = "VZOREC";
        public const string ORDERBY = "ORDERBY";
        public const string Aa = " ";
        public const string Aai = "_H";
        public const string ARR_Ltr = "a";
        public const string ARR_ML = " a";
        public const string ID_Tbl = "ID_TABULKY";
        public const string ID_zaznam = "ID_ZAZNAM";
        /// <summary>
        /// Unlike the other names, these include the '@' and match the parameters of InsertFiles
        /// and AttachFirst as written.
        /// </summary>
        public const string VAR_LOGONNAME = "@LOGONNAME";
        public const string VAR_U_ROLE = "@U_ROLE";
        public const string VAR_IDUSER = "@IDUSER";
        public const string VAR_DPL_MACHINENAME = "@DPL_MACHINENAME";
        public const string VAR_DPL_USERNAME = "@DPL_USERNAME";
        public const string VAR_DPL_DATETIME3 = "@DPL_DATETIME";
        /// <summary>
        /// These match the upper-cased FullName of .NET types:
        /// typeof(long).FullName.ToUpperInvariant() equals INT4, and typeof(byte[]) gives BYTES.
        /// </summary>
        public const string INT1 = "SYSTEM.INT16";
        public const string INT2 = "SYSTEM.INT32";
        public const string INT3 = "SYSTEM.BYTE";
        public const string INT4 = "SYSTEM.INT64";
        public const string STRING = "SYSTEM.STRING";
        public const string BYTES = "SYSTEM.BYTE[]";
        public const string DECIMAL = "SYSTEM.DECIMAL";
        public const string BOOLEAN = "SYSTEM.BOOLEAN";
        public const string datadruh_C = "c";
        public const string vsMkty1 = "Y";
        public const string FCp2 = "+";
        public const string FCp3 = "#";
        public const string vs_FCINT = "I:";
        public const string vs_FCSTR = "S:";
        public const string vs_FCdate = "D:";
        public const string vs_INT = "ROUND(";
        public const string vs_STR = "TRIM(";
        public const string vs_DT = "DATE(";
        /// <summary>
        /// Followed by an expression and vs_datum1, this gives "CONVERT(NVARCHAR, x, 104)"; style
        /// 104 is SQL Server's dd.mm.yyyy date format.
        /// </summary>
        public const string vs_CINT = "CONVERT(NVARCHAR, ";
        public const string vsP_1 = ")";
        public const string vs_Prp = ")";
        public const string vs_datum1 = ", 104)";
    }

    /// <summary>Parameter names of a stored file (columns of SOUBORY and PRILOHY).</summary>
    public static class ATTACH
    {
        public const string FILESTREAM = "SOUBOR";
        public const string NAZEV = "NAZEV";
        public const string POPIS = "POPIS";
        public const string EXT = "PRIPONA";
        public const string SIZE = "VELIKOST";
        public const string BITE = "BAJTY";
        public const string FILEDATE = "DATUM_SOUBORU";
        public const string CISLO_ZALOHA = "CISLO_ZALOHY";
        public const string KATALOG = "KATALOG";
    }

    /// <summary>Kind of a described column (POPIS.TYP).</summary>
    public enum TypPole { A, B, BL, CC, CD, F, FD, R, RP, RT, RV, S, T, TN }

    /// <summary>Data type of a column (ColumnsDescription.ColType).</summary>
    public enum ColType { Nvarchar, Int, Real, Numeric, Bit, DateTime }

    /// <summary>Values of the flag columns (STORNO, ZOBRAZ).</summary>
    public static class Storno
    {
        /// <summary>
        /// The flags are strings, so they compare with the text form of a column value, not with
        /// numbers.
        /// </summary>
        public const string No = "0";
        public const string Yes = "1";
    }

    public static class SQLexp
    {
        /// <summary>Three-character space: a SELECTSTR starting with it is a '%'-separated sub-select.</summary>
        public const string SQLexp1 = "   ";
    }

    public static class SymbE
    {
        public const char semicol = ';';
        public const string comma = ",";
        public const string otvz = ")";
    }

    public static class Lit
    {
        public const string Comma = ",";
    }

    /// <summary>Table-level data of a table description (the rows ReturnTableDescription returns).</summary>
    public class TableDescription
    {
        public string tbName;

        public void FillDescription(DataTable dt)
        {
            // All rows of one description carry the same TBNAME, so the first row is enough; an
            // empty result gives an empty name instead of an exception.
            tbName = dt.Rows.Count > 0 ? dt.Rows[0]["TBNAME"].ToString() : string.Empty;
        }
    }
}
