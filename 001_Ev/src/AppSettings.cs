/*
 * Holds the application's settings as static state and fills it lazily: the App_ property getters,
 * apart from App_Name, call LoadSettings while ms_App_TypeOfLicence is still empty. LoadSettings
 * reads the portable flag first, then decodes the licence through GetTypeOfLicence4, which sets
 * the licence type and so stops later getters from reloading, and then reads each remaining value
 * with a fallback. The read and write helpers route keys either to XML through cXML or to the
 * registry through ModifyRegistry, depending on the portable flag. The GetValueFromGlobalXML
 * overloads without a ModifyRegistry, and WriteValueToGlobalXML, always use the XML in the
 * application base directory. Property setters change only memory; of the helpers, only WriteValue
 * also refreshes cached fields after storing.
 */
#region NameSpaces

using System;
using System.Windows.Forms;
using System.Data.SQLite;
using Utility.ModifyRegistry;
using System.Data;
using System.IO;

#endregion

namespace Ev
{
    public static class AppSettings
    {
        /// <summary>File of cXML (global and portable settings, form controls) and its root element.</summary>
        public const string File_Conf = "Config.xml";
        public const string RootNode = "Config";

        /// <summary>
        /// Member names are turned into storage keys with ToString() by LoadSettings and the write
        /// helpers, so renaming a member changes which XML node or registry value is read and
        /// written.
        /// </summary>
        public enum RegKey
        {
            PoslKontrola,
            CetnostKontroly,
            KontrolaAkt,
            Format,
            Styl,
            Theme,
            Portable,
            Key,
            PathToDb,
            ZmenitStavPopt,
            PolePopt,
            Id_ZmenaPolePopt,
            OdesilatErrReport,
            BackupPath,
            DefaultTable,
            LotOutMin,
            AlignLeft,
            AlignRightLabel,
            SaveEmailHistory,
            UlozeniSablony,
            VelPisma,
            DisableMouseWheel,
            Key365,
            AutoFolder,
            PathForDoc,
            chkSirkaVcZahl,
            ExportXlsxSpojTVse,
            SaveToAppFolder,
            CheckAlerts,
            ZobrCis,
            SaveHideCol,
            SaveSortCol,
            SaveQuickLoadFilter,
            CopyRecCheckedDoc,
            EnableSortSubTable,
            SpojTabHideSameRec,
            SubTableOffSet
        }

        /// <summary>
        /// Decides where the read and write helpers go: true sends user values to the XML at
        /// fce.pathToFile() and global values to the XML in the base directory, false sends them to
        /// the registry. LoadSettings sets it before any other read, so the following reads depend
        /// on it.
        /// </summary>
        private static bool mb_App_IsPortable = false;
        private static string ms_App_RegName = string.Empty;
        /// <summary>
        /// Also serves as the "already loaded" flag: the getters call LoadSettings only while this
        /// is empty. GetTypeOfLicence4 sets it to at least Verze.Lite.ToString() before anything
        /// can fail, so after one load it is never empty unless the App_TypeOfLicence setter clears
        /// it.
        /// </summary>
        private static string ms_App_TypeOfLicence = string.Empty;
        /// <summary>
        /// Set by GetTypeOfLicence4 from field 3 of the decoded licence; stays 0 when the licence
        /// is missing, has the wrong field count or has expired.
        /// </summary>
        private static int mi_App_PocetLicenci = 0;
        private static int mi_App_RibbonTheme = 0;
        /// <summary>
        /// Initial value 3 matches the fallback LoadSettings uses when the Styl key is empty or not
        /// an integer.
        /// </summary>
        private static int mi_App_RibbonOrbStyle = 3;
        private static string ms_App_PathToDb = string.Empty;
        private static bool mb_App_OverovatPresAD = false;
        private static bool mb_App_LoginPriOtevreni = true;
        private static bool mb_App_LoginJenUzivZeSeznamu = false;
        private static bool mb_App_ZobrazitJenVlastniKalk = false;
        /// <summary>
        /// Initial pattern uses a comma before the decimals, while LoadSettings falls back to "###
        /// ### ##0.00" with a period when the Format key is empty, so the value after a load with
        /// no stored format differs from this one.
        /// </summary>
        private static string ms_App_NumberFormat = "### ### ##0,00";
        private static bool mb_App_KontrolaAkt = true;
        private static string ms_App_PoslKontrola = string.Empty;
        /// <summary>
        /// Initial 30 matches the fallback used when the CetnostKontroly value read by LoadSettings
        /// is not an integer.
        /// </summary>
        private static int mi_App_CetnostKontroly = 30;

        public static DataSet ds = new DataSet();

        /// <summary>
        /// LoadSettings passes the current value as the fallback when reading the backup frequency,
        /// so a missing entry keeps whatever this field held before the load (1 on first load).
        /// </summary>
        public static int iCetnostZalohyDb = 1;
        /// <summary>
        /// Read with the same pattern as iCetnostZalohyDb: the current value, initially 10, is kept
        /// when the stored entry is not an integer.
        /// </summary>
        public static int iMaxPocZaloh = 10;

        private static string ms_App_AutoBackupPath = string.Empty;

        public static bool bOdesilatErrReport = true;

        /// <summary>
        /// -1 is the value LoadSettings stores when the per-database DefaultTable key is missing or
        /// not an integer.
        /// </summary>
        public static int iDefaultTable = -1;
        private static int mi_App_LogOutMin = 30;
        private static int mi_App_AutoRefresh = 15;

        private static bool mb_App_AlignLeft = false;
        private static bool mb_App_AlignRightLabel = true;

        private static bool mb_App_SaveEmailHistory = false;
        private static bool mb_App_UlozeniSablony = false;
        private static int mi_App_VelPisma = 0;
        private static bool mb_App_DisableMouseWheel = false;

        /// <summary>
        /// Set by LoadSettings from the application key read under q._4860_AplikacniKey, with true
        /// as the second argument to fce.ReturnBoolean.
        /// </summary>
        public static bool checkActivation = true;

        public static bool bSirkaVcZahl = false;

        public static bool bExportXlsxSpojTVse = false;
        public static bool bShowGroupByCol = false;
        public static bool bShowStornoCol = false;
        public static bool bEnableStornoRecordInUse = false;

        public static bool bClearFilter = false;

        public static bool bAlternateRowsStyle = true;
        public static bool bUseBorderSelectedRow = false;

        public static bool bManualSizeRowsMode = false;
        /// <summary>
        /// 22 is also the fallback LoadSettings uses when the stored row size is not an integer.
        /// </summary>
        public static int  iRowHeight = 22;

        // SMTP
        public static string se_displayName = string.Empty;
        public static string se_from = string.Empty;
        /// <summary>
        /// Filled by LoadSettings straight from the base-directory XML under q._4240_DisplayPsw, as
        /// read, with no decryption step applied.
        /// </summary>
        public static string se_psw = string.Empty;
        public static string se_host = string.Empty;
        /// <summary>
        /// Stays 0 after LoadSettings when the stored port is missing or not an integer.
        /// </summary>
        public static int se_port = 0;
        public static bool se_ssl = false;
        public static string se_subject = string.Empty;
        public static bool se_separate = false;
        public static bool se_replyToLogUser = false;

        public static bool se_sendByImap = false;          // odeslani e-mailu pomoci protokolu Imap

        // Auto vytvoření složky pro ukládání dokumentů
        public static bool bAutoFolder = false;
        public static string PathForDoc = string.Empty;

