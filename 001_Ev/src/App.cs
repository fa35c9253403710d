/*
 * Holds process-wide state in one static class: product names and web addresses, database version
 * numbers, the logged-in user and role with permission flags, and filter and backup choice labels.
 * It also holds operator strings, config node names and Czech permission messages. Mutable static
 * fields are shared by every caller, so a change made anywhere is seen everywhere.
 */
namespace Ev
{
    using System.Data;

    public static class App
    {
        public const string AppName365 = "Evidence 365";
        /// <summary>
        /// Unlike AppName365, this name is a field and can change at run time.
        /// </summary>
        public static string AppName = @"Evidence 4";
        public const string WebAddress = "http://www.vendor.example/evidence/";
        public const string WebAddressOrder = "http://www.vendor.example/evidence/evidence-objednavka/";
        public const string WebAddressCompare = "http://www.vendor.example/evidence/evidence-porovnani-verzi/";
        public const string UpdateCheckAddress = "http://vendor.example/evidence/update_Checkversion4.xml";
        public const string webAddressPrirucka = "http://www.vendor.example/soubory/prirucka_evidence_v.4.x.pdf";
        public const string webAddressHelp = "https://vendor.example/evidence4/help/index.html";
        public const string WebCheckKeyAddress = "http://vendor.example/ev365/";
        public const string webAddressExcel = "http://www.vendor.example/skoleni-excel/";
        /// <summary>
        /// Same file name CreateDbIfNotExists looks for beside the program when reading an old
        /// version.
        /// </summary>
        public static string DbName = @"evidence.db";
        public const string fileNameHelp = "Evidence.chm";
        public const string DirectoryName = "Evidence4";
        /// <summary>
        /// 0x6c is 108; iCurrentDbVer has no initializer, so it reads 0 until assigned.
        /// </summary>
        public const int iDbVer = 0x6c;
        public static int iCurrentDbVer;
        public static bool EmptyPsw = false;
        public static string DbPsw = string.Empty;
        public static bool SQL = false;
        public static bool MySQL = false;
        public static bool Is365 = false;
        /// <summary>
        /// DefaultDb, IdUser and IdRole start at -1, a value no real row identifier takes when
        /// identifiers are positive.
        /// </summary>
        public static int DefaultDb = -1;
        public static int CountDb = 1;
        public static string LogonName = string.Empty;
        public static int IdUser = -1;
        public static int IdRole = -1;
        public static string Role = string.Empty;
        public static bool IsSA = false;
        public static bool IsAdmin = false;
        /// <summary>
        /// All permission flags from here to EnableOpenFolder start true, so every action is
        /// allowed until they are set otherwise.
        /// </summary>
        public static bool CreateRecord = true;
        public static bool ModifyRecord = true;
        public static bool DeleteRecord = true;
        public static bool EnablePrint = true;
        public static bool EnableExportEx = true;
        public static bool EnableExportTempl = true;
        public static bool EnableSendEmail = true;
        public static bool EnableOpenDoc = true;
        public static bool ShowTbl = true;
        public static bool EnableEditCiselniky = true;
        public static bool EnableOpenFolder = true;
        public static string Jmeno = string.Empty;
        public static string Prijmeni = string.Empty;
        public static string UserEmail = string.Empty;
        public static string PswForEmail = string.Empty;
        public static bool bNestahovatNovouVerzi = true;
        public static bool bKontrolaAktQuiet = false;
        public static bool bShowDate = false;
        /// <summary>
        /// Nine comparison labels; index 0 is the prompt entry, the comparisons follow.
        /// </summary>
        public static string[] DigicCriteria = new string[] { "Nastavit ...", "rovno", "není rovno", "je větší", "je větší nebo rovno", "je menší", "je menší nebo rovno", "je null", "není null" };
        /// <summary>
        /// The 21 labels take indices 0 to 20; the programmable date filter noted at the operators
        /// is criterion 21, one past the end of this list.
        /// </summary>
        public static string[] DateTimeCriteria = new string[] { 
            "Nastavit ...", "rovno", "není rovno", "je větší", "je větší nebo rovno", "je menší", "je menší nebo rovno", "je null", "není null", "není null a není prázdný", 
            "Zobraz promíjené pohledávky", "Zobraz včetně promíjených", "aktuální měsíc", "minulý měsíc", "tento rok", "poslední měsíc", "posledních 6 měsíců", "posledních 12 měsíců", "poslední kvartál", "poslední musíc kvartál", 
            "poslední rok'"
         };
        /// <summary>
        /// Seven text labels; unlike the numeric list, emptiness checks come before equality.
        /// </summary>
        public static string[] TextCriteria = new string[] { "Nastavit ...", "je prázdný", "není prázdný", "rovno", "není rovno", "je null", "není null" };
        /// <summary>
        /// One empty table shared by the whole process until filled.
        /// </summary>
        public static DataTable dtTabulkyRole = new DataTable();
        /// <summary>
        /// Four backup frequency labels, ordered from most to least frequent.
        /// </summary>
        public static string[] DbBackupFrekfency = new string[] { "po každém uložení", "každou hodinu", "každých 12 hodin", "každý den" };
        public static string regPath = string.Empty;
        /// <summary>
        /// Null until a notification object is assigned.
        /// </summary>
        public static Notification kontrolaUpozorneni = null;
        public static bool bAdministrace = false;
        public static int Jazyk = 0;
        internal static string hy = string.Empty;
        /// <summary>File of SaveSettingsToXML (form sizes and control settings), next to the program.</summary>
        public const string ConfigFile = "Settings.xml";
        /// <summary>Thousands separator, removed before a number is parsed.</summary>
        public const string Tisic = " ";
        /// <summary>
        /// Decimal point character, paired with Tisic when numbers are parsed.
        /// </summary>
        public const string PointChar = ".";
        /// <summary>
        /// Size unit labels from bytes upward, in steps of B, KB, MB, GB.
        /// </summary>
        public const string B = "B";
        public const string KB = "KB";
        public const string MB = "MB";
        public const string GB = "GB";
        /// <summary>
        /// Operators of the programmable date filter (PridejFiltr, criterion 21), tested in the
        /// order PO, NEOP, NE, EQ, GT, GE; PF separates the two dates of a range.
        /// </summary>
        public const string PO = "<=";
        /// <summary>
        /// In the test order, each two-character operator is tried before any one-character
        /// operator it contains.
        /// </summary>
        public const string NEOP = ">=";
        public const string NE = "<>";
        public const string EQ = "=";
        public const string GT = ">";
        public const string GE = "<";
        public const string PF = "|";
        /// <summary>Markers in ColumnsDescription.colDbFce (compared upper-cased).</summary>
        public const string FirstLetterToField = "FIRSTLETTERTOFIELD";
        /// <summary>
        /// Compared upper-cased like FirstLetterToField, so the stored marker must be upper-case to
        /// match.
        /// </summary>
        public const string IDSHARE = "IDSHARE";
        /// <summary>Node of the last folder used, in the XML config.</summary>
        public const string OPEN_LAST_FOLDER = "Config/OpenLastFolder";
        /// <summary>
        /// Czech texts for a user who is not logged in, who lacks a table's visibility, or who
        /// lacks the right to edit, insert, delete, print, export, send e-mail or open documents.
        /// </summary>
        public const string NEPRIHLASEN_UZIVATEL = "Nejste přihlášen. Chcete se přihlásit?";
        public const string NEMAS_VIDITELNAOST_MUSIS_SE_PRIHLASIT_ROLI_KTERA_TUTO_VIDITELNOST_MA = "Nemáte viditelnost této tabulky, musíte se přihlásit rolí, která tuto viditelnost má.";
        public const string NEMAS_OPRAVNENI_EDITOVAT_TUTO_POLOZKU_UPDATE = "Nemáte oprávnění editovat tuto položku.";
        public const string NEMAS_OPRAVNENI_EDITOVAT_CISELNIKY_UPDATE_FUNCI = "Nemáte oprávnění editovat číselníky.";
        public const string NEMAS_OPRAVNENI_PRO_VLOZENI_NOVE_POLOZKY = "Nemáte oprávnění vložit novou položku.";
        public const string NEMAS_OPRAVNENI_VKLADAT_DO_CISELNIKU = "Nemáte oprávnění vkládat do číselníků.";
        public const string NEMAS_OPRAVNENI_MAZAT_ZAZNAMY = "Nemáte oprávnění mazat záznamy.";
        public const string NEMAS_OPRAVNENI_TISKNOUT_ZAZNAMY = "Nemáte oprávnění tisknout záznamy.";
        public const string NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU = "Nemáte oprávnění exportovat tuto tabulku.";
        public const string NEMAS_OPRAVNENI_EXPORTOVAT_DATA = "Nemáte oprávnění exportovat data.";
        public const string NEMAS_OPRAVNENI_ODESILAT_EMAILY = "Nemáte oprávnění odesílat e-maily.";
        public const string NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY = "Nemáte oprávnění otevírat dokumenty.";
    }
}
