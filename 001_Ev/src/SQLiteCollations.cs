using System.Data.SQLite;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ev
{
    /// <summary>
    /// COLLATE MYNOCASE: porovnání podle české abecedy bez ohledu na velikost písmen, i u písmen
    /// s diakritikou ("ČERNÝ" = "černý"), což vestavěné NOCASE neumí.
    /// System.Data.SQLite registruje třídy s atributem SQLiteFunction při prvním připojení.
    /// </summary>
    [SQLiteFunction(Name = "MYNOCASE", FuncType = FunctionType.Collation)]
    public class MyNoCaseCollation : SQLiteFunction
    {
        public override int Compare(string x, string y)
        {
            return fce.NationalCultureInfo.CompareInfo.Compare(x, y, CompareOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// COLLATE MYSEQUENCE: pořadí, jak ho čte člověk: texty jako MYNOCASE, čísla v textu podle
    /// hodnoty ("2" před "10", "Skupina 9" před "Skupina 11").
    /// </summary>
    [SQLiteFunction(Name = "MYSEQUENCE", FuncType = FunctionType.Collation)]
    public class MySequenceCollation : MyNoCaseCollation
    {
        public override int Compare(string x, string y)
        {
            // Liché části jsou čísla, sudé texty mezi nimi.
            string[] a = Regex.Split(x, @"(\d+)"), b = Regex.Split(y, @"(\d+)");
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                int c = i % 2 == 0 ? base.Compare(a[i], b[i]) : CompareNumbers(a[i].TrimStart('0'), b[i].TrimStart('0'));
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        static int CompareNumbers(string a, string b)
        {
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        }
    }
}