        public static bool saveTxtFileToPath = false;   // Uložit textový soubor k dodacímu listu
        public static bool bSaveToAppFolder = false;   // Ukládat dokumenty do aplikační složky

        // Vuškeré chytáky/kontroly
        public static int iCheckAlerts = 0;   // Vuškeré chytáky/kontroly

        // Mobilni aplikace
        public static bool bZobrCis = true;

        // Zapamatovat skryté sloupce
        public static bool bSaveHideCol = true;

        // Zapamatované řazení na hlavní tabulce
        public static bool bSaveSortCol = false;

        // Zápis ukončujícího procesu do logu
        public static bool bWriteFooter = true;

        // Zapnout serazeni v ramci filtrace podtabulek
        public static bool bEnableSortSubTable = false;

        // 8.5.2019 - Spojená tabulka - skrývat zaznamy stejneho typu
        public static bool bSpojTabHideSameRec = false;

        // 9.5.2019 - Spojená tabulka - zaznamy na 2 radky
        public static bool bSubTableOffSet     = false;

        // Nastavení pro SQL server - data přenos i export dat
        public static string SQL_DataSource    = string.Empty;
        public static string SQL_UID           = string.Empty;
        /// <summary>
        /// LoadSettings copies this into App.DbPsw only when no encrypted database password is
        /// stored, so it must be filled before LoadSettings runs to have that effect.
        /// </summary>
        public static string SQL_PWD           = string.Empty;
        public static string SQL_Database      = string.Empty;
        /// <summary>
        /// Initial port value; LoadSettings does not read or change any of the SQL_ fields.
        /// </summary>
        public static int    SQL_Port          = 3307;

        // Pouze pro main File - Od kdy je aplikace platna
        public static DateTime PlatnostDo = DateTime.MinValue;

        // 25.10.2019 - Ukládat filter rychlého nahrání záznamu do konfiguračního souboru
        private static bool mb_App_SaveQuickLoadFilter = true;

        // 25.10.2016 - Sejmout check doc po vytvoření nového záznamu - Working doc fcebase
        private static bool mb_App_CopyRecCheckedDoc = true;

        // 25.10.2016 - Ukládat aplikační filter pri rychlém nahrání záznamu do konfiguračního souboru
        private static bool mb_App_SaveQuickSelId = true;

        // Hlavní okno - způsob překreslení
        public static int iPrekresleniMainFrm = 1;

        
        /// <summary>
        /// Same lazy pattern as the other App_ getters: the first read triggers LoadSettings, which
        /// re-reads the portable flag from XML. A value assigned through the setter before that
        /// first load is therefore overwritten by the stored one.
        /// </summary>
        public static bool App_IsPortable
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_IsPortable;
            }

            set
            {
                mb_App_IsPortable = value;
            }
        }

        /// <summary>
        /// Does not trigger LoadSettings, so App.Is365 reflects the last licence decoded by
        /// GetTypeOfLicence4; before any load it returns App.AppName unless App.Is365 was set
        /// elsewhere.
        /// </summary>
        public static string App_Name
        {
            get 
            {
                if (App.Is365) return q._9210_Orders;
                else return App.AppName; 
            }
        }

        /// <summary>
        /// Built by GetTypeOfLicence4 from licence fields 2 and 3; empty when the licence is
        /// missing, malformed or expired.
        /// </summary>
        public static string App_RegName
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_RegName;
            }

            set
            {
                ms_App_RegName = value;
            }
        }

        /// <summary>
        /// Assigning string.Empty through the setter makes the next getter call of any App_
        /// property run LoadSettings again.
        /// </summary>
        public static string App_TypeOfLicence
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_TypeOfLicence;
            }

            set
            {
                ms_App_TypeOfLicence = value;
            }
        }

        /// <summary>
        /// Produces display text from PlatnostDo without loading settings, so it is empty until
        /// GetTypeOfLicence4 has decoded a six-field licence.
        /// </summary>
        public static string PlatnostLicence
        {
            get 
            {
                // Checks run in order: year 9998 first, then the never-set DateTime.MinValue, then
                // a date already past, then the formatted date. DateTime.MaxValue, which
                // GetTypeOfLicence4 stores for zero extra days, has year 9999, so it reaches the
                // last branch and is formatted through q._4960_Do.
                if (PlatnostDo.Year == 9998)
                    return q._4940_Neomezena;
                else if (PlatnostDo == DateTime.MinValue)
                    return string.Empty;
                else if (PlatnostDo < System.DateTime.Now)
                    return q._4950_Po_splatnosti;
                else return string.Format(q._4960_Do, PlatnostDo);
            }
        }

        public static int App_PocetLicenci
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_PocetLicenci;
            }

            set
            {
                mi_App_PocetLicenci = value;
            }
        }

        /// <summary>
        /// Read-only; true for either of two spellings of the licence type that GetTypeOfLicence4
        /// can store: the plain enum name Ultimate or fce.ToStringEnums(Verze.Ultimate_Suite).
        /// </summary>
        public static bool App_IsUltimate
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_TypeOfLicence == Verze.Ultimate.ToString() ||
                       ms_App_TypeOfLicence == fce.ToStringEnums(Verze.Ultimate_Suite);
            }
        }

        /// <summary>
        /// LoadSettings maps the stored Theme name to 0 to 5 and falls back to 0 for empty or
        /// unknown names.
        /// </summary>
        public static int App_RibbonTheme
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_RibbonTheme;
            }

            set
            {
                mi_App_RibbonTheme = value;
            }
        }

        public static int App_RibbonOrbStyle
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_RibbonOrbStyle;
            }

            set
            {
                mi_App_RibbonOrbStyle = value;
            }
        }

        /// <summary>
        /// Changed by LoadSettings only for an Ultimate licence; for other licences it keeps its
        /// current value, initially empty.
        /// </summary>
        public static string App_PathToDb
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_PathToDb;
            }

            set
            {
                ms_App_PathToDb = value;
            }
        }

        /// <summary>
        /// LoadSettings does not read this value, so it stays at its initializer false unless the
        /// setter changes it.
        /// </summary>
        public static bool App_OverovatPresAD
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_OverovatPresAD;
            }

            set
            {
                mb_App_OverovatPresAD = value;
            }
        }

        /// <summary>
        /// Not read by LoadSettings; keeps its initializer true unless the setter changes it.
        /// </summary>
        public static bool App_LoginPriOtevreni
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_LoginPriOtevreni;
            }

            set
            {
                mb_App_LoginPriOtevreni = value;
            }
        }

        /// <summary>
        /// Not read by LoadSettings; keeps its initializer false unless the setter changes it.
        /// </summary>
        public static bool App_LoginJenUzivZeSeznamu
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_LoginJenUzivZeSeznamu;
            }

            set
            {
                mb_App_LoginJenUzivZeSeznamu = value;
            }
        }

        /// <summary>
        /// Not read by LoadSettings; keeps its initializer false unless the setter changes it.
        /// </summary>
        public static bool App_ZobrazitJenVlastniKalk
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_ZobrazitJenVlastniKalk;
            }

            set
            {
                mb_App_ZobrazitJenVlastniKalk = value;
            }
        }
        
        /// <summary>
        /// Loaded from the user store with true as the default; WriteValue also refreshes the
        /// cached field when the KontrolaAkt key is written.
        /// </summary>
        public static bool App_KontrolaAkt
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_KontrolaAkt;
            }

            set
            {
                mb_App_KontrolaAkt = value;
            }
        }

        /// <summary>
        /// 13.1.2016
        /// Vuškeré chytáky/kontroly
        /// </summary>
        public static int App_CheckAlerts
        {
            // Getter loads settings first; LoadSettings fills iCheckAlerts from the user store,
            // falling back to 0 when the value is not an integer.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return iCheckAlerts;
            }

            set
            {
                iCheckAlerts = value;
            }
        }

        /// <summary>
        /// 12.1.2016
        /// Mobilni aplikace - Zobrazovani vecí na smartphonu
        /// </summary>
        public static bool App_ZobrCis
        {
            // LoadSettings changes bZobrCis only when the q._4510_Koment entry is non-empty;
            // otherwise the previous value, initially true, is kept.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bZobrCis;
            }

            set
            {
                bZobrCis = value;
            }
        }

        /// <summary>
        /// 8.2.2016
        /// Ulozi sloupce pro zobrazení
        /// </summary>
        public static bool App_SaveHideCol
        {
            // Loaded from the user store, so in portable mode each user file has its own value;
            // true is passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSaveHideCol;
            }

            set
            {
                bSaveHideCol = value;
            }
        }

        /// <summary>
        /// 9.5.2019
        /// Ulozi sloupce pro řazení
        /// </summary>
        public static bool App_SaveSortCol
        {
            // Loaded from the user store with false passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSaveSortCol;
            }

            set
            {
                bSaveSortCol = value;
            }
        }

        /// <summary>
        /// 9.5.2019
        /// Povolit serazeni podtabulek
        /// </summary>
        public static bool App_EnableSortSubTable
        {
            // Loaded from the user store with false passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bEnableSortSubTable;
            }

            set
            {
                bEnableSortSubTable = value;
            }
        }

        /// <summary>
        /// 8.5.2019
        /// Skrývat zaznamy ve spojené tabulce stejneho typu
        /// </summary>
        public static bool App_SpojTabHideSameRec
        {
            // Loaded through the three-argument global reader, so it comes from the registry when
            // not portable and from the base-directory XML when portable.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSpojTabHideSameRec;
            }

            set
            {
                bSpojTabHideSameRec = value;
            }
        }

        /// <summary>
        /// 9.5.2019
        /// Zaznamy ve spojené tabulce pro doklady na 2 radky
        /// </summary>
        public static bool App_SubTableOffSet
        {
            // Loaded the same way as App_SpojTabHideSameRec, through the three-argument global
            // reader with false passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSubTableOffSet;
            }

            set
            {
                bSubTableOffSet = value;
            }
        }

        /// <summary>
        /// LoadSettings reads this through the one-argument global reader, so it always comes from
        /// the base-directory XML, even when the application is not portable.
        /// </summary>
        public static int App_CetnostKontroly
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_CetnostKontroly;
            }

            set
            {
                mi_App_CetnostKontroly = value;
            }
        }

        /// <summary>
        /// Filled from the base-directory XML key q._4390_CDFullPath through fce.NullSafeToString.
        /// </summary>
        public static string App_AutoBackupPath
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_AutoBackupPath;
            }

            set
            {
                ms_App_AutoBackupPath = value;
            }
        }

        /// <summary>
        /// Holds the raw string read from the user store, with no conversion; WriteValue updates it
        /// when the PoslKontrola key is written.
        /// </summary>
        public static string App_PoslKontrola
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_PoslKontrola;
            }

            set
            {
                ms_App_PoslKontrola = value;
            }
        }

        /// <summary>
        /// Returns the cached pattern; WriteValue replaces it immediately when the Format key is
        /// written, so a new format is seen without reloading.
        /// </summary>
        public static string App_NumberFormat
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_NumberFormat;
			}

            set
            {
                ms_App_NumberFormat = value;
            }
        }

        /// <summary>
        /// Reused in three steps: LoadSettings stores the encrypted licence here, GetTypeOfLicence4
        /// replaces it with the decrypted text, and LoadSettings then overwrites it with the
        /// application key used for checkActivation.
        /// </summary>
        private static string ms_App_Key = string.Empty;
        /// <summary>
        /// Key passed to fce.Decrypt when GetTypeOfLicence4 decodes the licence string.
        /// </summary>
        private static string ms_App_LicenceKey = q._9171_Classtpv0000tpv;
        /// <summary>
        /// Write-only; the value is overwritten again the next time LoadSettings runs.
        /// </summary>
        public static string App_Key
        {
            set
            {
                ms_App_Key = value;
            }
        }

        private static bool mb_App_ZmenitStavPoptavky = true;

        /// <summary>
        /// LoadSettings uses Boolean.Parse only after fce.IsBoolean accepts the stored text,
        /// otherwise it sets true.
        /// </summary>
        public static bool App_ZmenitStavPoptavky
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_ZmenitStavPoptavky;
            }

            set
            {
                mb_App_ZmenitStavPoptavky = value;
            }
        }

        /// <summary>
        /// Initial value equals the fallback LoadSettings uses when the PolePopt entry is empty.
        /// </summary>
        private static string ms_App_PolePoptavky = q._5550_PPSRPolePopt;

        public static string App_PolePoptavky
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return ms_App_PolePoptavky;
            }

            set
            {
                ms_App_PolePoptavky = value;
            }
        }

        private static int mi_App_ZmenaPolePoptNa = 1;

        /// <summary>
        /// LoadSettings stores the parsed integer when fce.IsInteger accepts the stored text and 1
        /// otherwise.
        /// </summary>
        public static int App_ZmenaPolePoptNa
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_ZmenaPolePoptNa;
            }

            set
            {
                mi_App_ZmenaPolePoptNa = value;
            }
        }


        /// <summary>
        /// Loaded from the base-directory XML with false passed as the default, while the field
        /// initializer is true, so the value after a load can differ from the value before it.
        /// </summary>
        public static bool App_OdesilatErrReport
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bOdesilatErrReport;
            }

            set
            {
                bOdesilatErrReport = value;
            }
		}

        /// <summary>
        /// The storage key is App.DbName plus "_DefaultTable", so each database keeps its own
        /// default table; the getter returns -1 when none is stored.
        /// </summary>
        public static int App_DefaultTable
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return iDefaultTable;
            }

            set
            {
                iDefaultTable = value;
            }
        }

        /// <summary>
        /// Filled from the base-directory XML key q._4020_DefaultLogOut with fallback 30.
        /// </summary>
        public static int App_LogOutMin
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_LogOutMin;
            }

            set
            {
                mi_App_LogOutMin = value;
            }
        }

        /// <summary>
        /// Filled from the base-directory XML key q._4010_ReloadTime with fallback 15.
        /// </summary>
        public static int App_AutoRefresh
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_AutoRefresh;
            }

            set
            {
                mi_App_AutoRefresh = value;
            }
        }

        /// <summary>
        /// Loaded from the base-directory XML with false passed as the default.
        /// </summary>
        public static bool App_AlignLeft
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_AlignLeft;
            }

            set
            {
                mb_App_AlignLeft = value;
            }
        }

        /// <summary>
        /// Loaded from the base-directory XML with true passed as the default, matching its
        /// initializer.
        /// </summary>
        public static bool App_AlignRightLabel
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_AlignRightLabel;
            }

            set
            {
                mb_App_AlignRightLabel = value;
            }
        }

        /// <summary>
        /// Loaded from the user store with true passed as the default.
        /// </summary>
        public static bool App_AlternateRowsStyle
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bAlternateRowsStyle;
            }

            set
            {
                bAlternateRowsStyle = value;
            }
        }


        /// <summary>
        /// Loaded from the user store with false passed as the default.
        /// </summary>
        public static bool App_UseBorderSelectedRow
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bUseBorderSelectedRow;
            }

            set
            {
                bUseBorderSelectedRow = value;
            }
        }

        /// <summary>
        /// Loaded from the user store with false passed as the default; App_RowHeight is loaded
        /// alongside it.
        /// </summary>
        public static bool App_ManualSizeRowsMode
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bManualSizeRowsMode;
            }
            set
            {
                bManualSizeRowsMode = value;
            }
        }

        /// <summary>
        /// Loaded from the user store; the value falls back to 22 when not an integer.
        /// </summary>
        public static int App_RowHeight
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return iRowHeight;
            }
            set
            {
                iRowHeight = value;
            }
        }

        /// <summary>
        /// Loaded from the base-directory XML key q._4340_SaveEmailHist with false passed as the
        /// default.
        /// </summary>
        public static bool App_SaveEmailHistory
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_SaveEmailHistory;
            }

            set
            {
                mb_App_SaveEmailHistory = value;
            }
        }

        /// <summary>
        /// Loaded from the base-directory XML key q._4070_UlozSablonu with false passed as the
        /// default.
        /// </summary>
        public static bool App_UlozeniSablony
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_UlozeniSablony;
            }

            set
            {
                mb_App_UlozeniSablony = value;
            }
        }

        /// <summary>
        /// LoadSettings assigns this only when the stored value is an integer, so a missing value
        /// keeps the previous one, initially 0.
        /// </summary>
        public static int App_VelPisma
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mi_App_VelPisma;
            }

            set
            {
                mi_App_VelPisma = value;
            }
        }

        /// <summary>
        /// Loaded through the three-argument global reader, accepted only when fce.IsBoolean
        /// passes, else set to false.
        /// </summary>
        public static bool App_DisableMouseWheel
        {
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_DisableMouseWheel;
            }
            set
            {
                mb_App_DisableMouseWheel = value;
            }
        }

        /// <summary>
        /// 4.2.2016
        /// 1. Automaticky vytvořit složku pro ukládání dokumentů
        /// </summary>
        public static bool App_AutoFolder
        {
            // Loaded from the base-directory XML key q._4360_AutoFolder with false passed as the
            // default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bAutoFolder;
            }
            set
            {
                bAutoFolder = value;
            }
        }

        /// <summary>
        /// 4.2.2016
        /// 2. Ukladat dokumenty do aplikační složky
        /// </summary>
        public static bool App_SaveToAppFolder
        {
            // When true, App_PathForDoc ignores the stored document path and returns the PDF
            // folder under the base directory.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSaveToAppFolder;
            }
            set
            {
                bSaveToAppFolder = value;
            }
        }

        /// <summary>
        /// 5.2.2016
        /// 3. Cesta pro ukladani dokumentu
        /// </summary>
        public static string App_PathForDoc
        {
            // Result depends on App_SaveToAppFolder, read through its own getter, at every call
            // rather than on a value fixed at load time.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }

                // Example: with App_SaveToAppFolder true and the base directory C:\App\, the
                // result is C:\App\PDF; with it false, the stored PathForDoc is returned, possibly
                // empty.
                if (App_SaveToAppFolder)
                {
                    return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PDF");
                }
                else
                {
                    return PathForDoc;
                }
            }
            // The setter always stores into PathForDoc, even while App_SaveToAppFolder makes the
            // getter ignore it.
            set
            {
                PathForDoc = value;
            }
        }


        /// <summary>
        /// 5.2.2016
        /// 4. Prikaz k tisku dokumentu
        /// </summary>
        public static bool App_SaveTxtFileToPath
        {
            // Loaded from the base-directory XML key q._4500_SaveTxtFileToPath with false passed
            // as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return saveTxtFileToPath;
            }

            set
            {
                saveTxtFileToPath = value;
            }
        }


        /// <summary>
        /// 6.10.2016
        /// 5. Dynamicka sirka sloupcu zahlavi
        /// </summary>
        public static bool App_SirkaVcZahl
        {
            // Loaded from the base-directory XML key q._4540_SirkaVcZahlavi with false passed as
            // the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bSirkaVcZahl;
            }

            set
            {
                bSirkaVcZahl = value;
            }
        }

        /// <summary>
        /// 18.11.2016
        /// Export do xlsx - Sloučená tabulka - ponechat package otevřen
        /// </summary>
        public static bool App_ExportXlsxSpojTVse
        {
            // Loaded from the base-directory XML key q._4370_ExportXLSXSpojTabVse with false
            // passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bExportXlsxSpojTVse;
            }

            set
            {
                bExportXlsxSpojTVse = value;
            }
        }

        /// <summary>
        /// 20.11.2016
        ///  Show Group By Column - 
        /// </summary>
        public static bool App_ShowGroupByCol
        {
            // Loaded from the base-directory XML key q._4400_ShowGroupRowsByCol with false passed
            // as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bShowGroupByCol;
            }

            set
            {
                bShowGroupByCol = value;
            }
        }

        /// <summary>
        /// 20.6.2020
        ///  Show Star Column - 
        /// </summary>
        public static bool App_ShowStornoCol
        {
            // Loaded from the base-directory XML key q._4410_ShowStornoRowsByCol with false passed
            // as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bShowStornoCol;
            }

            set
            {
                bShowStornoCol = value;
            }
        }


        /// <summary>
        /// 20.6.2020
        ///  Enable Storno in records, that was checked - That record was used in other tabs :)
        /// </summary>
        public static bool App_EnableStornoRecordInUse
        {
            // Loaded from the base-directory XML key q._4430_EnableStornoRecordInUse with false
            // passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bEnableStornoRecordInUse;
            }

            set
            {
                bEnableStornoRecordInUse = value;
            }
        }

        /// <summary>
        /// 20.12.2016
        ///  Vymazat filter pri prechodu do jiného záznamu (., -,sq,nq) - 
        /// </summary>
        public static bool App_ClearFilter
        {
            // Loaded from the base-directory XML key q._4420_ClearFilter with false passed as the
            // default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return bClearFilter;
            }

            set
            {
                bClearFilter = value;
            }
        }


        /// <summary>
        /// 25.10.2019
        ///  Uložit filter pri okamžité navigaci - 
        /// </summary>
        public static bool App_SaveQuickLoadFilter
        {
            // Loaded from the user store with true passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_SaveQuickLoadFilter;
            }

            set
            {
                mb_App_SaveQuickLoadFilter = value;
            }
        }

        /// <summary>
        /// 3.12.2019
        ///  Sejmout check doc po vytvoření nového záznamu - Working doc fcebase
        /// </summary>
        public static bool App_CopyRecCheckedDoc
        {
            // Loaded from the user store with true passed as the default.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_CopyRecCheckedDoc;
            }

            set
            {
                mb_App_CopyRecCheckedDoc = value;
            }
        }


        /// <summary>
        /// 25.10.2019
        ///  Uložit filter pri okamžité navigaci - 
        /// </summary>
        public static bool App_SaveQuickSelId
        {
            // LoadSettings does not read this value, so it keeps its initializer true unless the
            // setter changes it.
            get
            {
                if (ms_App_TypeOfLicence == string.Empty)
                {
                    LoadSettings();
                }
                return mb_App_SaveQuickSelId;
            }

            set
            {
                mb_App_SaveQuickSelId = value;
            }
        }


        /// <summary>
        /// Reads every setting into the static fields. The order matters: the portable flag must
        /// come first because each three-argument and user read branches on it, and the licence
        /// must be decoded before the App_ setters and App_IsUltimate are used, so none of them
        /// reloads. Values missing from storage fall back to defaults, and a few keep their
        /// previous value instead.
        /// </summary>
        public static void LoadSettings()
        {
            // z předchozí verze - ale je v parametrech i v registrech - musí se načíst dříve:
            string sValue;
            // One cXML and one ModifyRegistry are shared by most reads; the user reads repoint x
            // to the user file, while the two-argument global reads switch it to the base
            // directory only for the duration of the read.
            cXML x = new cXML();
            ModifyRegistry myReg = new ModifyRegistry();

            // zda je aplikace v prenosném režimu
            sValue = x.GetValueFromNod(AppSettings.RegKey.Portable.ToString());
            // Compared case-insensitively through ToUpper, so "true", "True" and "TRUE" all enable
            // portable mode; anything else, including a missing node, disables it.
            if (!string.IsNullOrEmpty(sValue) && sValue.ToUpper() == "TRUE")
            {
                mb_App_IsPortable = true;
            }
            else
            {
                mb_App_IsPortable = false;
            }

            // 4.11.2019 - Aplikační klíč

            // Zda je aplikace aktivována
            sValue = GetValueFromGlobalXML(((RegKey)AppSettings.RegKey.Key).ToString(), x, myReg);

            // 4.11.2019 - 365 verze
            string mainValue365 = fce.NullSafeToString(GetValueFromGlobalXML(((RegKey)AppSettings.RegKey.Key365).ToString(), x, myReg));

            // The encrypted licence is parked here before decoding; GetTypeOfLicence4 overwrites
            // it with the decrypted text when decryption yields something.
            ms_App_Key = sValue;
            // The 365 attribute is forwarded only when it is exactly 32 characters; any other
            // length is passed as empty, so App.Is365 ends up false.
            GetTypeOfLicence4(sValue, mainValue365.Length == 32 ? mainValue365 : string.Empty);
            // Replaces the licence text with the application key, which is the value
            // checkActivation is derived from.
            ms_App_Key = GetValueFromGlobalXML(q._4860_AplikacniKey, x, myReg);
            // fce.ReturnBoolean is called throughout with the default as the second argument,
            // which matches each field's initializer in most calls (true for AlignRightLabel,
            // SaveHideCol, KontrolaAkt).
            checkActivation = fce.ReturnBoolean(fce.NullSafeToString(ms_App_Key), true, true, false);

            // One-argument global reads like this one always go to the base-directory XML, even in
            // registry mode; only the three-argument calls switch to the registry.
            sValue = GetValueFromGlobalXML(((RegKey)AppSettings.RegKey.CetnostKontroly).ToString());
            mi_App_CetnostKontroly = fce.IsInteger2(sValue, 30);
            // Uses the App_LogOutMin setter; this does not recurse into LoadSettings because
            // setters never load and the licence type is already set.
            sValue = GetValueFromGlobalXML(q._4020_DefaultLogOut);
            App_LogOutMin = fce.IsInteger2(sValue, 30);
            sValue = GetValueFromGlobalXML(q._4010_ReloadTime);
            App_AutoRefresh = fce.IsInteger2(sValue, 15);
            sValue = GetValueFromGlobalXML(q._4070_UlozSablonu);
            App_UlozeniSablony = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromGlobalXML(q._4090_OdesErrReport);
            App_OdesilatErrReport = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromGlobalXML(q._4370_ExportXLSXSpojTabVse);
            App_ExportXlsxSpojTVse = fce.ReturnBoolean(sValue, false, true, false);

            // 20.11.2016
            sValue = GetValueFromGlobalXML(q._4400_ShowGroupRowsByCol);
            App_ShowGroupByCol = fce.ReturnBoolean(sValue, false, true, false);

            // 20.6.2020
            sValue = GetValueFromGlobalXML(q._4410_ShowStornoRowsByCol);
            App_ShowStornoCol = fce.ReturnBoolean(sValue, false, true, false);
            // 20.6.2020
            sValue = GetValueFromGlobalXML(q._4430_EnableStornoRecordInUse);
            App_EnableStornoRecordInUse = fce.ReturnBoolean(sValue, false, true, false);

            // 20.12.2016
            sValue = GetValueFromGlobalXML(q._4420_ClearFilter);
            // The footer value is read and converted directly, without touching sValue, so the
            // ClearFilter value read just before is still in sValue for the next line.
            bWriteFooter = fce.ReturnBoolean(GetValueFromGlobalXML(q._4800_Footer), true, false, false);
            App_ClearFilter = fce.ReturnBoolean(sValue, false, true, false);

            // Id zmena stavu poptavky na pole nn/neobj/gg
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.Id_ZmenaPolePopt.ToString(), x, myReg);
            if (fce.IsInteger(sValue)) mi_App_ZmenaPolePoptNa = int.Parse(sValue);
            else mi_App_ZmenaPolePoptNa = 1;
            // Zmenit stav poptavky pri nove zakazce
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.ZmenitStavPopt.ToString(), x, myReg);
            if (fce.IsBoolean(sValue, false, false)) mb_App_ZmenitStavPoptavky = Boolean.Parse(sValue);
            else mb_App_ZmenitStavPoptavky = true;
            // Pole pro zjisteni stavu poptavky
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.PolePopt.ToString(), x, myReg);
            if (string.IsNullOrEmpty(sValue)) ms_App_PolePoptavky = q._5550_PPSRPolePopt;
            else ms_App_PolePoptavky = sValue;

            // 4.10.2019 - Parametr, jestli se stále ukazují vedlejší okna, nebo se zobrazení změní
            sValue = GetValueFromGlobalXML(q._4040_ZmenaPrekresleni, x, myReg);
            // Falls back to 2, so after a load with no stored value the field no longer has its
            // initial 1.
            iPrekresleniMainFrm = fce.IsInteger2(sValue, 2);

            // Cetnost aktualizace zalohy
            sValue = GetValueFromGlobalXML(q._4002_AutoBackupFreq);
            // The current field value is the fallback, so a missing entry keeps a value from a
            // previous load.
            iCetnostZalohyDb = fce.IsInteger2(sValue, iCetnostZalohyDb);
            sValue = GetValueFromGlobalXML(q._3992_MaxBackupvCD);
            iMaxPocZaloh = fce.IsInteger2(sValue, iMaxPocZaloh);

            sValue = GetValueFromGlobalXML(q._4390_CDFullPath);
            ms_App_AutoBackupPath = fce.NullSafeToString(sValue);

            sValue = GetValueFromGlobalXML(q._4470_EmptyPsw);
            // App.EmptyPsw is assigned only when an entry exists; with no entry its previous value
            // stays untouched.
            if (!string.IsNullOrEmpty(fce.NullSafeToString(sValue)))
            {
                App.EmptyPsw = fce.ReturnBoolean(sValue, false, true, false);
            }

            // Priority for App.DbPsw: the stored encrypted password decrypted with
            // q._99_Publicclass, else SQL_PWD when it is non-empty, else an empty string.
            sValue = GetValueFromGlobalXML(q._4430_DbPsw);
            if (!string.IsNullOrEmpty(sValue))
                App.DbPsw = fce.Decrypt(sValue, q._99_Publicclass, true);
            else if (!string.IsNullOrEmpty(SQL_PWD))
                App.DbPsw = SQL_PWD;
            else
                App.DbPsw = string.Empty;

            #region SMTP

            // SMTP values use the two-argument global reader with the shared x, so they always
            // come from the base-directory XML and x gets its previous path back after each read.
            se_host = GetValueFromGlobalXML(q._4440_SmtpHost, x);
            se_port = fce.IsInteger2(GetValueFromGlobalXML(q._4320_SmtpPort, x), 0);
            se_displayName = GetValueFromGlobalXML(q._4240_DisplayName, x);
            se_from = GetValueFromGlobalXML(q._4245_FromEmail, x);
            se_psw = GetValueFromGlobalXML(q._4240_DisplayPsw, x);
            se_ssl = fce.ReturnBoolean(GetValueFromGlobalXML(q._4490_EnableSSL, x), false, true, false);

            sValue = GetValueFromGlobalXML(q._4340_SaveEmailHist);
            App_SaveEmailHistory = fce.ReturnBoolean(sValue, false, true, false);

            se_separate = fce.ReturnBoolean(GetValueFromGlobalXML(q._4380_SendSeparate, x), false, true, false);
            se_replyToLogUser = fce.ReturnBoolean(GetValueFromGlobalXML(q._4289_ReplyTo, x), false, true, false);
            se_subject = GetValueFromGlobalXML(q._4299_Subject, x);
            se_sendByImap = fce.ReturnBoolean(GetValueFromGlobalXML(q._4280_SendByImap, x), false, true, false);

            #endregion

            sValue = GetValueFromGlobalXML(q._4330_AlignLeft);
            App_AlignLeft = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromGlobalXML(q._4520_AlignRightLabel);
            // Passes true as the default, unlike the neighbouring alignment setting, matching the
            // true initializer of mb_App_AlignRightLabel.
            App_AlignRightLabel = fce.ReturnBoolean(sValue, true, true, false);

            // 6.10.2016
            sValue = GetValueFromGlobalXML(q._4540_SirkaVcZahlavi);
            App_SirkaVcZahl = fce.ReturnBoolean(sValue, false, true, false);

            sValue = GetValueFromGlobalXML(q._4510_Koment);
            // Only a non-empty entry changes App_ZobrCis; an empty one keeps the current value.
            if (!string.IsNullOrEmpty(sValue))
            {
                App_ZobrCis = fce.ReturnBoolean(sValue, true, true, false);
            }

            sValue = GetValueFromGlobalXML(q._4360_AutoFolder);
            App_AutoFolder = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromGlobalXML(q._4350_PathForDoc);
            // Stored through the App_PathForDoc setter, which writes the raw PathForDoc field
            // regardless of the save-to-application-folder flag read two lines later.
            App_PathForDoc = fce.NullSafeToString(sValue);

            sValue = GetValueFromGlobalXML(q._4500_SaveTxtFileToPath);
            App_SaveTxtFileToPath = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromGlobalXML(q._4480_SaveToAppFolder);
            App_SaveToAppFolder = fce.ReturnBoolean(sValue, false, true, false);

            // Format cisel
            sValue = GetValueFromUserXML(AppSettings.RegKey.Format.ToString(), x, myReg);
            // From here on values come from the user store: the user XML file in portable mode,
            // the registry otherwise.
            if (String.IsNullOrEmpty(sValue)) ms_App_NumberFormat = "### ### ##0.00";
            else ms_App_NumberFormat = sValue;

            // Example: with App.DbName "Main" the key read is "Main_DefaultTable"; a value of "3"
            // gives 3, an empty or non-numeric value gives -1.
            sValue = GetValueFromUserXML(App.DbName + "_" + AppSettings.RegKey.DefaultTable.ToString(), x, myReg);
            if (fce.IsInteger(sValue)) iDefaultTable = int.Parse(sValue);
            else iDefaultTable = -1;

            // 11.3.2016
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.DisableMouseWheel.ToString(), x, myReg);
            // Boolean.Parse runs only after fce.IsBoolean accepts the text, so it does not throw
            // here.
            if (fce.IsBoolean(sValue, false, false)) mb_App_DisableMouseWheel = Boolean.Parse(sValue); else mb_App_DisableMouseWheel = false;

            // 8.5.2019
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.SpojTabHideSameRec.ToString(), x, myReg);
            bSpojTabHideSameRec = fce.ReturnBoolean(sValue, false, true, false);

            // 9.5.2019
            sValue = GetValueFromGlobalXML(AppSettings.RegKey.SubTableOffSet.ToString(), x, myReg);
            bSubTableOffSet = fce.ReturnBoolean(sValue, false, true, false);

            // True is passed as the default, matching bSaveHideCol's initializer.
            sValue = GetValueFromUserXML(AppSettings.RegKey.SaveHideCol.ToString(), x, myReg);
            bSaveHideCol = fce.ReturnBoolean(sValue, true, true, false);

            // 9.5.2019
            sValue = GetValueFromUserXML(AppSettings.RegKey.SaveSortCol.ToString(), x, myReg);
            bSaveSortCol = fce.ReturnBoolean(sValue, false, true, false);

            // 9.5.2019
            sValue = GetValueFromUserXML(AppSettings.RegKey.EnableSortSubTable.ToString(), x, myReg);
            bEnableSortSubTable = fce.ReturnBoolean(sValue, false, true, false);

            // 25.10.2019
            sValue = GetValueFromUserXML(AppSettings.RegKey.SaveQuickLoadFilter.ToString(), x, myReg);
            mb_App_SaveQuickLoadFilter = fce.ReturnBoolean(sValue, true, true, false);

            // 3.12.2019
            sValue = GetValueFromUserXML(AppSettings.RegKey.CopyRecCheckedDoc.ToString(), x, myReg);
            mb_App_CopyRecCheckedDoc = fce.ReturnBoolean(sValue, true, true, false);

            // 16.5.2016
            sValue = GetValueFromUserXML(q._5010_AlternateRows, x, myReg);
            // Row appearance settings come in order from the user store: alternating rows (default
            // true), selected-row border and manual sizing (both false), and row height (fallback
            // 22).
            bAlternateRowsStyle = fce.ReturnBoolean(sValue, true, true, false);
            sValue = GetValueFromUserXML(q._4770_BorderRow, x, myReg);
            bUseBorderSelectedRow = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromUserXML(q._4710_ManualSizeRowsMode, x, myReg);
            bManualSizeRowsMode = fce.ReturnBoolean(sValue, false, true, false);
            sValue = GetValueFromUserXML(q._4730_RowsSize, x, myReg);
            iRowHeight = fce.IsInteger2(sValue, 22);

            // Vnejsi stylizace okna
            sValue = GetValueFromUserXML(AppSettings.RegKey.Styl.ToString(), x, myReg);
            // An empty value and a non-integer value both give 3.
            if (string.IsNullOrEmpty(sValue)) mi_App_RibbonOrbStyle = 3; else mi_App_RibbonOrbStyle = fce.IsInteger2(sValue, 3);

            // aktualni tema vzhledu
            sValue = GetValueFromUserXML(AppSettings.RegKey.Theme.ToString(), x, myReg);
            // The empty case is also covered by the final else of the chain below, which sets 0
            // for any name not matched.
            if (string.IsNullOrEmpty(sValue)) mi_App_RibbonTheme = 0;
            if (sValue == q._4810_Dark) mi_App_RibbonTheme = 0;
            else if (sValue == q._4820_Light) mi_App_RibbonTheme = 1;
            else if (sValue == q._4830_Blue) mi_App_RibbonTheme = 2;
            else if (sValue == q._4840_Red) mi_App_RibbonTheme = 3;
            else if (sValue == q._4850_Lila) mi_App_RibbonTheme = 4;
            else if (sValue == q._4860_Sand) mi_App_RibbonTheme = 5;
            else mi_App_RibbonTheme = 0;

            // Velikost pisma listboxu
            sValue = GetValueFromUserXML(AppSettings.RegKey.VelPisma.ToString(), x, myReg);
            // No else branch: a missing or non-integer value leaves mi_App_VelPisma as it was
            // before the load.
            if (fce.IsInteger(sValue)) mi_App_VelPisma = int.Parse(sValue);

            // Check all alerts
            sValue = GetValueFromUserXML(AppSettings.RegKey.CheckAlerts.ToString(), x, myReg);
            // Goes through the App_CheckAlerts setter, which stores into iCheckAlerts without
            // loading.
            App_CheckAlerts = fce.IsInteger2(sValue, 0);

            // P1
            // posledni provedena kontola
            sValue = GetValueFromUserXML(((RegKey)AppSettings.RegKey.PoslKontrola).ToString(), x, myReg);
            // Stored as read, with no fallback or conversion.
            ms_App_PoslKontrola = sValue;

            // Kontrola aktualizaci
            sValue = GetValueFromUserXML(((RegKey)AppSettings.RegKey.KontrolaAkt).ToString(), x, myReg);
            // True is passed as the default, matching the field's initializer.
            mb_App_KontrolaAkt = fce.ReturnBoolean(sValue, true, true, false);
            
            // P1
            // Zda je to ultimate verze
            if (App_IsUltimate)
            {
                // pokud je serverová, je tam uložena i cesta k adresáři s databází
                sValue = GetValueFromGlobalXML(((RegKey)AppSettings.RegKey.PathToDb).ToString());
                // Only for an Ultimate licence: a non-empty stored database path is kept only if
                // the directory exists; otherwise a message box is shown and the path is cleared,
                // leaving the empty string to stand for the default location.
                if (!string.IsNullOrEmpty(sValue))
                {
                    // ověří, že existuje
                    if (Directory.Exists(sValue))
                    {
                        ms_App_PathToDb = sValue;
                    }
                    else
                    {
                        // Shown from inside LoadSettings, so the first App_ getter read with a
                        // missing directory can show this box on whichever thread made the call.
                        MessageBox.Show(q._5060_CestaNotExists, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        // pak už se prostě použije defaultní cesta
                        ms_App_PathToDb = string.Empty;
                    }
                }
                else
                {
                    // pak už se prostě použije defaultní cesta
                    ms_App_PathToDb = string.Empty;
                }
            }
        }

        /// <summary>
        /// Decodes the licence into type, registered name, licence count, expiry and the 365 flag.
        /// It first resets everything to Lite with no name and count 0, so any early exit leaves
        /// those values. Exceptions are logged and swallowed, keeping whatever was assigned before
        /// the failing step.
        /// </summary>
        public static void GetTypeOfLicence4(string sValue, string sValue365)
        {
            // Resetting before the try means ms_App_TypeOfLicence is never empty after this call,
            // which is what stops the lazy getters from reloading.
            ms_App_RegName = string.Empty;
            ms_App_TypeOfLicence = Verze.Lite.ToString();
            mi_App_PocetLicenci = 0;

            // rozlouštění zadané licence
            try
            {
                // An empty or null licence leaves the Lite defaults; App.Is365 and PlatnostDo are
                // then not touched.
                if (!string.IsNullOrEmpty(sValue))
                {
                    // The decrypted text replaces ms_App_Key; LoadSettings overwrites that field
                    // again right after this method returns.
                    ms_App_Key = fce.Decrypt(sValue, ms_App_LicenceKey, true);
                    if (!string.IsNullOrEmpty(ms_App_Key))
                    {
                        string[] sPom;
                        sPom = ms_App_Key.Split('|');
                        // Exactly six '|'-separated fields are required; any other count silently
                        // keeps the Lite defaults.
                        if (sPom.Length == 6)
                        {
                            // 4.11.2019 - zjisteni z klice, zda se jedna o atributy verze 365
                            // 32 znaku = 365 verze atribut v rozsirujicim atributu. V null a prazdne hodnote 0 znaku . Vše ostatní = neplatný klíč
                            App.Is365 = sValue365.Length == 32 ? true : false;
                            string[] iPomPlatDo;
                            string sPomCislo;
                            DateTime dPlatDo;
                            int i_Pom;
                            // Field 4 is a day.month.year date; the pieces are passed to DateTime
                            // in reverse order, so "5.3.2020" yields year 2020, month 3, day 5.
                            // Fewer than three pieces or non-numbers throw into the catch.
                            iPomPlatDo = sPom[4].Trim().Split('.');
                            dPlatDo = new DateTime(int.Parse(iPomPlatDo[2].ToString()), int.Parse(iPomPlatDo[1].ToString()), int.Parse(iPomPlatDo[0].ToString()));
                            sPomCislo = sPom[5];
                            // Field 5 is read as a day count with -1 as the fallback argument.
                            i_Pom = fce.IsInteger2(sPomCislo, -1);
                            if (i_Pom == 0)
                            {
                                // A count of 0 means no expiry: DateTime.MaxValue, which also
                                // makes the validity test below pass.
                                dPlatDo = DateTime.MaxValue;
                            }
                            else
                            {
                                // Any other count extends the date, for example field 4 dated day
                                // 1 with count 30 gives day 31; the -1 fallback moves it one day
                                // earlier.
                                dPlatDo = dPlatDo.AddDays(i_Pom);
                            }

                            // The expiry is recorded even when the check below fails, so
                            // PlatnostLicence can still report the licence as overdue.
                            PlatnostDo = dPlatDo;

                            // Strictly later than tomorrow: a licence ending tomorrow already
                            // counts as expired, and then the name, type and count keep their Lite
                            // defaults.
                            if (dPlatDo > DateTime.Today.AddDays(1))
                            {
                                // The result is discarded; a non-integer field 1 makes this throw,
                                // which ends the method through the catch before the name and type
                                // are set.
                                int.Parse(sPom[1]);
                                // The name is field 2, with " - " and field 3 appended unless
                                // field 3 equals q._4810_Dark.
                                ms_App_RegName = sPom[2] + (sPom[3] != q._4810_Dark ? " - " + sPom[3] : string.Empty);
                                // Field 0 selects the type by comparison with q._4810_Dark,
                                // q._4820_Light and q._4830_Blue; any other value keeps Lite while
                                // the name and count are still set.
                                if (sPom[0] == q._4810_Dark)
                                {
                                    ms_App_TypeOfLicence = Verze.Ultimate.ToString();
                                }
                                else if (sPom[0] == q._4820_Light)
                                {
                                    ms_App_TypeOfLicence = Verze.Pro.ToString();
                                }
                                else if (sPom[0] == q._4830_Blue)
                                {
                                    // For this type the name is reset to field 2 alone, dropping
                                    // the suffix built above.
                                    ms_App_TypeOfLicence = fce.ToStringEnums(Verze.Ultimate_Suite);
                                    ms_App_RegName = sPom[2];
                                }

                                // Field 3 must be an integer; otherwise int.Parse throws after the
                                // name and type are already set, and the count stays 0.
                                mi_App_PocetLicenci = int.Parse(sPom[3]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with false as the third argument, then the method returns with whatever
                // state had been set before the exception.
                new ErrToLog(ex, q._4680_CoeMa_PRAC, false, App.AppName);
                return;
            }
        }

        /// <summary>
        /// Reads a per-user value. Note that in portable mode x.Path is left pointing at the user
        /// file after the call, which affects later uses of the same cXML by the caller.
        /// </summary>
        public static string GetValueFromUserXML(string sKey, cXML x, ModifyRegistry myReg)
        {

            // XML element names cannot start with a digit, so such keys get the q._9511_ForChk
            // prefix; it is applied in registry mode too, so the same key name is used in both
            // stores. sKey must not be null, since Substring would then throw.
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            // fce.pathToFile() decides which user file is read; the path is set on each call
            // rather than trusted from the caller's x.
            if (mb_App_IsPortable)
            {
                // ověření uživatele
                x.Path = fce.pathToFile();

                return x.GetValueFromNod(q._51_usr + "/" + sKey);
            }
            else
            {
                // In registry mode the cXML argument is not used at all.
                return myReg.Read(sKey);
            }
        }

        /// <summary>
        /// Same routing as the overload above, but it builds its own cXML or ModifyRegistry, so the
        /// caller's objects are not affected.
        /// </summary>
        public static string GetValueFromUserXML(string sKey)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }
            
            if (mb_App_IsPortable)
            {
                cXML x = new cXML();
                x.Path = fce.pathToFile();
                return x.GetValueFromNod(q._51_usr + "/" + sKey);
            }
            else
            {
                ModifyRegistry myReg = new ModifyRegistry();
                return myReg.Read(sKey);
            }
        }

        /// <summary>
        /// Always reads the base-directory XML, even when the application is not portable, because
        /// it never consults the registry.
        /// </summary>
        public static string GetValueFromGlobalXML(string sKey)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            // x se musí povždy vytvořit - nelze použít stávající x, protože by se tam v některých případech musela sbírat informace k uživateli!!!!
            cXML x = new cXML();
            return GetValueFromGlobalXML(sKey, x);
        }

        /// <summary>
        /// Reads from the base-directory XML through the caller's cXML and restores its previous
        /// path afterwards, so x can go on being used for user reads.
        /// </summary>
        public static string GetValueFromGlobalXML(string sKey, cXML x)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            // AppDomain.CurrentDomain.BaseDirectory is where the global file is looked up; the
            // path is changed only when different from the current one.
            string sCurrentPath = AppDomain.CurrentDomain.BaseDirectory;
            string sOldPath = x.Path;
            string sValue = string.Empty;

            if (sOldPath != sCurrentPath)
            {
                x.Path = sCurrentPath;
            }
            sValue = x.GetValueFromNod(q._51_usr + "/" + sKey);
            // Restored unconditionally, which is why the shared x in LoadSettings still points at
            // the user file after the SMTP reads.
            x.Path = sOldPath;
            return sValue;
        }

        /// <summary>
        /// Portable mode reads the base-directory XML through the two-argument overload; otherwise
        /// the registry is read. The prefix check is repeated there and only adds the prefix again
        /// if the prefixed key still starts with a digit.
        /// </summary>
        public static string GetValueFromGlobalXML(string sKey, cXML x, ModifyRegistry myReg)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            if (mb_App_IsPortable)
            {
                return GetValueFromGlobalXML(sKey, x);
            }
            else
            {
                // In registry mode global and user values share the same ModifyRegistry lookup, so
                // a key name means the same entry through either reader.
                return myReg.Read(sKey);
            }
        }

        /// <summary>
        /// Stores a per-user value without updating any cached field, so a matching App_ property
        /// keeps its old value until the next LoadSettings. In portable mode x.Path is left at the
        /// user file.
        /// </summary>
        public static void WriteValueToUserXML(string sKey, string sValue, cXML x, ModifyRegistry myReg)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            if (mb_App_IsPortable)
            {
                // zápis do uživatelského xml podle toho, kdo je zrovna přihlášený
                x.Path = fce.pathToFile();
                // Nodes go under the q._51_usr element, the same place the user readers look.
                x.WriteValue(q._51_usr + "/" + sKey, sValue);
            }
            else
            {
                myReg.Write(sKey, sValue);
            }
        }

        /// <summary>
        /// Like the four-argument overload but with its own cXML or ModifyRegistry.
        /// </summary>
        public static void WriteValueToUserXML(string sKey, string sValue)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            if (mb_App_IsPortable)
            {
                // zápis do uživatelského xml podle toho, kdo je zrovna přihlášený
                cXML x = new cXML();
                x.Path = fce.pathToFile();
                x.WriteValue(q._51_usr + "/" + sKey, sValue);
            }
            else
            {
                ModifyRegistry myReg = new ModifyRegistry();
                myReg.Write(sKey, sValue);
            }
        }

        /// <summary>
        /// Stores a value the same way as WriteValueToUserXML and then refreshes the cached field
        /// for the three keys that are cached here: Format, KontrolaAkt and PoslKontrola.
        /// </summary>
        public static void WriteValue(string sKey, string sValue, cXML x, ModifyRegistry myReg)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            if (mb_App_IsPortable)
            {
                // zápis do uživatelského xml podle toho, kdo je zrovna přihlášený
                x.Path = fce.pathToFile();
                x.WriteValue(q._51_usr + "/" + sKey, sValue);
            }
            else
            {
                myReg.Write(sKey, sValue);
            }

            // Comparing after the prefix step is harmless for these keys because enum names start
            // with a letter and never get the prefix.
            if(sKey == AppSettings.RegKey.Format.ToString())
            {
                ms_App_NumberFormat = sValue;
            }else if (sKey == ((RegKey)AppSettings.RegKey.KontrolaAkt).ToString())
            {
                // bool.Parse accepts only "True" or "False" in any letter case; any other text
                // throws FormatException after the value has already been stored.
                mb_App_KontrolaAkt = bool.Parse(sValue);
            }else if (sKey == ((RegKey)AppSettings.RegKey.PoslKontrola).ToString())
            {
                ms_App_PoslKontrola = sValue;
            }
        }

        /// <summary>
        /// Builds a cXML pointed at the user file and a ModifyRegistry, then delegates, so cached
        /// fields are refreshed the same way.
        /// </summary>
        public static void WriteValue(string sKey, string sValue)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            cXML x = new cXML();
            x.Path = fce.pathToFile();
            ModifyRegistry myReg = new ModifyRegistry();
            // The key passed on is already prefixed; the delegate repeats the check, which only
            // matters if the prefixed key itself starts with a digit.
            WriteValue(sKey, sValue, x, myReg);
        }

        /// <summary>
        /// Always writes to the base-directory XML, whatever the portable flag, and restores the
        /// caller's cXML path afterwards.
        /// </summary>
        public static void WriteValueToGlobalXML(string sKey, string sValue, cXML x)
        {
            if (sKey != string.Empty && fce.IsInteger(sKey.Substring(0, 1)))
            {
                sKey = q._9511_ForChk + sKey;
            }

            // A null x is replaced by a new cXML, so callers may pass null when they have none.
            if (x == null) x = new cXML();
            string sCurrentPath = AppDomain.CurrentDomain.BaseDirectory;
            string sOldPath = x.Path;
            if (sOldPath != sCurrentPath)
            {
                x.Path = sCurrentPath;
            }
            // Written under the q._51_usr element, the same node path the global readers use, so a
            // value written here is what GetValueFromGlobalXML(sKey) reads back.
            x.WriteValue(q._51_usr + "/" + sKey, sValue);
            // Restored even when the path was not changed, leaving x as the caller handed it over.
            x.Path = sOldPath;
        }

    }
}
