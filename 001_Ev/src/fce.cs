/*
 * Collects static helpers used across the application's Windows Forms screens: lenient parsing of
 * grid cell text, calendar ranges and holiday-aware working-day counts, text wrapping and cleanup,
 * SQL fragments for history copies and list filters, per-table permission checks, and file,
 * registry, network, image and crypto utilities. Most methods stand alone. The links between them
 * are these: the date-range helpers supply the date criteria in PridejFiltr, the parse helpers
 * (IsInteger, IsDouble, ReturnBoolean) are reused by the filter builder and the permission checks,
 * and VratDatumPF reads the programmable date filter. State lives outside this class in App and
 * AppSettings, whose flags (database kind, logon name, role table, licence edition) steer many
 * branches. Filter and history methods write parameters into a caller-supplied AdoSQLite, so the
 * text they return must run on that same object.
 */
using Microsoft.Win32;
using System;
using Quamenix;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrisalioControls;

namespace Ev
{
	/// <summary>
	/// The class is static so that its extension methods (IsInteger2, Right, RemoveDiacritics,
	/// GetWeekNumber, ScaleImage, RenameFile, Save and others) attach to strings, objects, dates,
	/// images, files and mail messages wherever the Ev namespace is imported.
	/// </summary>
	public static class fce
	{
		/// <summary>Separator of folder and file name in a path (the system's own).</summary>
		public static readonly string BackSlash = Path.DirectorySeparatorChar.ToString();
		/// <summary>Czech culture: dates as d.M.yyyy, decimal comma.</summary>
		public static readonly System.Globalization.CultureInfo NationalCultureInfo = new System.Globalization.CultureInfo("cs-CZ");
		/// <summary>
		/// On an empty sequence this yields null, because the default of a reference type is null.
		/// A null source makes FirstOrDefault throw ArgumentNullException rather than return null.
		/// </summary>
		public static T FirstOrNull<T>(this IEnumerable<T> source) where T : class
		{
			return source.FirstOrDefault();
		}
		#region Hodnoty v DataGridView
		/// <summary>
		/// Parses with the current culture's number rules, so under a decimal-comma culture "1,5"
		/// passes. Null, empty or white-space-only text returns false instead of throwing.
		/// </summary>
		public static bool IsDouble(string hodnota)
		{
			if (double.TryParse(hodnota, out _))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Works on any cell value by parsing its ToString text with the current culture. Null and
		/// unparsable values both yield returnVal, so with the default a blank cell and the text
		/// "abc" each read as 0.
		/// </summary>
		public static double IsDouble2(this object o, double returnVal = 0)
		{
			if (o == null)
				return returnVal;
			else
			{
				if (double.TryParse(o.ToString(), out double value))
					return value;
				else
					return returnVal;
			}
		}

		/// <summary>
		/// Every occurrence of App.Tisic is removed before parsing, so integers shown with that
		/// separator in the grid still count. Null returns false instead of throwing, and a value
		/// beyond the int range fails the parse.
		/// </summary>
		public static bool IsInteger(this string sValue)
		{
			if (sValue == null)
				return false;
			if (int.TryParse(sValue.Replace(App.Tisic, String.Empty), out _))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Uses the same stripping as IsInteger but returns the number. Null, non-numeric or
		/// out-of-range text gives returnVal, so IsInteger2("abc") is 0 and IsInteger2("abc", -1)
		/// is -1.
		/// </summary>
		public static int IsInteger2(this string sValue, int returnVal = 0)
		{
			if (sValue == null)
				return returnVal;
			if (int.TryParse(sValue.Replace(App.Tisic, String.Empty), out int value))
				return value;
			else
				return returnVal;
		}
		/// <summary>
		/// Object overload with no default for returnVal. Null, or text that does not parse once
		/// App.Tisic is removed, gives returnVal. When the argument is a string, the string
		/// overload above is the better match and is chosen instead.
		/// </summary>
		public static int IsInteger2(this object o, int returnVal)
		{
			if (o == null)
				return returnVal;
			if (int.TryParse(o.ToString().Replace(App.Tisic, String.Empty), out int value))
				return value;
			else
				return returnVal;
		}
		/// <summary>
		/// Uses DateTime.TryParse with the current culture, so whether day or month comes first
		/// follows the thread culture. Null or empty text returns false.
		/// </summary>
		public static bool IsDate(string sValue)
		{
			return DateTime.TryParse(sValue, out _);
		}
		/// <summary>
		/// Unparsable text quietly becomes DateTime.Now, time of day included, so callers cannot
		/// tell bad input apart from the current moment.
		/// </summary>
		public static DateTime IsDate2(string sValue)
		{
			if (DateTime.TryParse(sValue, out DateTime datum))
				return datum;
			else
				return DateTime.Now;
		}
		/// <summary>
		/// bool.TryParse already accepts true and false in any letter case, with surrounding white
		/// space. from01 additionally accepts the exact strings "0" and "1". Everything else,
		/// including null, ends at false.
		/// </summary>
		public static bool IsBoolean(string sValue, bool from01 = false, bool fromTrueFalse = false)
		{
			if (bool.TryParse(sValue, out bool value))
				return true;

			if (from01)
			{
				if (sValue == "0")
					return true;
				if (sValue == "1")
					return true;
			}

			if (fromTrueFalse)
			{
				if (sValue == "False")
					return false;
				if (sValue == "True")
					return true;
			}
			return false;
		}
		/// <summary>
		/// Null becomes an empty string. Any other value, DBNull included, uses its own ToString,
		/// and DBNull's ToString is empty.
		/// </summary>
		[DebuggerHidden]
		public static string NullToString(object Value)
		{
			return ((Value != null) ? (Value.ToString()) : (string.Empty));
		}
		/// <summary>
		/// Extension form of NullToString with the same result. It can be written as
		/// value.NullSafeToString() or called statically, as the filter builder and permission code
		/// do.
		/// </summary>
		[DebuggerHidden]
		public static string NullSafeToString(this object obj)
		{
			return ((obj == null) ? (string.Empty) : (obj.ToString()));
		}
		/// <summary>
		/// Turns text into a flag with a fallback: bool.TryParse first, then "0"/"1" when from01 is
		/// set, otherwise returnVal. The permission checks call it with from01 true and returnVal
		/// false, so a role cell of "1" or "True" grants, while "", null or "x" denies.
		/// </summary>
		public static bool ReturnBoolean(string sValue, bool returnVal, bool from01 = false, bool fromTrueFalse = false)
		{
			if (bool.TryParse(sValue, out bool value))
				return value;
			if (from01)
			{
				if (sValue == "0")
					return false;
				if (sValue == "1")
					return true;
			}
			if (fromTrueFalse)
			{
				if (sValue == "False")
					return false;
				if (sValue == "True")
					return true;
			}
			return returnVal;
		}

		/// <summary>
		/// from is a regular expression, not literal text, so characters such as '.', '(' or '*'
		/// act as pattern syntax. to may contain substitutions such as $1. A null str throws.
		/// </summary>
		public static string ReplaceInsensitive(string str, string from, string to)
		{
			str = Regex.Replace(str, from, to, RegexOptions.IgnoreCase);
			return str;
		}
		/// <summary>
		/// Literal replace with a chosen comparison. It copies the text between matches, appends
		/// newValue for each match, and resumes the search just past the match so replaced text is
		/// never rescanned. For example, "aXbxc" with "x", "-" and OrdinalIgnoreCase finds index 1,
		/// then 3, and gives "a-b-c".
		/// </summary>
		public static string ReplaceText(this string str, string oldValue, string newValue, StringComparison comparison)
		{
			StringBuilder sb = new StringBuilder();

			int previousIndex = 0;
			int index = str.IndexOf(oldValue, comparison);
			while (index != -1)
			{
				sb.Append(str.Substring(previousIndex, index - previousIndex));
				sb.Append(newValue);
				index += oldValue.Length;

				previousIndex = index;
				index = str.IndexOf(oldValue, index, comparison);
			}
			// Appends whatever follows the last match, or the whole string when nothing matched.
			sb.Append(str.Substring(previousIndex));

			return sb.ToString();
		}
		#endregion Hodnoty v DataGridView

		#region Datum

		/// <summary>
		/// The month, quarter and year helpers below all start from DateTime.Today, so their
		/// results carry no time of day and change at local midnight. PridejFiltr turns them into
		/// year-month-day parameter strings for its date criteria.
		/// </summary>
		public static DateTime GetFirstDayOfCurrentMonth()
		{
			DateTime now = DateTime.Today;
			DateTime StartOfMonth = new DateTime(now.Year, now.Month, 1);

			return StartOfMonth;
		}
		public static DateTime GetLastDayOfCurrentMonth()
		{
			DateTime now = DateTime.Today;
			// Stepping to the first of the next month and back one day yields the true last day
			// whatever the month's length, leap Februaries included.
			DateTime EndOfMonth = new DateTime(now.Year, now.Month, 1).AddMonths(1).AddDays(-1);

			return EndOfMonth;
		}
		public static DateTime GetFirstDayOfLastMonth()
		{
			DateTime now = DateTime.Today;
			// AddMonths(-1) on the first of January rolls into December of the previous year, so
			// January needs no special case.
			DateTime StartOfMonth = new DateTime(now.Year, now.Month, 1).AddMonths(-1);

			return StartOfMonth;
		}
		public static DateTime GetLastDayOfLastMonth()
		{
			DateTime now = DateTime.Today;
			// The day before the first of this month is the last day of the previous month, across
			// year ends too.
			DateTime EndOfMonth = new DateTime(now.Year, now.Month, 1).AddDays(-1);

			return EndOfMonth;
		}

		public static DateTime GetFirstDayOfCurrentYear()
		{
			DateTime now = DateTime.Today;
			DateTime StartOfYear = new DateTime(now.Year, 1, 1);

			return StartOfYear;
		}
		public static DateTime GetLastDayOfCurrentYear()
		{
			DateTime now = DateTime.Today;
			// December 1 plus one month minus one day lands on December 31 of the same year.
			DateTime EndOfYear = new DateTime(now.Year, 12, 1).AddMonths(1).AddDays(-1);

			return EndOfYear;
		}
		public static DateTime GetFirstDayOfLastYear()
		{
			DateTime now = DateTime.Today;
			DateTime StartOfYear = new DateTime(now.Year - 1, 1, 1);

			return StartOfYear;
		}
		public static DateTime GetLastDayOfLastYear()
		{
			DateTime now = DateTime.Today;
			DateTime EndOfYear = new DateTime(now.Year - 1, 12, 1).AddMonths(1).AddDays(-1);

			return EndOfYear;
		}

		public static DateTime GetFirstDayOfCurrentQuarter()
		{
			DateTime now = DateTime.Today;
			int quarter = GetQuarter(now);
			DateTime StartOfQuarter;
			// Quarter starts are the first of January, April, July and October, picked by the
			// quarter number from GetQuarter.
			if (quarter == 1)
				StartOfQuarter = new DateTime(now.Year, 1, 1);
			else if (quarter == 2)
				StartOfQuarter = new DateTime(now.Year, 4, 1);
			else if (quarter == 3)
				StartOfQuarter = new DateTime(now.Year, 7, 1);
			else
				StartOfQuarter = new DateTime(now.Year, 10, 1);

			return StartOfQuarter;
		}
		public static DateTime GetLastDayOfCurrentQuarter()
		{
			DateTime now = DateTime.Today;
			int quarter = GetQuarter(now);
			DateTime EndOfQuarter;

			// A quarter ends the day before the next quarter starts. For the fourth quarter that
			// start is January 1 of the following year.
			if (quarter == 1)
				EndOfQuarter = new DateTime(now.Year, 4, 1).AddDays(-1);
			else if (quarter == 2)
				EndOfQuarter = new DateTime(now.Year, 7, 1).AddDays(-1);
			else if (quarter == 3)
				EndOfQuarter = new DateTime(now.Year, 10, 1).AddDays(-1);
			else
				EndOfQuarter = (new DateTime(now.Year + 1, 1, 1)).AddDays(-1);

			return EndOfQuarter;
		}

		public static DateTime GetFirstDayOfLastQuarter()
		{
			DateTime now = DateTime.Today;
			int quarter = GetQuarter(now);
			DateTime StartOfQuarter;
			// Going three months back from the current quarter's start gives the previous
			// quarter's start. In the first quarter that is October 1 of the previous year.
			if (quarter == 1)
				StartOfQuarter = new DateTime(now.Year, 1, 1).AddMonths(-3);
			else if (quarter == 2)
				StartOfQuarter = new DateTime(now.Year, 4, 1).AddMonths(-3);
			else if (quarter == 3)
				StartOfQuarter = new DateTime(now.Year, 7, 1).AddMonths(-3);
			else
				StartOfQuarter = new DateTime(now.Year, 10, 1).AddMonths(-3);

			return StartOfQuarter;
		}
		public static DateTime GetLastDayOfLastQuarter()
		{
			DateTime now = DateTime.Today;
			int quarter = GetQuarter(now);
			DateTime EndOfQuarter;
			// Each branch takes the next quarter's start, moves three months back to this
			// quarter's start, then one day back. This lands on the last day of the previous
			// quarter: in the second quarter, July 1 becomes April 1 and then March 31.
			if (quarter == 1)
				EndOfQuarter = (new DateTime(now.Year, 4, 1)).AddMonths(-3).AddDays(-1);
			else if (quarter == 2)
				EndOfQuarter = (new DateTime(now.Year, 7, 1)).AddMonths(-3).AddDays(-1);
			else if (quarter == 3)
				EndOfQuarter = (new DateTime(now.Year, 10, 1)).AddMonths(-3).AddDays(-1);
			else
				EndOfQuarter = (new DateTime(now.Year + 1, 1, 1)).AddMonths(-3).AddDays(-1);

			return EndOfQuarter;
		}

		public static int GetQuarter(DateTime date)
		{
			// Month 1..12 indexes the table at Month - 1, so the index is always in range. May,
			// month 5, reads index 4 and gives quarter 2.
			int[] monthQuarter = { 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4 };
			return monthQuarter[date.Month - 1];
		}
		/// <summary>
		/// Asks the current culture's calendar but forces the first-four-day-week rule with Monday
		/// as the first day. The .NET GetWeekOfYear can still differ from ISO 8601 in the last days
		/// of December, which GetWeekNumber2 and GetIso8601WeekOfYear handle.
		/// </summary>
		public static int GetWeekNumber(this DateTime date)
		{
			System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
			int weekNr = currentCulture.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

			return weekNr;
		}
		public static int GetWeekNumber2(this DateTime date)
		{
			// Moves the date to the Thursday of its Monday-to-Sunday week: Sunday (DayOfWeek 0)
			// goes back 3 days, Monday (1) forward 3, and Thursday (4) stays. That Thursday always
			// lies in the ISO week's year, so its week number is the ISO one.
			int moveBackDays = (int)date.DayOfWeek == 0 ? -3 : 4 - (int)date.DayOfWeek;
			date = date.AddDays(moveBackDays);

			System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
			int weekNr = currentCulture.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

			return weekNr;
		}
		public static DateTime FirstDateInWeek(this DateTime dt)
		{
			// Walks back one day at a time until the current thread culture's first day of week,
			// at most six steps. With Monday as the first day, a Sunday goes back six days and a
			// Monday is returned unchanged. Time of day is kept.
			while (dt.DayOfWeek != System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.FirstDayOfWeek)
				dt = dt.AddDays(-1);

			return dt;
		}
		public static int GetIso8601WeekOfYear(DateTime time)
		{
			DayOfWeek day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
			// Monday to Wednesday are shifted forward three days onto Thursday to Saturday of the
			// same week, where GetWeekOfYear already numbers the ISO way. Thursday to Sunday are
			// passed as they are.
			if ((day >= DayOfWeek.Monday) && (day <= DayOfWeek.Wednesday))
			{
				time = time.AddDays(3);
			}

			// Return the week of our adjusted day
			return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
		}
		/// <summary>
		/// Reads a date typed into the programmable filter: either the keyword DNES or TODAY (any
		/// case) with an optional +n or -n day offset, or a plain date. For "DNES+5" the split
		/// gives ["DNES", "5"], '+' is found, and today plus five days is returned; "TODAY-3" gives
		/// today minus three. Returns null when the text is neither form.
		/// </summary>
		public static DateTime? VratDatumPF(string x)
		{
			DateTime? Datum;
			Datum = null;
			// The text is split on both '+' and '-', so a plain date must use some other separator
			// for its first piece to hold the whole date.
			x = x.Trim();
			string[] sLR;
			if ((sLR = x.Split('+', '-')).Length == 0)
				return Datum;
			if (sLR[0].ToUpper() == "DNES" || sLR[0].ToUpper() == "TODAY")
			{
				if (sLR.Length == 1)
					return DateTime.Today;
				DateTime dnes = DateTime.Today;
				// A missing or non-numeric offset reads as 0, so "DNES+" and "DNES+x" both give
				// today.
				int iDny = IsInteger2(sLR[1], 0);
				// '+' is checked before '-', so a text containing both signs adds the number
				// rather than subtracting it.
				if (x.Contains('+'))
				{
					Datum = dnes.AddDays(iDny);
					return Datum;
				}
				if (x.Contains('-'))
				{
					Datum = dnes.AddDays(-iDny);
					return Datum;
				}
			}
			// Anything else is tried as a culture-formatted date, using only the text before the
			// first '+' or '-'. An offset after a plain date is not applied.
			if (IsDate(sLR[0]))
				return DateTime.Parse(sLR[0]);

			return Datum;
		}
		/// <summary>
		/// Counts weekdays that are not public holidays in the half-open span from firstDay up to,
		/// but not including, lastDay. Reversed arguments are swapped and the count negated. Monday
		/// to the next Monday with no holiday between gives 5; the same pair reversed gives -5.
		/// </summary>
		public static int BusinessDaysUntil(DateTime firstDay, DateTime lastDay)
		{
			int plusMinus = 1;
			if (firstDay > lastDay)
			{
				DateTime m = firstDay;
				firstDay = lastDay;
				lastDay = m;
				plusMinus = -1;
			}
			int Count = 0;
			// IsHoliday matches holidays on exact DateTime values, so a holiday is excluded only
			// when the walk runs on midnight values; pass dates without a time of day.
			for (DateTime day = firstDay; day < lastDay; day = day.AddDays(1))
				if (day.DayOfWeek != DayOfWeek.Saturday &&
					day.DayOfWeek != DayOfWeek.Sunday &&
					!IsHoliday(day))
					Count++;
			return Count * plusMinus;
		}

		public static bool IsHoliday(DateTime datum)
		{
			// The list is rebuilt for the year of datum on every call: eleven fixed-date holidays
			// plus the two Easter days. Holiday tests therefore work for any year without a cache.
			int RokDatumu = datum.Year;

			List<DateTime> Svatky = new List<DateTime>();
			Svatky.Add(new DateTime(RokDatumu, 1, 1));      // Nový rok - den obnovy samostatnéhoČeského státu
			Svatky.Add(new DateTime(RokDatumu, 5, 1));      // svátek práce
			Svatky.Add(new DateTime(RokDatumu, 5, 8));      // den vítězství
			Svatky.Add(new DateTime(RokDatumu, 7, 5));      // Den slovanských věrozvěstů CIrila a Metoděje
			Svatky.Add(new DateTime(RokDatumu, 7, 6));      // Den upálení mistra Jana Husa
			Svatky.Add(new DateTime(RokDatumu, 9, 28));     // svatováclavský svátek
			Svatky.Add(new DateTime(RokDatumu, 10, 28));    // den vzniku samostatného československého státu
			Svatky.Add(new DateTime(RokDatumu, 11, 17));    // den boje za svobodu a demokracii
			Svatky.Add(new DateTime(RokDatumu, 12, 24));    // Štědrý den
			Svatky.Add(new DateTime(RokDatumu, 12, 25));    // 1. svátek vánoční
			Svatky.Add(new DateTime(RokDatumu, 12, 26));    // 2. svátek vánoční

			DateTime easter = ComputeEasterSunday(RokDatumu);
			DateTime velkyPatek = easter.AddDays(-2); // 2 dny před velikonocema
			DateTime velikonocniPondeli = easter.AddDays(1);// den za velikonocema
			Svatky.Add(velkyPatek);
			Svatky.Add(velikonocniPondeli);
			// Contains compares full DateTime values, time of day included, so datum must be at
			// midnight to match.
			if (Svatky.Contains(datum))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Computes Gregorian Easter Sunday arithmetically from the year's place in the 19-year
		/// cycle (zlateCislo) and its century (stoleti). den is first a day number counted in
		/// March, ranging from 22 to 56. Values up to 31 stay in March, and larger ones become
		/// April 1 to 25.
		/// </summary>
		static DateTime ComputeEasterSunday(int rok)
		{
			int den = 0;
			int mesic = 0;
			int zlateCislo = rok % 19;
			int stoleti = rok / 100;
			int h = (stoleti - stoleti / 4 - (8 * stoleti + 13) / 25 + 19 * zlateCislo + 15) % 30;
			// i equals h except that 29 becomes 28, and 28 becomes 27 when zlateCislo is 11 or
			// more. Integer division does the case selection, so no branches are needed.
			int i = h - h / 28 * (1 - h / 28 * (29 / (h + 1)) * ((21 - zlateCislo) / 11));
			// Subtracting the weekday term moves the date back to a Sunday. For example, h = 4
			// with a weekday term of 1 gives den = 4 - 1 + 28 = 31, the last day of March.
			den = i - (rok + rok / 4 + i + 2 - stoleti + stoleti / 4) % 7 + 28;
			mesic = 3;
			if (den > 31)
			{
				mesic++;
				den -= 31;
			}
			return new DateTime(rok, mesic, den);
		}
		#endregion Datum

		#region Funkce pro Label
		/// <summary>
		/// Pokud je text delsi nez velikost labelu vrati posledních "iMaxLength" znaků.
		/// Používá se hlavně pro nadpisy formulářů, kde nadpis (id formulare + nazev formulare) může být delsi než label
		/// </summary>
		/// <param name="sValue">text</param>
		/// <param name="iMaxLength">velikost labelu, tzn. chceme vracet iMaxLength posledních znaků</param>
		/// <returns></returns>
		public static string Right(this string sValue, int iMaxLength)
		{
			//Check if the value exists
			if (string.IsNullOrEmpty(sValue))
				return string.Empty;
			else if (sValue.Length > iMaxLength)
				return sValue.Substring(sValue.Length - iMaxLength, iMaxLength);

			// Text no longer than iMaxLength comes back unchanged. A negative iMaxLength makes
			// Substring throw ArgumentOutOfRangeException.
			return sValue;
		}
		public static string RemoveEmptyLines(string sValue)
		{
			// Multiline mode lets ^ and $ match at every line, so a line holding only white space
			// is removed together with its \n. The separate \r alternative deletes every carriage
			// return anywhere. "a\r\n\r\nb" therefore becomes "a\nb", leaving \n as the only line
			// break.
			return System.Text.RegularExpressions.Regex.Replace(sValue, @"^\s*$\n|\r", string.Empty, RegexOptions.Multiline);
		}

		/// <summary>
		/// Zalamuje na Environment.NewLine po maxLenght znacích, ale počítá s tím, aby nerozdelil slovo a začal
		/// text na nově začínajícím slovu.
		/// </summary>
		/// <param name="sValue"></param>
		/// <param name="maxLenght"></param>
		/// <returns></returns>
		public static string AutoWrapTextAfter(string sValue, int maxLenght)
		{
			// Joins the wrapped pieces with the platform line break. The pieces come from
			// AutoWrapTextAfter2, so its rules on long words and blank input apply.
			List<string> ss = AutoWrapTextAfter2(sValue, maxLenght);
			return string.Join(Environment.NewLine, ss.ToArray());
		}
		/// <summary>
		/// Greedy word packing: text is split on spaces and line breaks and empty pieces are
		/// dropped. A word goes onto the current line unless the joined line would reach limit, in
		/// which case the line is closed. With limit 10, "aaa bbb ccc" gives "aaa bbb" (adding "
		/// ccc" would make 11) and "ccc". A word of limit or more characters still gets a line of
		/// its own.
		/// </summary>
		public static List<string> AutoWrapTextAfter2(string text, int limit)
		{
			string[] words = text.Split(new[] { " ", Environment.NewLine, "\n" }, StringSplitOptions.None);
			List<string> newLines = new List<string>();
			string line = string.Empty;
			foreach (string word in words)
			{
				if (string.IsNullOrWhiteSpace(word) == false)
				{
					// Join puts a space between line and word; Trim removes the leading space
					// while line is still empty.
					string proverka = string.Join(" ", line, word).Trim();
					if (proverka.Length >= limit)
					{
						newLines.Add(line);
						line = word;
					}
					else
						line = proverka;
				}
			}
			if (line.Length > 0)
				newLines.Add(line);
			return newLines;
		}
		/// <summary>
		/// Null matches only null. With normalize set, every line break is removed and outer white
		/// space trimmed before an ordinal case-insensitive compare, so "Ab\r\nc " equals "abc".
		/// Without normalize, only letter case is ignored.
		/// </summary>
		public static bool AreEquivalent(string source, string target, bool normalize = true)
		{
			if (source == null)
				return target == null;
			if (target == null)
				return false;
			if (normalize)
			{
				string normSource = NormalizeForCompare(source);
				string normTarget = NormalizeForCompare(target);
				return normSource.Equals(normTarget, StringComparison.OrdinalIgnoreCase);
			}
			return source.Equals(target, StringComparison.OrdinalIgnoreCase);
		}
		private static string NormalizeForCompare(string text)
		{
			text = text.Replace(Environment.NewLine, string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
			return text.Trim();
		}
		/// <summary>
		/// Re-wraps text to lines of at most width characters. Each existing line, ended by the
		/// platform line break, is cut into chunks through BreakLine at the last white space.
		/// Leading white space of each new chunk is skipped, and every chunk is followed by a line
		/// break, the last one included. Empty lines stay empty lines; a width below 1 returns the
		/// text untouched.
		/// </summary>
		public static string WordWrap(string text, int width)
		{
			int pos, next;
			StringBuilder sb = new StringBuilder();

			if (width < 1)
				return text;

			for (pos = 0; pos < text.Length; pos = next)
			{
				// eol marks the end of the current source line and next the start of the following
				// one. The last line has no break and ends at the text length.
				int eol = text.IndexOf(Environment.NewLine, pos);
				if (eol == -1)
					next = eol = text.Length;
				else
					next = eol + Environment.NewLine.Length;

				if (eol > pos)
				{
					do
					{
						int len = eol - pos;
						// Only over-long chunks go to BreakLine. For those, eol - pos > width, so
						// pos + width is still inside the text and BreakLine's look-ahead index is
						// valid.
						if (len > width)
							len = BreakLine(text, pos, width);
						sb.Append(text, pos, len);
						sb.Append(Environment.NewLine);
						pos += len;

						// White space at the break point is consumed here so the next chunk starts
						// on a word.
						while (pos < eol && char.IsWhiteSpace(text[pos]))
							pos++;
					} while (eol > pos);
				}
				else
					sb.Append(Environment.NewLine);
			}
			return sb.ToString();
		}
		/// <summary>
		/// Returns how many characters from pos fit on a line of max. It scans back from pos + max,
		/// the first character past the line, for white space; without any it breaks mid-word at
		/// max. Otherwise it skips back over the white-space run and returns the length up to the
		/// last non-space. For "hello world" with max 8, it stops at the space at 5, steps back to
		/// 'o' at 4 and returns 5.
		/// </summary>
		public static int BreakLine(string text, int pos, int max)
		{
			int i = max;
			while (i >= 0 && !char.IsWhiteSpace(text[pos + i]))
				i--;
			if (i < 0)
				return max;
			while (i >= 0 && char.IsWhiteSpace(text[pos + i]))
				i--;
			return i + 1;
		}
		#endregion Funkce pro Label

		#region IO funkce
		/// <summary>
		/// Builds one regex character class from the escaped invalid file-name and path characters
		/// of the current platform. Each occurrence is replaced with replacement, which by default
		/// deletes it; on Windows "a:b?.txt" becomes "ab.txt".
		/// </summary>
		public static string RemoveIllegalFileNameChars(string input, string replacement = "")
		{
			String pattern = @"[{0}]";
			var invalids = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
			Regex re = new Regex(String.Format(pattern, Regex.Escape(invalids)));
			return re.Replace(input, replacement);
		}
		/// <summary>
		/// Turns free text into a short, file-name-friendly slug. Line breaks and spaces become
		/// '-', the listed punctuation is deleted, and diacritics map to base letters. Runs of '-'
		/// then collapse to one, and the result is cut to 40 characters. "Faktura č. 12/3" becomes
		/// "Faktura-c-123". Empty or null input comes back unchanged.
		/// </summary>
		public static string RemoveIllegalCharacters(string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;
			// The scheme prefixes are replaced before ':' and '/' are deleted. The remaining slash
			// of "//" is removed afterwards, leaving just '-' where the prefix was.
			text = text.Replace("http:/", "-");
			text = text.Replace("https:/", "-");
			text = text.Replace('\r', '-').Replace('\n', '-');
			text = text.Replace(@"/", string.Empty);
			text = text.Replace(@"\", string.Empty);
			text = text.Replace(@"|", string.Empty);
			text = text.Replace(@":", string.Empty);
			text = text.Replace(@"<", string.Empty);
			text = text.Replace(@">", string.Empty);
			text = text.Replace(@"*", string.Empty);
			text = text.Replace(@"?", string.Empty);
			text = text.Replace(@"{", string.Empty);
			text = text.Replace(@"}", string.Empty);
			text = text.Replace(@".", string.Empty);
			text = text.Replace(@",", string.Empty);
			text = text.Replace(@";", string.Empty);
			text = text.Replace(@"=", string.Empty);
			text = text.Replace(@"%", string.Empty);
			text = text.Replace(@"$", string.Empty);
			text = text.Replace(@"#", string.Empty);
			text = text.Replace(@"!", string.Empty);
			text = text.Replace(@"@", string.Empty);
			text = text.Replace(@"(", string.Empty);
			text = text.Replace(@")", string.Empty);
			// Spaces turn into '-' only after the deletions. "a - b" therefore becomes "a---b",
			// which the collapse below reduces to "a-b".
			text = text.Replace(' ', '-');
			text = text.Replace(@"^", string.Empty);
			text = text.Replace(@"&", string.Empty);
			text = text.Replace("\"", string.Empty);
			text = text.Replace("'", string.Empty);
			text = text.Replace("´", string.Empty);
			text = text.Replace("`", string.Empty);
			text = RemoveDiacritics(text);
			text = ZameniDvojityMinusZaJednoduchy(text);
			// The cut happens after collapsing, so the 40 characters are counted on the final
			// form.
			if (text.Length > 40)
				text = text.Substring(0, 40);
			return text;
		}
		/// <summary>
		/// Each pass replaces non-overlapping "--" pairs, which halves a run, and recursion repeats
		/// until none remain: "----" becomes "--" and then "-".
		/// </summary>
		static string ZameniDvojityMinusZaJednoduchy(string a)
		{
			if (a.Contains("--"))
			{
				a = a.Replace("--", "-");
				return ZameniDvojityMinusZaJednoduchy(a);
			}
			return a;
		}

		#region Odstranění diakritiky
		/// <summary>
		/// Each key lists accented characters that share one base letter, given as the value.
		/// Lookups scan the entries and use the first key containing the character. Characters
		/// found in no key pass through unchanged.
		/// </summary>
		private static Dictionary<string, string> DiacriticsDictionary = new Dictionary<string, string>()
		{
			{ "ÀÁÂÃÄÅ", "A" },
			{ "Č", "C" },
			{ "Ď", "D" },
			{ "ÈÉÊËĚ", "E" },
			{ "ÌÍÎÏ", "I" },
			{ "ĽĿ", "L" },
			{ "ÑŇ", "N" },
			{ "ÒÓÔÕÖ", "O" },
			{ "ŔŘ", "R" },
			{ "ŠŞ", "S" },
			{ "Ť", "T" },
			{ "ÙÚÛÜŲ", "U" },
			{ "Ž", "Z" },

			{ "àáâãäå", "a" },
			{ "č", "c" },
			{ "ď", "d" },
			{ "èéêëě", "e" },
			{ "ìíîï", "i" },
			{ "ĺĽ", "l" },
			{ "ñň", "n" },
			{ "òóôõö", "o" },
			{ "ŕř", "r" },
			{ "šş", "s" },
			{ "ť", "t" },
			{ "ùúûüų", "u" },
			{ "ý", "y" },
			{ "ž", "z" }
		};
		/// <summary>
		/// Returns the base letter of the first entry whose key contains c, or c itself. So 'Č'
		/// gives 'C' and '#' stays '#'.
		/// </summary>
		public static char RemoveDiacritics(this char c)
		{
			foreach (var item in DiacriticsDictionary)
				if (item.Key.IndexOf(c) != -1)
					return item.Value[0];

			return c;
		}
		/// <summary>
		/// Maps each character through the dictionary, appending either the mapped letter or, when
		/// no key matched, the original character. Comparing retVal's length before and after the
		/// inner loop is what detects the no-match case. "Čeština" becomes "Cestina".
		/// </summary>
		public static string RemoveDiacritics(this string s)
		{
			string retVal = string.Empty;

			foreach (char c in s)
			{
				int numChars = retVal.Length;

				foreach (KeyValuePair<string, string> item in DiacriticsDictionary)
				{
					if (item.Key.IndexOf(c) != -1)
					{
						retVal += item.Value;
						break;
					}
				}

				if (numChars == retVal.Length)
					retVal += c;
			}

			return retVal;
		}
		#endregion Odstranění diakritiky
		/// <summary>
		/// Keeps only ASCII digits and letters. Everything else, including spaces, '-', '_' and
		/// accented letters, is dropped, so "Ab-1 č" becomes "Ab1".
		/// </summary>
		public static string RemoveSpecialCharacters(this string str)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in str)
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
					sb.Append(c);

			return sb.ToString();
		}
		public static string RemoveNewLineAtTheEnd(string str)
		{
			string retVal = str;
			// remove carriage returns at the end of string (must be at the end)
			if (retVal.EndsWith(Environment.NewLine))
			{
				// On Windows the line break is the two characters \r\n, which Length - 2 removes.
				// Only one trailing break goes, so "a\r\n\r\n" keeps one.
				retVal = retVal.Substring(0, retVal.Length - 2);
			}

			return retVal;
		}
		/// <summary>
		/// Is Valid Email Address
		/// </summary>
		/// <param name="email"></param>
		/// <returns></returns>
		public static bool IsValidEmail(string email)
		{
			// The local part is dot-separated groups of word characters and hyphens, a single
			// letter, or two or more such characters. The domain is either four dot-separated
			// numbers from 0 to 255, or dotted labels starting with a letter and ending in a
			// top-level part of two to four letters. A null email makes Regex.IsMatch throw
			// ArgumentNullException.
			string MatchEmailPattern = @"^(([\w-]+\.)+[\w-]+|([a-zA-Z]{1}|[\w-]{2,}))@"
				 + @"((([0-1]?[0-9]{1,2}|25[0-5]|2[0-4][0-9])\.([0-1]?"
				 + @"[0-9]{1,2}|25[0-5]|2[0-4][0-9])\."
				 + @"([0-1]?[0-9]{1,2}|25[0-5]|2[0-4][0-9])\.([0-1]?"
				 + @"[0-9]{1,2}|25[0-5]|2[0-4][0-9])){1}|"
				 + @"([a-zA-Z]+[\w-]+\.)+[a-zA-Z]{2,4})$";
			if (Regex.IsMatch(email, MatchEmailPattern))
				return true;
			else
				return false;
		}

		#endregion IO funkce

		#region SQL

		/// <summary>
		/// Pokud je spojeni otevřeno, pak tuto connection dostat jako reference.
		/// Určeno především pro transakce
		/// </summary>
		/// <param name="a"></param>
		/// <param name="TableName"></param>
		/// <param name="colName"></param>
		/// <returns></returns>
		public static string GetQueryForSaveHistory(AdoSQLite a, string TableName, string colName)
		{
			// Always forwards "Id" and true to the four-argument overload. There, only whether a
			// is null decides if the column list is read inside a's transaction.
			return GetQueryForSaveHistory(a, TableName, "Id", true);
		}
		/// <summary>
		/// Pokud se dál používá connection pak použít overload s transakci!
		/// </summary>
		/// <param name="a"></param>
		/// <param name="TableName"></param>
		/// <returns></returns>
		public static string GetQueryForSaveHistory(AdoSQLite a, string TableName)
		{
			// Passes through the three-argument overload. With a non-null a, the column read runs
			// through a's transaction, which is how StornoDbItem uses it mid-transaction.
			return GetQueryForSaveHistory(a, TableName, "Id");
		}
		/// <summary>
		/// Tato fce se používá současně s transakcemi!
		/// </summary>
		/// <param name="a"></param>
		/// <param name="TableName"></param>
		/// <param name="colName"></param>
		/// <returns></returns>
		public static string GetQueryForSaveHistory(AdoSQLite a, string TableName, string colName, bool db1)
		{
			// Normalizes the name to the history table: a name already ending in _H (any case) is
			// kept, otherwise _H is appended. Names shorter than two characters make Substring
			// throw.
			if (TableName.Substring(TableName.Length - 2, 2).ToUpper() != "_H")
				TableName = TableName + "_H";
			DataTable dt;
			if (a == null)
			{
				a = new AdoSQLite();

				if (App.SQL)
					a.SetQuery = "SELECT ORDINAL_POSITION, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + TableName + "'";
				else if (App.MySQL)
					a.SetQuery = "EXPLAIN " + TableName;
				else
					a.SetQuery = "SELECT cid, name FROM pragma_table_info('" + TableName + "') ORDER by cid";

				dt = a.ReturnDataTable();
			}
			else
			{
				if (App.SQL)
					a.SetQuery = "SELECT ORDINAL_POSITION, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + TableName + "'";
				else if (App.MySQL)
					a.SetQuery = "EXPLAIN " + TableName;
				else
					a.SetQuery = "SELECT cid, name FROM pragma_table_info('" + TableName + "') ORDER by cid";

				dt = a.ReturnDataTableTransaction();
			}

			string s = string.Empty;
			string s2 = string.Empty;

			// EXPLAIN puts the column name in the first field; the other two catalog queries put
			// it in the second. Row 0, the history table's first column, is skipped. s collects
			// columns 1 onward as the INSERT target list, and s2 collects columns 2 onward as the
			// copied source columns.
			if (App.MySQL)
			{
				for (int i = 1; i < dt.Rows.Count; i++)
				{
					s += dt.Rows[i][0].ToString() + ",";
					if (i > 1)
						s2 += dt.Rows[i][0].ToString() + ",";
				}
			}
			else
			{
				for (int i = 1; i < dt.Rows.Count; i++)
				{
					s += dt.Rows[i][1].ToString() + ",";
					if (i > 1)
						s2 += dt.Rows[i][1].ToString() + ",";
				}
			}

			// Worked example: history columns [HId, Id, Nazev, Cena] give s = "Id,Nazev,Cena" and
			// s2 = "Nazev,Cena". The source row's Id fills history column 1, and the rest are
			// copied under the same names. Fewer than three history columns leave s2 empty, and
			// Substring(0, -1) throws.
			s = s.Substring(0, s.Length - 1);
			s2 = s2.Substring(0, s2.Length - 1);

			// Removing the two-character suffix gives the live table that the row is copied from.
			string tbName = TableName.Substring(0, TableName.Length - 2);

			// The statement needs an @Id parameter bound by the caller before it runs.
			string Exec = @"INSERT INTO " + TableName + " (" + s + @") SELECT Id, " + s2 + " FROM " + tbName + " WHERE Id = @Id";

			return Exec;
		}
		/// <summary>
		/// Builds the same statement as the four-argument overload, but a must be non-null because
		/// the catalog read always goes through its transaction.
		/// </summary>
		public static string GetQueryForSaveHistoryTransaction(string TableName, string colName, AdoSQLite a)
		{
			if (TableName.Substring(TableName.Length - 2, 2).ToUpper() != "_H")
				TableName = TableName + "_H";

			if (App.SQL)
				a.SetQuery = "SELECT ORDINAL_POSITION, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + TableName + "'";
			else if (App.MySQL)
				a.SetQuery = "EXPLAIN " + TableName;
			else
				a.SetQuery = "SELECT cid, name FROM pragma_table_info('" + TableName + "') ORDER by cid";

			DataTable dt = a.ReturnDataTableTransaction();

			string s = string.Empty;
			string s2 = string.Empty;

			if (App.MySQL)
			{
				for (int i = 1; i < dt.Rows.Count; i++)
				{
					s += dt.Rows[i][0].ToString() + ",";
					if (i > 1)
						s2 += dt.Rows[i][0].ToString() + ",";
				}
			}
			else
			{
				for (int i = 1; i < dt.Rows.Count; i++)
				{
					s += dt.Rows[i][1].ToString() + ",";
					if (i > 1)
						s2 += dt.Rows[i][1].ToString() + ",";
				}
			}

			s = s.Substring(0, s.Length - 1);
			s2 = s2.Substring(0, s2.Length - 1);

			string tbName = TableName.Substring(0, TableName.Length - 2);

			string Exec = @"INSERT INTO " + TableName + " (" + s + @") SELECT Id, " + s2 + " FROM " + tbName + " WHERE Id = @Id";

			return Exec;
		}
		/// <summary>
		/// Cancels a row without deleting it. Within one transaction it first copies the row's
		/// current state into the history table, then sets Storno = 1 with the edit time, machine
		/// name, OS user and logon name. Any failure rolls back and is rethrown as an
		/// ApplicationException wrapping the original, so either both steps persist or neither
		/// does. Success returns an empty string.
		/// </summary>
		public static string StornoDbItem(string TableName, int id)
		{
			AdoSQLite a = new AdoSQLite();
			a = new AdoSQLite();
			try
			{
				// The history copy runs before the UPDATE, so the stored snapshot is the row as it
				// was before cancellation. Because a is not null here, GetQueryForSaveHistory
				// reads the catalog through this connection's transaction as well.
				a.SetQuery = GetQueryForSaveHistory(a, TableName);
				a.AddParameter("@Id", id);
				a.ExcecuteCommandTransaction();

				a.SetQuery = "UPDATE [" + TableName + "] SET Storno = 1,  DatumUpravy = @DatumUpravy, " +
				@"PcUpravil = @PcUpravil, UserUpravil = @UserUpravil, LogonUpravil = @LogonUpravil WHERE Id = @Id";
				a.AddParameter("@DatumUpravy", DateTime.Now);
				a.AddParameter("@PcUpravil", System.Environment.MachineName);
				a.AddParameter("@UserUpravil", System.Environment.UserName);
				a.AddParameter("@LogonUpravil", App.LogonName);
				a.AddParameter("@Id", id);
				a.AddParameter("@TableName", TableName);
				a.ExcecuteCommandTransaction();

				a.ConfirmTransaction();
				return string.Empty;
			}
			catch (Exception ex)
			{
				a.RejectTransaction();
				throw new ApplicationException(ex.Message, ex);
			}
		}
		/// <summary>
		/// Builds the extra WHERE text for a grid filter: each filter column with a criterium adds
		/// one " AND ..." clause. Values are bound as parameters on a wherever the clause uses
		/// placeholders, so the returned text is valid only with that same a. The clause depends on
		/// Typ or ColType and on idxCriteria, which indexes operator lists in App (TextCriteria,
		/// DigicCriteria, DateTimeCriteria) or selects a fixed range. Any exception is logged and
		/// the whole filter becomes " AND 1 = 0 "; parameters added before the failure stay on a.
		/// </summary>
		public static string PridejFiltr(AdoSQLite a, List<ColumnsDescription> Filter, string tabulka, string COLWHERE, Dictionary<string, string> subQueries)
		{
			string s = string.Empty;
			try
			{
				// Iterates a copy of the list, so the caller's list itself is not enumerated while
				// descriptions are changed.
				foreach (ColumnsDescription f in Filter.ToList())
				{
					// f and cs refer to the same object. Values set on cs, such as a derived Typ,
					// therefore stay on the caller's descriptions, and later calls skip the
					// derivation.
					object o = f;
					// The f.tbName override that follows reassigns tabulka, so it applies to this
					// column and to every later column in the list.
					ColumnsDescription cs = (ColumnsDescription)o;
					//Pro reporty
					if (!string.IsNullOrEmpty(f.tbName))
						tabulka = f.tbName;
					// The column named by COLWHERE, compared case-insensitively, contributes no
					// clause here.
					if (!string.IsNullOrEmpty(COLWHERE))
						if (COLWHERE.ToUpper() == cs.colName.ToUpper())
							continue;
					// Columns without criterium text are skipped. A null Criterium throws here,
					// and the catch turns the whole filter into " AND 1 = 0 ".
					if (cs.Criterium.Length <= 0)
						continue;
					// Typ is derived only when missing, by rules applied in sequence, where a
					// later match overwrites an earlier one. Take an Int column with fk_Table and
					// fk_column set, empty colDbFce and ByValue false. It becomes RT, then RP when
					// colDbFce contains neither App.FirstLetterToField nor App.IDSHARE, and
					// finally R because colDbFce is empty.
					if (cs.Typ == null)
					{
						if (cs.ColType == ColType.Nvarchar.ToString() && NullSafeToString(f.colFceForSave) != string.Empty)
							cs.Typ = TypPole.A.ToString();
						if (cs.ColType == ColType.Int.ToString() && NullSafeToString(f.fk_Table) == string.Empty) //is null or empty
							cs.Typ = TypPole.CC.ToString();
						if (cs.ColType == ColType.Real.ToString() || cs.ColType == ColType.Numeric.ToString())
							if (NullSafeToString(f.fk_Table) == string.Empty)
								cs.Typ = TypPole.CD.ToString();
						if (cs.ColType == ColType.Nvarchar.ToString() && NullSafeToString(f.colFceForSave) == string.Empty && !f.AutoComplete)
							cs.Typ = TypPole.T.ToString();
						if (cs.ColType == ColType.Nvarchar.ToString() && NullSafeToString(f.colFceForSave) == string.Empty && f.AutoComplete)
							cs.Typ = TypPole.TN.ToString();
						if (cs.ColType == ColType.Bit.ToString())
						{
							cs.Typ = TypPole.B.ToString();
						}
						if (cs.ColType == ColType.Int.ToString() && NullSafeToString(f.fk_Table) != string.Empty && NullSafeToString(f.fk_column) != string.Empty)
							cs.Typ = TypPole.RT.ToString();
						if (cs.ColType == ColType.Int.ToString() && NullSafeToString(f.fk_Table) != string.Empty && NullSafeToString(f.fk_column) != string.Empty && !f.colDbFce.ToUpper().Contains(App.FirstLetterToField) && !f.colDbFce.ToUpper().Contains(App.IDSHARE))
							cs.Typ = TypPole.RP.ToString();
						if (cs.ColType == ColType.Int.ToString() || cs.ColType == ColType.Numeric.ToString())
							if (NullSafeToString(f.fk_Table) != string.Empty && NullSafeToString(f.fk_column) != string.Empty)
								if (NullSafeToString(f.colDbFce) == string.Empty || NullSafeToString(f.colDbFce).ToUpper().Contains(App.FirstLetterToField))
									if (f.ByValue == false)
										cs.Typ = TypPole.R.ToString();
						if (cs.ColType == ColType.Int.ToString() || cs.ColType == ColType.Numeric.ToString())
							if (NullSafeToString(f.fk_Table) != string.Empty && NullSafeToString(f.fk_column) != string.Empty)
								if (NullSafeToString(f.colDbFce) == string.Empty || f.colDbFce.ToUpper().Contains(App.FirstLetterToField))
									if (f.ByValue == true)
										cs.Typ = TypPole.RV.ToString();
					}
					// Typ S compares the column with idxCriteria itself as a number literal;
					// Criterium only has to be non-empty.
					if (cs.Typ == TypPole.S.ToString())
						s = s + @" AND " + f.colName + " = " + cs.idxCriteria + " ";
					else if (cs.ColType == ColType.Nvarchar.ToString())
					{
						// idxCriteria 0, 1 and 2 build the LIKE patterns %x%, x% and %x, meaning
						// contains, starts with and ends with.
						if (cs.idxCriteria <= 2) //obsahuje, nezacina, zacina
						{
							// With OwnSELECT, the clause tests a custom expression. The "(SELECT "
							// text is removed, {tb} becomes the current table, and non-breaking
							// spaces (char 160) become ordinary spaces. COLLATE NOCASE makes the
							// LIKE case-insensitive.
							if (NullToString(cs.OwnSELECT).Length > 0)
							{
								s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).Replace(Convert.ToChar(160).ToString(), " ") + @"COLLATE NOCASE LIKE @" + cs.colName + " ";
								if (cs.idxCriteria == 0)
									a.AddParameter("@" + cs.colName, "%" + cs.Criterium + "%");
								else if (cs.idxCriteria == 1)
									a.AddParameter("@" + cs.colName, cs.Criterium + "%");
								else
									a.AddParameter("@" + cs.colName, "%" + cs.Criterium);
							}
							else
							{
								// For SQLite, the LIKE clause is written once here and each
								// idxCriteria branch below adds only the pattern. For App.SQL or
								// App.MySQL, each branch writes its own clause.
								if (!App.SQL && !App.MySQL)
									s = s + @" AND " + tabulka + "." + cs.colName + " LIKE @" + cs.colName + " "; //pro SQLite nutné udělat case insensitive
								if (cs.idxCriteria == 0)
								{
									if (App.SQL || App.MySQL)
									{
										s = s + @" AND " + tabulka + "." + cs.colName + " LIKE @" + cs.colName + " ";
										a.AddParameter("@" + cs.colName, "%" + cs.Criterium + "%");
									}
									else
									{
										a.AddParameter("@" + cs.colName, "%" + (cs.Criterium ?? String.Empty) + "%");
									}
								}
								else if (cs.idxCriteria == 1)
								{
									if (App.SQL || App.MySQL)
									{
										s = s + @" AND " + tabulka + "." + cs.colName + " LIKE @" + cs.colName + " ";
										a.AddParameter("@" + cs.colName, cs.Criterium + "%");
									}
									else
									{
										a.AddParameter("@" + cs.colName, (cs.Criterium ?? String.Empty) + "%");
									}
								}
								else
								{
									if (App.SQL || App.MySQL)
									{
										s = s + @" AND " + tabulka + "." + cs.colName + " LIKE @" + cs.colName + " ";
										a.AddParameter("@" + cs.colName, "%" + cs.Criterium);
									}
									else
									{
										a.AddParameter("@" + cs.colName, "%" + (cs.Criterium ?? String.Empty));
									}
								}
							}
						}
						else if (cs.idxCriteria <= 4) //<> =
						{
							if (NullToString(cs.OwnSELECT).Length > 0)
							{
								// idxCriteria 3 and 4 take their operator text from
								// App.TextCriteria and bind Criterium unchanged.
								s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).Replace(Convert.ToChar(160).ToString(), " ") + " " + App.TextCriteria[cs.idxCriteria] + @"@" + cs.colName + " ";
								a.AddParameter("@" + cs.colName, cs.Criterium);
							}
							else
							{
								s = s + @" AND " + tabulka + "." + cs.colName + " " + App.TextCriteria[cs.idxCriteria] + @"@" + cs.colName + " ";
								a.AddParameter("@" + cs.colName, cs.Criterium);
							}
						}
						else if (cs.idxCriteria == 5) //prazdne
						{
							// idxCriteria 5 matches empty values: with OwnSELECT as IS NULL,
							// otherwise as equal to '', which NULL column values do not satisfy.
							// The final branch is the opposite test.
							if (NullToString(cs.OwnSELECT).Length > 0)
								s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).Replace(Convert.ToChar(160).ToString(), " ") + @" is null ";
							else
								s = s + @" AND " + tabulka + "." + cs.colName + @" = '' ";
						}
						else //neprazdne
						{
							if (NullToString(cs.OwnSELECT).Length > 0)
								s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).Replace(Convert.ToChar(160).ToString(), " ") + @" is not null ";
							else
								s = s + @" AND " + tabulka + "." + cs.colName + @" <> '' ";
						}
					}
					else if (cs.Typ == TypPole.B.ToString())
					{
						// idxCriteria 1 keeps rows whose flag equals 1, with the column name
						// unqualified. Any other value accepts 0, 1 and NULL.
						s = s + @" AND " + (cs.idxCriteria == 1 ? (cs.colName + @" = 1") : "(" + tabulka + "." + cs.colName + @" IN (0, 1) or " + tabulka + "." + cs.colName + @" is null)") + " ";
					}
					else if (cs.Typ == TypPole.RT.ToString())
					{
						// The GUID with its dashes removed is a 32-character hexadecimal alias for
						// the looked-up table. This keeps the correlated subqueries from colliding
						// with names in the outer query.
						string aliasSQL = Guid.NewGuid().ToString().Replace("-", "");
						string tName = fceDb.TableName(f.fk_Table);
						string sql = @", (SELECT " + aliasSQL + ".TypPoved FROM " + tName + " " + aliasSQL;
						sql = sql + @" WHERE " + aliasSQL + ".Id = " + tabulka + ".TypPoved) AS TypPovedzzzzsRT";
						sql = sql + @" ,(SELECT " + aliasSQL + ".Nazev FROM " + tName + " " + aliasSQL;
						sql = sql + @" WHERE " + aliasSQL + ".Id = " + tabulka + ".SSML) AS SSMLRT";
						sql = sql + @" ,(SELECT " + aliasSQL + ".Nazev FROM " + tName + " " + aliasSQL;
						sql = sql + @" WHERE " + aliasSQL + ".Id = " + tabulka + ".HarmonogramUzivatelePS) AS HarmonogramUzivatelePSRT";

						// idxCriteria up to 5 applies an operator from App.DigicCriteria. App.SQL
						// and App.MySQL bind Criterium as an int parameter; SQLite inlines it only
						// when it parses as an integer and otherwise drops this column's clause. 6
						// and 7 test NULL; anything higher reads Criterium as "from|to".
						if (cs.idxCriteria <= 5)
						{
							if (App.SQL || App.MySQL)
							{
								s = s + @" AND " + sql + " " + App.DigicCriteria[cs.idxCriteria] + @"@" + cs.colName + " ";
								a.AddParameterAsInt("@" + cs.colName, IsInteger2(cs.Criterium, 0));
							}
							else if (IsInteger(cs.Criterium))
								s = s + @" AND " + sql + " " + App.DigicCriteria[cs.idxCriteria] + " " + cs.Criterium + " ";
							else
								continue;
						}
						else if (cs.idxCriteria == 6) //prazdne
							s = s + @" AND " + sql + @" is null ";
						else if (cs.idxCriteria == 7) //neprazdne
							s = s + @" AND " + sql + @" is not null ";
						else //rozpětí mezi
						{
							// Both bounds must parse as integers. They are trimmed, stripped of
							// non-breaking and ordinary spaces, and written into the text as
							// literals.
							string[] splitText = cs.Criterium.Split('|');
							if (splitText.Length == 2 && IsInteger(splitText[0]) && IsInteger(splitText[1]))
								s = s + @" AND " + sql + @" BETWEEN " + splitText[0].Trim().Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " AND " + splitText[1].Trim().Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
						}
					}
					else if (cs.ColType == ColType.Int.ToString() && f.fk_Table.Length > 0)
					{
						// This branch handles a foreign-key column shown through a colDbFce
						// expression without App.FirstLetterToField. The display text is matched
						// with LIKE %Criterium%, using the first available of: a prepared subquery
						// from subQueries, the column's OwnSELECT, or the bracketed display column
						// name.
						if (f.colDbFce.Length > 0 && !f.colDbFce.ToUpper().Contains(App.FirstLetterToField))
						{
							if (subQueries.ContainsKey(cs.colName))
								s = s + @" AND " + subQueries[cs.colName] + @" LIKE @" + cs.colName + " ";
							else if (!string.IsNullOrEmpty(f.OwnSELECT))
								s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).Replace(Convert.ToChar(160).ToString(), " ") + @"COLLATE NOCASE LIKE @" + cs.colName + " ";
							else
								s = s + @" AND [" + f.ColDisplName + "] LIKE @" + cs.colName + " ";

							a.AddParameter("@" + cs.colName, "%" + cs.Criterium + "%");
						}
						else if (NullSafeToString(cs.IdItems) != string.Empty)
							s = s + @" AND " + tabulka + "." + cs.colName + @" IN (" + cs.IdItems + ")";
						else if (cs.idxCriteria == -1 && !String.IsNullOrEmpty(cs.Criterium))
						{
							// The preceding IdItems branch inserts that text verbatim into IN
							// (...), so it must be a comma-separated id list. idxCriteria -1 means
							// free text. App.SQL and App.MySQL match ids whose fk_column text in
							// fk_Table is LIKE the pattern; SQLite matches the display column
							// directly.
							if (App.MySQL || App.SQL)
								s = s + @" AND [" + cs.colName + "] IN (SELECT Id FROM " + f.fk_Table + " WHERE " + f.fk_Table + "." + f.fk_column + " LIKE @" + cs.colName + ")";
							else
								s = s + @" AND [" + f.ColDisplName + "] LIKE @" + cs.colName + " ";

							a.AddParameter("@" + cs.colName, "%" + cs.Criterium + "%");
						}
						else if (cs.idxCriteria == -2)
						{
							// idxCriteria -2 selects rows with no reference, stored as either 0 or
							// NULL.
							s = s + " AND ([" + cs.colName + "] = 0 or [" + cs.colName + @"] is null) ";
						}
						else
						{
							// Any other idxCriteria is itself the selected id and is bound as the
							// integer value; Criterium only had to be non-empty.
							s = s + @" AND " + tabulka + "." + cs.colName + @" LIKE @" + cs.colName + " ";
							a.AddParameterAsInt("@" + cs.colName, cs.idxCriteria);
						}
					}
					else if (cs.ColType == ColType.Int.ToString() && NullToString(cs.OwnSELECT).Length > 0)
					{
						// Handles an Int column with an OwnSELECT expression. Text beginning with
						// "SQL" is a packed form split on '%'. Piece index 3 becomes the selected
						// expression and index 2 the table, aliased as that name plus U and joined
						// on its Id equal to the current table's UserId. Fewer than four pieces,
						// or an OwnSELECT shorter than three characters, throw and end the filter
						// as " AND 1 = 0 ".
						string sSql = cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka);
						if (cs.OwnSELECT.ToString().Substring(0, 3) == "SQL")
						{
							string[] sUser = sSql.ToString().Replace(Convert.ToChar(160).ToString(), "").Split('%');
							string sBefore = string.Empty;
							sBefore = sBefore + ' ' + sUser[3].Replace("(SELECT ", string.Empty);
							string s5 = sUser[2].Replace("(SELECT ", string.Empty);
							sBefore = sBefore + " FROM " + s5 + " " + s5 + "U WHERE 1 = 1";
							sBefore = sBefore + " AND " + tabulka + ".Id IS NOT NULL";
							sBefore = sBefore + " AND " + s5 + "U.Id = " + tabulka + ".UserId AND " + s5 + "U.Id IS NOT NULL) ";
							sSql = sBefore;
						}
						// Comparisons are written only when Criterium passes IsInteger. The number
						// is inlined after ',' becomes '.' and non-breaking and ordinary spaces
						// are removed; otherwise this column adds nothing.
						if (cs.idxCriteria <= 5)
						{
							if (IsInteger(cs.Criterium))
								s = s + @" AND " + sSql + " " + App.DigicCriteria[cs.idxCriteria] + cs.Criterium.Replace(',', '.').Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
						}
						else if (cs.idxCriteria == 6)
							s = s + @" AND " + sSql + @" is null ";
						else if (cs.idxCriteria == 7)
							s = s + @" AND " + sSql + @" is not null ";
						else //idxCriteria == 8
						{
							string[] splitText = cs.Criterium.Split('|');
							if (splitText.Length == 2)
							{
								if (IsInteger(splitText[0]) && IsInteger(splitText[1]))
									s = s + @" AND " + cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka) + @" BETWEEN " + splitText[0].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " AND " + splitText[1].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
							}
						}
					}
					else if (cs.ColType == ColType.Int.ToString())
					{
						// Plain Int column. idxCriteria up to 5 binds Criterium through
						// AddParameterAsInt with an operator from App.DigicCriteria; 6 and 7
						// compare with '' for empty and non-empty.
						if (cs.idxCriteria <= 5)
						{
							s = s + @" AND " + tabulka + "." + cs.colName + " " + App.DigicCriteria[cs.idxCriteria] + @"@" + cs.colName + " ";
							a.AddParameterAsInt("@" + cs.colName, cs.Criterium);
						}
						else if (cs.idxCriteria == 6) //prazdne
							s = s + @" AND " + tabulka + "." + cs.colName + @" = '' ";
						else if (cs.idxCriteria == 7) //neprazdne
							s = s + @" AND " + tabulka + "." + cs.colName + @" <> '' ";
						else
						{ //rozpětí mezi
							// Any higher idxCriteria reads "from|to". The trimmed bounds go to
							// @zz1 and @zz2 parameters suffixed with the column name, so range
							// filters on different columns get distinct names.
							string[] splitText = cs.Criterium.Split('|');
							if (splitText.Length == 2)
							{
								s = s + @" AND " + tabulka + "." + cs.colName + @" BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
								a.AddParameterAsInt("@zz1" + cs.colName, splitText[0].Trim());
								a.AddParameterAsInt("@zz2" + cs.colName, splitText[1].Trim());
							}
						}
					}
					else if (cs.ColType == ColType.Real.ToString() || cs.ColType == ColType.Numeric.ToString())
					{
						// Real or Numeric column with OwnSELECT. Criterium must parse with
						// IsDouble before any clause is written, even the NULL tests; otherwise
						// the column is skipped.
						if (NullToString(cs.OwnSELECT).Length > 0)
						{
							if (!IsDouble(cs.Criterium))
								continue;

							string sSql = cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka);
							if (cs.OwnSELECT.ToString().Substring(0, 3) == "SQL")
							{
								string[] sUser = sSql.ToString().Replace(Convert.ToChar(160).ToString(), "").Split('%');
								string sBefore = string.Empty;
								sBefore = sBefore + ' ' + sUser[3].Replace("(SELECT ", string.Empty);
								string s5 = sUser[2].Replace("(SELECT ", string.Empty);
								sBefore = sBefore + " FROM " + s5 + " " + s5 + "U WHERE 1 = 1";
								sBefore = sBefore + " AND " + tabulka + ".Id IS NOT NULL";
								sBefore = sBefore + " AND " + s5 + "U.Id = " + tabulka + ".UserId AND " + s5 + "U.Id IS NOT NULL) ";
								sSql = sBefore;
							}
							if (cs.idxCriteria <= 5)
							{
								if (IsDouble(cs.Criterium))
									s = s + @" AND " + sSql + " " + App.DigicCriteria[cs.idxCriteria] + cs.Criterium.Replace(',', '.').Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
							}
							else if (cs.idxCriteria == 6)
								s = s + @" AND " + sSql + @" is null ";
							else if (cs.idxCriteria == 7)
								s = s + @" AND " + sSql + @" is not null ";
							else //idxCriteria == 8
							{
								string[] splitText = cs.Criterium.Split('|');
								if (splitText.Length == 2 && IsDouble(splitText[0]) && IsDouble(splitText[1]))
									s = s + @" AND " +
										cs.OwnSELECT.Replace("(SELECT ", string.Empty).Replace("{tb}", tabulka).
										Replace(Convert.ToChar(160).ToString(), " ") + @" BETWEEN " +
										splitText[0].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " AND " +
										splitText[1].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
							}
						}
						else if (cs.colDbFce.Length > 0)
						{
							// With colDbFce, the database expression replaces the column. Numbers
							// are inlined with ',' turned into '.', so "1,5" typed under a
							// decimal-comma culture becomes the literal 1.5.
							if (cs.idxCriteria <= 5)
							{
								if (IsDouble(cs.Criterium))
									s = s + @" AND " + cs.colDbFce + " " + App.DigicCriteria[cs.idxCriteria] + cs.Criterium.Replace(',', '.').Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
							}
							else if (cs.idxCriteria == 6)
								s = s + @" AND " + cs.colDbFce + @" is null ";
							else if (cs.idxCriteria == 7)
								s = s + @" AND " + cs.colDbFce + @" is not null ";
							else if (cs.idxCriteria == 8)
							{
								string[] splitText = cs.Criterium.Split('|');
								if (splitText.Length == 2 && IsDouble(splitText[0]) && IsDouble(splitText[1]))
									s = s + @" AND " + cs.colDbFce + @" BETWEEN " + splitText[0].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " AND " + splitText[1].Trim().Replace(",", ".").Replace(Convert.ToChar(160).ToString(), string.Empty).Replace(" ", "") + " ";
							}
						}
						else
						{
							// With neither OwnSELECT nor colDbFce, the raw column is compared with
							// parameters bound by AddParameterAsDouble, and "from|to" ranges use
							// @zz1 and @zz2.
							if (cs.idxCriteria <= 5)
							{
								s = s + @" AND " + cs.colName + " " + App.DigicCriteria[cs.idxCriteria] + @"@" + cs.colName + " ";
								a.AddParameterAsDouble("@" + cs.colName, cs.Criterium, string.Empty);
							}
							else if (cs.idxCriteria == 6)
								s = s + @" AND " + cs.colName + @" = '' ";
							else if (cs.idxCriteria == 7)
								s = s + @" AND " + cs.colName + @" <> '' ";
							else if (cs.idxCriteria == 8)
							{
								string[] splitText = cs.Criterium.Split('|');
								if (splitText.Length == 2)
								{
									s = s + @" AND " + cs.colName + @" BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
									a.AddParameterAsDouble("@zz1" + cs.colName, splitText[0].Trim(), string.Empty);
									a.AddParameterAsDouble("@zz2" + cs.colName, splitText[1].Trim(), string.Empty);
								}
							}
						}
					}
					else if (cs.ColType == ColType.DateTime.ToString())
					{
						// DateTime column. 0 to 5 bind Criterium through AddParameterAsDate with
						// an operator from App.DateTimeCriteria; 6 and 7 compare with ''. 8 to 19
						// are ranges computed from today, 20 is an explicit "from|to" range, and
						// 21 is the programmable filter.
						if (cs.idxCriteria <= 5)
						{
							s = s + " AND " + tabulka + "." + cs.colName + " " + App.DateTimeCriteria[cs.idxCriteria] + "@" + cs.colName + " ";
							a.AddParameterAsDate("@" + cs.colName, cs.Criterium);
						}
						else if (cs.idxCriteria == 6) //prazdne
							s = s + " AND " + tabulka + "." + cs.colName + " = '' ";
						else if (cs.idxCriteria == 7) //neprazdne
							s = s + " AND " + tabulka + "." + cs.colName + " <> '' ";
						else if (cs.idxCriteria == 8) // tento mesic
						{
							// For SQLite the column is wrapped in date(), so stored date-time text
							// compares by day against the day bounds. The other databases compare
							// the column directly. BETWEEN includes both bounds.
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							// Bounds are written as year, month, day with a two-digit month and
							// day; March 5 ends in "-03-05". Text order therefore matches date
							// order.
							DateTime dt1 = GetFirstDayOfCurrentMonth();
							DateTime dt2 = GetLastDayOfCurrentMonth();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 9) // minuly mesic
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt1 = GetFirstDayOfLastMonth();
							DateTime dt2 = GetLastDayOfLastMonth();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 10) // tento ctvrtrok
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt1 = GetFirstDayOfCurrentQuarter();
							DateTime dt2 = GetLastDayOfCurrentQuarter();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 11) // minuly ctvrtrok
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt1 = GetFirstDayOfLastQuarter();
							DateTime dt2 = GetLastDayOfLastQuarter();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 12) // tentorok
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt1 = GetFirstDayOfCurrentYear();
							DateTime dt2 = GetLastDayOfCurrentYear();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 13) // minuly rok
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt1 = GetFirstDayOfLastYear();
							DateTime dt2 = GetLastDayOfLastYear();
							a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 14) // dnesni den
						{
							// "Today" has only a lower bound, so rows dated after today match as
							// well.
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " >= @zz1" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") >= @zz1" + cs.colName + " ";

							DateTime dt = DateTime.Today;
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 15) // minuly den
						{
							// "Yesterday" uses a half-open span, from yesterday inclusive to today
							// exclusive.
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " >= @zz1" + cs.colName + " AND " + tabulka + "." + cs.colName + " < @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") >= @zz1" + cs.colName + " AND date(" + tabulka + "." + cs.colName + ") < @zz2" + cs.colName + " ";

							DateTime dt = DateTime.Today.AddDays(-1);
							DateTime dt2 = DateTime.Today;
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 16) // tento tyden
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " >= @zz1" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") >= @zz1" + cs.colName + " ";

							// "This week" starts at FirstDateInWeek for the current culture and
							// has no upper bound.
							DateTime dt = DateTime.Today.FirstDateInWeek();
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 17) // minuly tyden
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " >= @zz1" + cs.colName + " AND " + tabulka + "." + cs.colName + " < @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") >= @zz1" + cs.colName + " AND date(" + tabulka + "." + cs.colName + ") < @zz2" + cs.colName + " ";

							// "Last week" runs from seven days before this week's start up to, but
							// not including, that start.
							DateTime dt = DateTime.Today.FirstDateInWeek().AddDays(-7);
							DateTime dt2 = DateTime.Today.FirstDateInWeek();
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 18) // poslednich 30 dnu
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							// "Last 30 days" spans today minus 30 through today, both included,
							// which is 31 calendar days. The next branch mirrors it forward.
							DateTime dt = DateTime.Today.AddDays(-30);
							DateTime dt2 = DateTime.Today;
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 19) // dalsich 30 dnu
						{
							if (App.SQL || App.MySQL)
								s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
							else
								s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";

							DateTime dt = DateTime.Today;
							DateTime dt2 = DateTime.Today.AddDays(30);
							a.AddParameter("@zz1" + cs.colName, dt.Year + "-" + dt.Month.ToString("d2") + "-" + dt.Day.ToString("d2"));
							a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
						}
						else if (cs.idxCriteria == 20)
						{
							// Without '|', nothing is added. With it, the first two parts go
							// through DateTime.Parse in the current culture; a part that fails to
							// parse throws and turns the whole filter into " AND 1 = 0 ".
							if (cs.Criterium.Contains('|'))
							{
								string[] d = cs.Criterium.Split('|');

								DateTime dt1 = DateTime.Parse(d[0].Trim());
								DateTime dt2 = DateTime.Parse(d[1].Trim());
								if (App.SQL || App.MySQL)
									s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
								else
									s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @zz1" + cs.colName + " AND @zz2" + cs.colName + " ";
								a.AddParameter("@zz1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
								a.AddParameter("@zz2" + cs.colName, dt2.Year + "-" + dt2.Month.ToString("d2") + "-" + dt2.Day.ToString("d2"));
							}
						}
						else if (cs.idxCriteria == 21) //PF = programmable filter
						{
							//do filtru se pise operator a datum, pripadne dve takove casti oddelene App.PF (rozpeti)
							string op = App.EQ;

							// Programmable filter: the criterium is uppercased, stripped of spaces
							// and split on App.PF into one or two parts. Each part is searched for
							// operator tokens in the fixed order PO, NEOP, NE, EQ, GT, GE. The
							// first token found becomes op and is removed, and the rest goes to
							// VratDatumPF; a remaining "DNES-7" gives today minus seven days. A
							// part with no token is taken as a date with EQ.
							string[] sPF = cs.Criterium.ToUpper().Trim().Replace(" ", string.Empty).Split(new string[] { App.PF }, StringSplitOptions.None);
							if (sPF.Length >= 1)
							{
								sPF[0] = sPF[0].Trim();
								if (sPF[0].IndexOf(App.PO) != -1) //obsahuje PO
								{
									op = App.PO;
									string xx = sPF[0].Replace(App.PO, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else if (sPF[0].IndexOf(App.NEOP) != -1) //obsahuje NEOP
								{
									op = App.NEOP;
									string xx = sPF[0].Replace(App.NEOP, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else if (sPF[0].IndexOf(App.NE) != -1) //obsahuje NE
								{
									op = App.NE;
									string xx = sPF[0].Replace(App.NE, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else if (sPF[0].IndexOf(App.EQ) != -1) //obsahuje EQ
								{
									op = App.EQ;
									string xx = sPF[0].Replace(App.EQ, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else if (sPF[0].IndexOf(App.GT) != -1) //obsahuje GT
								{
									op = App.GT;
									string xx = sPF[0].Replace(App.GT, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else if (sPF[0].IndexOf(App.GE) != -1) //obsahuje GE
								{
									op = App.GE;
									string xx = sPF[0].Replace(App.GE, string.Empty);
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}
								else //pouze date+-neco
								{
									op = App.EQ;
									string xx = sPF[0];
									DateTime? sDatm = fce.VratDatumPF(xx);
									if (sDatm != null)
									{
										DateTime dt1 = (DateTime)sDatm;
										a.AddParameter("@pf1" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
									}
								}

								// A second part fills @pf2 the same way. It also overwrites op,
								// which has no effect because two parts always produce BETWEEN.
								if (sPF.Length == 2)
								{
									sPF[1] = sPF[1].Trim();

									if (sPF[1].IndexOf(App.PO) != -1) //obsahuje PO
									{
										op = App.PO;
										string xx = sPF[1].Replace(App.PO, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else if (sPF[1].IndexOf(App.NEOP) != -1) //obsahuje NEOP
									{
										op = App.NEOP;
										string xx = sPF[1].Replace(App.NEOP, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else if (sPF[1].IndexOf(App.NE) != -1) //obsahuje NE
									{
										op = App.NE;
										string xx = sPF[1].Replace(App.NE, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else if (sPF[1].IndexOf(App.EQ) != -1) //obsahuje EQ
									{
										op = App.EQ;
										string xx = sPF[1].Replace(App.EQ, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else if (sPF[1].IndexOf(App.GT) != -1) //obsahuje GT
									{
										op = App.GT;
										string xx = sPF[1].Replace(App.GT, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else if (sPF[1].IndexOf(App.GE) != -1) //obsahuje GE
									{
										op = App.GE;
										string xx = sPF[1].Replace(App.GE, string.Empty);
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
									else //pouze date+-neco
									{
										op = App.EQ;
										string xx = sPF[1];
										DateTime? sDatm = fce.VratDatumPF(xx);
										if (sDatm != null)
										{
											DateTime dt1 = (DateTime)sDatm;
											a.AddParameter("@pf2" + cs.colName, dt1.Year + "-" + dt1.Month.ToString("d2") + "-" + dt1.Day.ToString("d2"));
										}
									}
								}
							}

							//aplikuje filtr
							if (sPF.Length == 1)
							{
								// One part adds a clause only when its date parsed, meaning @pf1
								// exists. Two parts need both @pf1 and @pf2, and three or more
								// parts add nothing.
								if (a.IsExistsParameterV4("@pf1" + cs.colName))
								{
									if (App.SQL || App.MySQL)
										s = s + " AND " + tabulka + "." + cs.colName + " " + op + " @pf1" + cs.colName + " ";
									else
										s = s + " AND date(" + tabulka + "." + cs.colName + ")" + op + " @pf1" + cs.colName + " ";
								}
							}
							else if (sPF.Length == 2 && a.IsExistsParameterV4("@pf1" + cs.colName) && a.IsExistsParameterV4("@pf2" + cs.colName))
							{
								if (App.SQL || App.MySQL)
									s = s + " AND " + tabulka + "." + cs.colName + " BETWEEN @pf1" + cs.colName + " AND @pf2" + cs.colName + " ";
								else
									s = s + " AND date(" + tabulka + "." + cs.colName + ") BETWEEN @pf1" + cs.colName + " AND @pf2" + cs.colName + " ";
							}
						}
					}
				}
			}
			catch (Exception s1)
			{
				new ErrToLog(s1, "Module.cs -> fce", true, App.AppName);
				// A failed filter selects no rows.
				return " AND 1 = 0 ";
			}
			return s;
		}
		/// <summary>
		/// Reduced variant of PridejFiltr that honours only Typ S columns, each written as column =
		/// idxCriteria. All other columns, and the COLWHERE column, add nothing. Errors give the
		/// same " AND 1 = 0 " fallback.
		/// </summary>
		public static string PridejFiltr4(AdoSQLite a, List<ColumnsDescription> Filter, string tabulka, string COLWHERE, Dictionary<string, string> subQueries)
		{
			string s = string.Empty;
			try
			{
				foreach (ColumnsDescription f in Filter.ToList())
				{
					object o = f;
					ColumnsDescription cs = (ColumnsDescription)o;

					if (!string.IsNullOrEmpty(COLWHERE) && COLWHERE.ToUpper() == cs.colName.ToUpper())
						continue;

					if (cs.Criterium.Length <= 0)
						continue;

					if (cs.Typ == TypPole.S.ToString())
						s = s + @" AND " + f.colName + " = " + cs.idxCriteria + " ";
				}
			}
			catch (Exception s1)
			{
				new ErrToLog(s1, "Module.cs -> fce", true, App.AppName);
				// A failed filter selects no rows.
				return " AND 1 = 0 ";
			}
			return s;
		}
		public static string dobaTrvani(DateTime cas)
		{
			// Returns the seconds elapsed since cas as text with six decimals and the current
			// culture's separators; 1.5 seconds reads "1,500000" under cs-CZ.
			return System.DateTime.Now.Subtract(cas).TotalSeconds.ToString("N6");
		}
		#endregion SQL
		/// <summary>
		/// Vraci index prvniho vybraneho radku
		/// </summary>
		/// <param name="gv"></param>
		/// <returns></returns>
		public static int SelectedRow(DataGridView gv)
		{
			// Returns the index of the first row whose Selected flag is set, scanning from the
			// top, or -1. The current cell alone does not count as a selection.
			int iRowIndex = -1;
			if ((gv.CurrentCell != null) || (gv.Rows.Count > 0))
			{
				for (int i = 0; i < gv.Rows.Count; i++)
				{
					if (gv.Rows[i].Selected == true)
					{
						iRowIndex = i;
						break;
					}
				}
			}
			return iRowIndex;
		}
		public static List<int> SelectedRows(DataGridView gv)
		{
			// Collects every row index with Selected set, in ascending order. An empty list means
			// nothing is selected.
			List<int> idRowIndex = new List<int>();

			if ((gv.CurrentCell != null) || (gv.Rows.Count > 0))
			{
				for (int i = 0; i < gv.Rows.Count; i++)
					if (gv.Rows[i].Selected == true)
						idRowIndex.Add(i);
			}
			return idRowIndex;
		}
		/// <summary>
		/// Builds a detached, unbound grid with cloned columns and rows. Cloning a cell does not
		/// copy its value, so each value is copied by position after the row is cloned.
		/// </summary>
		public static DataGridView CopyDataGridView(DataGridView dgv_org)
		{
			DataGridView dgv_new = new DataGridView();
			try
			{
				if (dgv_new.Columns.Count == 0)

					foreach (DataGridViewColumn dgvc in dgv_org.Columns)
						dgv_new.Columns.Add(dgvc.Clone() as DataGridViewColumn);

				DataGridViewRow row = new DataGridViewRow();
				for (int i = 0; i < dgv_org.Rows.Count; i++)
				{
					row = (DataGridViewRow)dgv_org.Rows[i].Clone();
					int j = 0;
					foreach (DataGridViewCell dc in dgv_org.Rows[i].Cells)
					{
						row.Cells[j].Value = dc.Value;
						j++;
					}
					dgv_new.Rows.Add(row);
				}
				dgv_new.AllowUserToAddRows = false;
				dgv_new.Refresh();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return dgv_new;
		}
		/// <summary>
		/// Sizes columns in two passes. Content auto-sizing first yields natural widths, which then
		/// become each visible non-Fill column's FillWeight (capped at 740) and MinimumWidth
		/// (capped at 100). Switching to Fill then spreads the grid width in proportion to content.
		/// Columns 50 and 300 pixels wide get weights 50 and 300, so the second receives six times
		/// the space.
		/// </summary>
		public static void setColumnsWidth(DataGridView dataGridView1, bool AllCells = false)
		{
			if (AllCells)
				dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCellsExceptHeader;
			else
				dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCellsExceptHeader;

			for (int i = 0; i < dataGridView1.Columns.Count; i++)
			{
				if (dataGridView1.Columns[i].Visible == true && dataGridView1.Columns[i].AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
				{
					int iWidth = dataGridView1.Columns[i].Width;
					dataGridView1.Columns[i].MinimumWidth = iWidth > 100 ? 100 : iWidth;
					dataGridView1.Columns[i].FillWeight = iWidth > 740 ? 740 : iWidth;
				}
			}
			dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		}
		public static void DisableDataGridViewSorting(DataGridView gv)
		{
			for (int i = 0; i < gv.Columns.Count; i++)
				gv.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
		}
		/// <summary>
		/// Scales each colour channel down by percent and keeps alpha. With R = 200 and percent 25,
		/// red loses (int)(2.0 * 25) = 50 and becomes 150. 0 leaves the colour unchanged; 100 gives
		/// black with the same alpha.
		/// </summary>
		public static Color DarkenColor(Color colorIn, int percent)
		{
			if (percent < 0 || percent > 100)
				throw new ArgumentOutOfRangeException("percent");

			int alpha = colorIn.A;
			int red = colorIn.R - (int)((colorIn.R / 100.0f) * percent);
			int green = colorIn.G - (int)((colorIn.G / 100.0f) * percent);
			int blue = colorIn.B - (int)((colorIn.B / 100.0f) * percent);

			return Color.FromArgb(alpha, red, green, blue);
		}
		public static Color ContrastColor(Color iColor)
		{
			// Computes perceived brightness from the luma weights 0.299, 0.587 and 0.114; above
			// 60% of full scale black is chosen, otherwise white. Yellow (255, 255, 0) gives about
			// 226, or 0.89 of 255, so black; navy (0, 0, 128) gives about 15, so white.
			double y = 0.299 * iColor.R + 0.587 * iColor.G + 0.114 * iColor.B;
			return y / 255 > 0.6 ? Color.Black : Color.White;
		}
		public static string AssemblyInformationalProductVersion
		{
			get
			{
				try
				{
					System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
					int a = fvi.ProductVersion.LastIndexOf('.');

					return fvi.ProductVersion.Substring(0, a);
				}
				catch (Exception ex)
				{
					new ErrToLog(ex, App.AppName, true);
					return string.Empty;
				}

			}
		}
		public static string AssemblyFileVersion
		{
			get
			{
				// Returns the full file version with all parts. Unlike the informational version
				// above, it has no exception handling.
				System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
				return fvi.FileVersion;
			}
		}
		/// <summary>
		/// Reverses Encrypt: base64 text is decrypted with TripleDES in ECB mode with PKCS7
		/// padding. The key is either the MD5 hash of key (16 bytes) or key's raw UTF-8 bytes,
		/// which must then be a valid TripleDES key length. Any exception, such as bad base64, an
		/// invalid key or broken padding, returns an empty string.
		/// </summary>
		public static string Decrypt(string toDecrypt, string key, bool useHashing)
		{
			try
			{
				byte[] keyArray;
				byte[] toEncryptArray = Convert.FromBase64String(toDecrypt);

				if (useHashing)
				{
					MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
					keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
					hashmd5.Clear();
				}
				else
				{
					keyArray = UTF8Encoding.UTF8.GetBytes(key);
				}

				TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
				tdes.Key = keyArray;
				tdes.Mode = CipherMode.ECB;
				tdes.Padding = PaddingMode.PKCS7;

				ICryptoTransform cTransform = tdes.CreateDecryptor();
				byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
				tdes.Clear();

				return UTF8Encoding.UTF8.GetString(resultArray);
			}
			catch
			{
				return string.Empty;
			}
		}
		/// <summary>
		/// Text is UTF-8 encoded, encrypted and returned as base64. Decrypt restores it only with
		/// the same key and the same useHashing choice. Unlike Decrypt, errors such as an invalid
		/// key length are thrown to the caller.
		/// </summary>
		public static string Encrypt(string toEncrypt, string key, bool useHashing)
		{
			byte[] keyArray;
			byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

			if (useHashing)
			{
				MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
				keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
				hashmd5.Clear();
			}
			else
			{
				keyArray = UTF8Encoding.UTF8.GetBytes(key);
			}

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
			tdes.Key = keyArray;
			tdes.Mode = CipherMode.ECB;
			tdes.Padding = PaddingMode.PKCS7;

			ICryptoTransform cTransform = tdes.CreateEncryptor();
			byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
			tdes.Clear();
			return Convert.ToBase64String(resultArray, 0, resultArray.Length);
		}
		public static void TitleForm(Form f, string modul)
		{
			string Edition = AppSettings.App_TypeOfLicence;
			// The caption is the form's Tag text, the product version, the licence edition, and
			// either the registered name in parentheses or a fixed unregistered label. A form
			// tagged "Faktury" with version 1.2.3, edition Pro and no name reads "Faktury 1.2.3
			// Pro (Neregistrovaná)".
			f.Text = (f.Tag == null) ? string.Empty : f.Tag.ToString();
			f.Text += " " + AssemblyInformationalProductVersion;
			if (AppSettings.App_RegName != String.Empty)
				f.Text += " " + Edition + " (" + AppSettings.App_RegName + ")";
			else
				f.Text += " " + Edition + " (Neregistrovaná)";
		}
		public static string GeneratePasswordHash2(string thisPassword)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			// White-space runs collapse to one space. The first character is then lowercased and
			// the rest uppercased, so letter case does not change the hash.
			thisPassword = Regex.Replace(thisPassword, @"\s+", " ");

			// An empty password makes Substring throw here; VerifyHashPassword rejects empty input
			// before calling.
			string start = thisPassword.Substring(0, 1).ToLower();
			string end = thisPassword.Substring(1).ToUpper();
			thisPassword = start + "|^0t" + end + "|^0t";
			// Worked example: "abc" becomes "a|^0tBC|^0t", 11 characters, then "a|^0tBC|^0t11",
			// and that 13-character text is hashed.
			thisPassword += thisPassword.Length.ToString();

			//Convert it to bytes, compute the hash and compare it to what's written in the database
			byte[] bytes = Encoding.ASCII.GetBytes(thisPassword);
			// Encoding.ASCII turns every non-ASCII character into '?', so such characters hash
			// alike.
			byte[] hashBytes = md5.ComputeHash(bytes);

			//Convert it to hex string for comparison against the database
			StringBuilder sb = new StringBuilder(hashBytes.Length);

			for (int i = 0; i < hashBytes.Length; i++)
				sb.Append(hashBytes[i].ToString("X2"));

			string hashed = sb.ToString();

			// The hash is 32 uppercase hex characters. Character 8 is replaced by the length of
			// the hashed text: for "abc" that is eight hex digits, "13", then the last 23 digits,
			// 33 characters in all.
			hashed = hashed.Substring(0, 8) + thisPassword.Length.ToString() + hashed.Substring(9);

			return hashed;
		}
		public static bool VerifyHashPassword(string thisPassword, string thisHash)
		{
			if (thisPassword == null || thisHash == null)
				return false;
			if (thisPassword.Length == 0 || thisHash.Length == 0)
				return false;
			bool bRetVal = false;

			// Recomputes the hash and compares with ordinal equality, so the stored value must
			// keep exactly this uppercase form.
			string hashOfPwd2 = GeneratePasswordHash2(thisPassword);
			if (hashOfPwd2 == thisHash)
				bRetVal = true;
			return bRetVal;
		}
		public static bool KontrolaLicence(bool ZoobrazitHlasku = true)
		{
			// Only the Lite edition fails. It can show the notice dialog modally and returns
			// false; every other edition returns true.
			if (AppSettings.App_TypeOfLicence == Verze.Lite.ToString())
			{
				if (ZoobrazitHlasku == true)
				{
					frmHlaska f = new frmHlaska();
					f.StartPosition = FormStartPosition.CenterParent;
					f.ShowDialog();
				}
				return false;
			}

			return true;
		}
		/// <summary>
		/// Maximalizuje velikost obrázku, ale kontroluje aby max obrazek nebyl vetsi nez max sirka a max vyska.
		/// </summary>
		/// <param name="image"></param>
		/// <param name="maxWidth"></param>
		/// <param name="maxHeight"></param>
		/// <returns></returns>
		public static Image ScaleImage(this Image image, int maxWidth, int maxHeight)
		{
			// Scales by the smaller of the two ratios, so the result fits inside maxWidth by
			// maxHeight with its aspect ratio kept; small images are enlarged too. 400 by 200 into
			// 100 by 100 uses 0.25 and gives 100 by 50. A ratio that rounds a side to 0 makes the
			// Bitmap constructor throw. The caller owns the new Bitmap.
			var ratioX = (double)maxWidth / image.Width;
			var ratioY = (double)maxHeight / image.Height;
			var ratio = Math.Min(ratioX, ratioY);

			var newWidth = (int)(image.Width * ratio);
			var newHeight = (int)(image.Height * ratio);

			var newImage = new Bitmap(newWidth, newHeight);

			using (var graphics = Graphics.FromImage(newImage))
				graphics.DrawImage(image, 0, 0, newWidth, newHeight);

			return newImage;
		}
		public static Image ScaleImageBigImage(Image image, int maxWidth = 200, int maxHeight = 200, bool OnlyLarge = true)
		{
			int sourceWidth = image.Width;
			int sourceHeight = image.Height;

			var ratioX = (double)maxWidth / sourceWidth;
			var ratioY = (double)maxHeight / sourceHeight;
			var ratio = Math.Min(ratioX, ratioY);

			// With OnlyLarge, an image that already fits (a ratio of 1 or more) is returned as the
			// very object passed in, not a copy.
			if (ratio >= 1)
				if (OnlyLarge)
					return image;

			var newWidth = (int)(image.Width * ratio);
			var newHeight = (int)(image.Height * ratio);

			var newImage = new Bitmap(newWidth, newHeight);

			using (var graphics = Graphics.FromImage(newImage))
			{
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(image, 0, 0, newWidth, newHeight);
			}
			return newImage;
		}
		public static string fileSize(string fileName)
		{
			string[] sizes = { App.B, App.KB, App.MB, App.GB };
			double len = new FileInfo(fileName).Length;
			int order = 0;
			// Divides by 1024 while the value is at least 1024 and a larger unit exists. 1536
			// bytes give 1.5 with App.KB, and anything from 1024 GB upward stays in App.GB. The
			// 0.## format prints up to two decimals in the current culture. A missing file throws
			// from FileInfo.Length.
			while (len >= 1024 && order + 1 < sizes.Length)
			{
				order++;
				len = len / 1024;
			}

			return string.Format("{0:0.##} {1}", len, sizes[order]);
		}
		public static bool EnableOpenRecord(int idTable, bool JeCiselnik = false)
		{
			// Checks read permission for table idTable; outside the Ultimate edition everything is
			// allowed. Without a logged-on user it asks whether to log in and shows the login form
			// modally; declining or cancelling returns false. The table's row in App.dtTabulkyRole
			// then decides through its ReadRecord value, read by ReturnBoolean with "0"/"1"
			// allowed and false as fallback, with a warning on denial. A table without a row is
			// allowed.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							// SingleOrDefault throws if two role rows share the IdTable, and
							// Field<int> throws on a NULL IdTable; either exception propagates to
							// the caller.
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["ReadRecord"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_VIDITELNAOST_MUSIS_SE_PRIHLASIT_ROLI_KTERA_TUTO_VIDITELNOST_MA, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
								return true;
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["ReadRecord"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_VIDITELNAOST_MUSIS_SE_PRIHLASIT_ROLI_KTERA_TUTO_VIDITELNOST_MA, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
						return true;
				}
			}
			else
				return true;
		}
		/// <summary>
		/// Vraci, zda je povolena editace zaznamu tabulky
		/// </summary>
		/// <param name="idTable"></param>
		/// <returns></returns>
		public static bool EnableEditForUltimateVersion(int idTable, bool JeCiselnik = false, bool ShowMsg = true)
		{
			//JeCiselnik pokud je true pak mohou být data ciselníků povolena i v případě základní roli
			if (AppSettings.App_IsUltimate)
			{
				// Checks edit permission; JeCiselnik marks catalog tables. The login flow matches
				// EnableOpenRecord, then the role row's EditRecord value decides. Without a row
				// the global App.ModifyRecord decides, but a catalog table is refused while
				// App.EnableEditCiselniky is false. ShowMsg false suppresses every warning, so the
				// check can run silently.
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EditRecord"].ToString(), false, true, false);
								if (bRole == false)
								{
									if (ShowMsg)
										MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_TUTO_POLOZKU_UPDATE, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								}
								return bRole;
							}
							else
							{
								if (App.ModifyRecord == false)
								{
									if (ShowMsg)
										MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_TUTO_POLOZKU_UPDATE, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								}
								if (App.ModifyRecord == true)
									if (JeCiselnik == true && App.EnableEditCiselniky == false)
									{
										if (ShowMsg)
											MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_CISELNIKY_UPDATE_FUNCI, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
										return false;
									}
								return App.ModifyRecord;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EditRecord"].ToString(), false, true, false);
						if (bRole == false)
						{
							if (ShowMsg)
								MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_TUTO_POLOZKU_UPDATE, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						return bRole;
					}
					else
					{
						if (App.ModifyRecord == false)
						{
							if (ShowMsg)
								MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_CISELNIKY_UPDATE_FUNCI, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						if (App.ModifyRecord == true)
							if (JeCiselnik == true && App.EnableEditCiselniky == false)
							{
								if (ShowMsg)
									MessageBox.Show(App.NEMAS_OPRAVNENI_EDITOVAT_CISELNIKY_UPDATE_FUNCI, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return false;
							}
						return App.ModifyRecord;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableCreateRecordForUltimateVersion(int idTable, bool JeCiselnik = false)
		{
			//JeCiselnik pokud je true pak mohou být data ciselníků povolena i v případě základní roli
			if (AppSettings.App_IsUltimate)
			{
				// Checks insert permission with the same structure as the edit check, using the
				// InsertRecord column and App.CreateRecord as fallback, including the catalog
				// rule. Warnings are always shown.
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["InsertRecord"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_PRO_VLOZENI_NOVE_POLOZKY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.CreateRecord == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_PRO_VLOZENI_NOVE_POLOZKY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								if (App.CreateRecord == true)
									if (JeCiselnik == true && App.EnableEditCiselniky == false)
									{
										MessageBox.Show(App.NEMAS_OPRAVNENI_VKLADAT_DO_CISELNIKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
										return false;
									}
								return App.CreateRecord;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["InsertRecord"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_PRO_VLOZENI_NOVE_POLOZKY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.CreateRecord == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_VKLADAT_DO_CISELNIKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						if (App.CreateRecord == true)
							if (JeCiselnik == true && App.EnableEditCiselniky == false)
							{
								MessageBox.Show(App.NEMAS_OPRAVNENI_VKLADAT_DO_CISELNIKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return false;
							}

						return App.CreateRecord;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableDeleteRecordForUltimateVersion(int idTable, bool JeCiselnik = false)
		{
			//JeCiselnik pokud je true pak mohou být data ciselníků povolena i v případě základní roli
			if (AppSettings.App_IsUltimate)
			{
				// Checks delete permission from the DeleteRecord column, with App.DeleteRecord and
				// the catalog rule as fallback. Warnings are always shown.
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["DeleteRecord"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.DeleteRecord == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								if (App.DeleteRecord == true)
									if (JeCiselnik == true && App.EnableEditCiselniky == false)
									{
										MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
										return false;
									}
								return App.DeleteRecord;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["DeleteRecord"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.DeleteRecord == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						if (App.DeleteRecord == true)
							if (JeCiselnik == true && App.EnableEditCiselniky == false)
							{
								MessageBox.Show(App.NEMAS_OPRAVNENI_MAZAT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return false;
							}
						return App.DeleteRecord;
					}
				}
			}
			else
				return true;
		}
		public static bool EnablePrint(int idTable)
		{
			// Checks print permission from the role row's EnablePrint column, falling back to
			// App.EnablePrint. The catalog rule does not apply here.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EnablePrint"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_TISKNOUT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnablePrint == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_TISKNOUT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnablePrint;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EnablePrint"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_TISKNOUT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnablePrint == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_TISKNOUT_ZAZNAMY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return App.EnablePrint;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableExportToExcel(int idTable)
		{
			// Checks export permission from the EnableExportToExcel column, falling back to
			// App.EnableExportEx.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EnableExportToExcel"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnableExportEx == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnableExportEx;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EnableExportToExcel"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnableExportEx == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_DATA, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						return App.EnableExportEx;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableExportToTemplates(int idTable)
		{
			// Checks template export permission from the column spelt EnableExportTemlates, which
			// must match the role table as written, falling back to App.EnableExportTempl.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EnableExportTemlates"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnableExportTempl == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnableExportTempl;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EnableExportTemlates"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_TABULKU, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnableExportTempl == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_EXPORTOVAT_DATA, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						return App.EnableExportTempl;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableSendEmail(int idTable)
		{
			// Checks e-mail permission from the EnableSendEmail column, falling back to
			// App.EnableSendEmail.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EnableSendEmail"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_ODESILAT_EMAILY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnableSendEmail == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_ODESILAT_EMAILY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnableSendEmail;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EnableSendEmail"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_ODESILAT_EMAILY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnableSendEmail == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_ODESILAT_EMAILY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						return App.EnableSendEmail;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableOpenDoc(int idTable)
		{
			// Checks document-opening permission, read from the IdPath column of the role row and
			// falling back to App.EnableOpenDoc.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["IdPath"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnableOpenDoc == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnableOpenDoc;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["IdPath"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnableOpenDoc == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						return App.EnableOpenDoc;
					}
				}
			}
			else
				return true;
		}
		public static bool EnableOpenFolder(int idTable)
		{
			// Checks folder-opening permission from the EnableOpenFolder column, falling back to
			// App.EnableOpenFolder. The denial message is the same as for documents.
			if (AppSettings.App_IsUltimate)
			{
				if (App.LogonName == String.Empty)
				{
					DialogResult d = MessageBox.Show(App.NEPRIHLASEN_UZIVATEL, App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if (d == DialogResult.Yes)
					{
						frmLogin f = new frmLogin();
						f.StartPosition = FormStartPosition.CenterParent;
						f.ShowDialog();
						if (App.LogonName == String.Empty)
							return false;
						else
						{
							DataRow dtrr = null;
							if (App.dtTabulkyRole.Rows.Count > 0)
								dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
							if (dtrr != null)
							{
								bool bRole = fce.ReturnBoolean(dtrr["EnableOpenFolder"].ToString(), false, true, false);
								if (bRole == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return bRole;
							}
							else
							{
								if (App.EnableOpenFolder == false)
									MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
								return App.EnableOpenFolder;
							}
						}
					}
					else
						return false;
				}
				else
				{
					DataRow dtrr = null;
					if (App.dtTabulkyRole.Rows.Count > 0)
						dtrr = App.dtTabulkyRole.AsEnumerable().SingleOrDefault(a => a.Field<int>("IdTable") == idTable);
					if (dtrr != null)
					{
						bool bRole = fce.ReturnBoolean(dtrr["EnableOpenFolder"].ToString(), false, true, false);
						if (bRole == false)
							MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return bRole;
					}
					else
					{
						if (App.EnableOpenFolder == false)
						{
							MessageBox.Show(App.NEMAS_OPRAVNENI_OTEVRIT_DOKUMNETY, App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
							return false;
						}
						return App.EnableOpenFolder;
					}
				}
			}
			else
				return true;
		}
		/// <summary>
		/// Vraci nazev databaze
		/// </summary>
		/// <returns></returns>
		public static string dbName()
		{
			// Returns a fixed schema prefix; dbUsers below qualifies the Users table with the same
			// prefix.
			return "db1";
		}
		public static string dbUsers()
		{
			return "db1.Users";
		}
		public static bool RunOnNetwork()
		{
			bool network = false;
			try
			{
				DriveInfo[] allDrives = DriveInfo.GetDrives();

				// A base directory starting with \\ is a UNC share. Otherwise its drive letter is
				// compared with every network drive. Any exception leaves the result false.
				if (AppDomain.CurrentDomain.BaseDirectory.Substring(0, 2) == @"\\")
					network = true;
				else
				{
					foreach (DriveInfo d in allDrives)
						if (d.DriveType == DriveType.Network && d.RootDirectory.Name.Substring(0, 1) == AppDomain.CurrentDomain.BaseDirectory.Substring(0, 1))
							network = true;
				}
			}
			catch (Exception)
			{ }
			return network;
		}
		public static int GetLastIdFromTable(string TableName)
		{
			AdoSQLite a = new AdoSQLite();
			// Runs SELECT max(id) over the whole table. SelectRowByLastId treats a result of -1 as
			// no row.
			a.SetQuery = @"SELECT max(id) FROM " + TableName;
			return a.ReturnIntOneValue();
		}
		public static void SelectRowById(MyDataGridView dgv, string id)
		{
			try
			{
				// Finds the first row whose column-0 formatted text equals id. It makes the first
				// visible column of that row current, because a hidden cell cannot become current,
				// then scrolls the row to the top and selects it. No match leaves the grid alone;
				// errors are logged, not thrown.
				for (int i = 0; i < dgv.Rows.Count; i++)
					if (dgv[0, i].FormattedValue.ToString() == id)
					{

						int n = -1;
						for (int s = 0; s < dgv.Columns.Count; s++)
							if (dgv.Columns[s].Visible == true)
							{
								n = s;
								break;
							}
						if (n == -1)
							return;
						dgv.CurrentCell = dgv[n, i];

						dgv.FirstDisplayedScrollingRowIndex = i;
						dgv.Rows[i].Selected = true;
						break;
					}
			}
			catch (Exception ex)
			{
				new ErrToLog(ex, "fce.cs SelectRowById", false, App.AppName);
			}
		}
		public static void SelectRowByLastId(MyDataGridView dgv, string TableName)
		{
			try
			{
				// Performs the same selection as SelectRowById, using the table's highest id.
				string id = GetLastIdFromTable(TableName).ToString();
				if (id == "-1")
					return;

				for (int i = 0; i < dgv.Rows.Count; i++)
					if (dgv[0, i].FormattedValue.ToString() == id)
					{

						int n = -1;
						for (int s = 0; s < dgv.Columns.Count; s++)
							if (dgv.Columns[s].Visible == true)
							{
								n = s;
								break;
							}
						if (n == -1)
							return;
						dgv.CurrentCell = dgv[n, i];

						dgv.FirstDisplayedScrollingRowIndex = i;
						dgv.Rows[i].Selected = true;
						break;
					}
			}
			catch (Exception ex)
			{
				new ErrToLog(ex, "fce.cs SelectRowByLastId", false, App.AppName);
			}
		}
		/// <summary>
		/// Slozka ApplicationData/altatro.cz se pouziva jako target folder pro MSI ultimate verzi
		/// proto je to pouzito i zde.
		/// </summary>
		/// <returns></returns>
		public static string pathToFile()
		{
			// The Ultimate edition keeps its files in a fixed subfolder of the roaming
			// ApplicationData folder, created on first use. Other editions use the application's
			// base directory. The cXML settings such as the last opened folder are stored here.
			if (Ev.AppSettings.App_IsUltimate)
			{
				string diskovaCesta = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "altatro.cz");
				if (!System.IO.Directory.Exists(diskovaCesta))
					System.IO.Directory.CreateDirectory(diskovaCesta);
				return diskovaCesta;
			}
			else
				return AppDomain.CurrentDomain.BaseDirectory;
		}
		public static bool FileInUse(string path)
		{
			try
			{
				// Opening with FileMode.Open and default read-write access throws IOException
				// while another process holds the file in a conflicting mode; that is reported as
				// in use. A missing file reports false. Other exceptions, such as
				// UnauthorizedAccessException, propagate.
				using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open))
				{
				}
				return false;
			}
			catch (System.IO.FileNotFoundException)
			{
				return false;
			}
			catch (System.IO.IOException)
			{
				return true;
			}
		}
		public static bool CreateDirectory(string path)
		{
			// Returns true when the folder already exists or could be created, nested levels
			// included. Failures are written to the console and return false.
			try
			{
				// Determine whether the directory exists.
				if (System.IO.Directory.Exists(path))
				{
					return true;
				}

				// Try to create the directory.
				System.IO.Directory.CreateDirectory(path);
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("The process failed: {0}", e.ToString());
				return false;
			}
		}
		/// <summary>
		/// Pouzivá se pro komboboxy, kde chci prelozit text do jazyka podle sabloy! Každý ListItem (Enum) musi mit v sobe description, nebo parametr pro default display.
		/// </summary>
		/// <param name="en"></param>
		/// <returns></returns>
		public static string ToStringEnums(Enum en)
		{
			// Returns the DescriptionAttribute text of the enum member, otherwise its name. A
			// combined flags value has no member of its own, so it returns ToString's comma list.
			Type type = en.GetType();
			MemberInfo[] memInfo = type.GetMember(en.ToString());
			if (memInfo != null && memInfo.Length > 0)
			{
				object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
				if (attrs != null && attrs.Length > 0)
					return ((DescriptionAttribute)attrs[0]).Description;
			}

			return en.ToString();
		}
		/// <summary>
		/// pouziva se napr. pro SQLite. Kvuli vyhledavání řádku. Zde vyměním s-caron , za sroušené s a jsme v pohodě, na bunku s s-caron bude ale výběr stejně aplikován!
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string replaceDiacriticsForSQLite(string text)
		{
			// Lowercases first, so only lowercase forms need mapping. The listed Czech letters
			// lose their marks; all other characters stay.
			string sToRet = text.ToLower();

			sToRet = sToRet.Replace('ě', 'e');
			sToRet = sToRet.Replace('š', 's');
			sToRet = sToRet.Replace('č', 'c');
			sToRet = sToRet.Replace('ř', 'r');
			sToRet = sToRet.Replace('ž', 'z');
			sToRet = sToRet.Replace('ý', 'y');
			sToRet = sToRet.Replace('á', 'a');
			sToRet = sToRet.Replace('í', 'i');
			sToRet = sToRet.Replace('é', 'e');
			sToRet = sToRet.Replace('ú', 'u');
			sToRet = sToRet.Replace('ů', 'u');

			return sToRet;
		}
		public static byte[] ReadFile(string filePath)
		{
			byte[] buffer;
			// FileShare.ReadWrite lets the file be read while other processes have it open for
			// writing. Read may return fewer bytes than asked, so the loop below continues until
			// it returns 0.
			FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				int length = (int)fileStream.Length;  // get file length
				buffer = new byte[length];            // create buffer
				int count;                            // actual number of bytes read
				int sum = 0;                          // total number of bytes read

				// read until Read method returns 0 (end of the stream has been reached)
				while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
					sum += count;  // sum is a buffer offset for next reading
			}
			finally
			{
				fileStream.Close();
			}
			return buffer;
		}
		public static string GetUniqueFilename(string fullPath)
		{
			// Relative paths are first resolved against the current directory.
			if (!Path.IsPathRooted(fullPath))
				fullPath = Path.GetFullPath(fullPath);
			if (File.Exists(fullPath))
			{
				String filename = Path.GetFileName(fullPath);
				String path = fullPath.Substring(0, fullPath.Length - filename.Length);
				String filenamebase = Path.GetFileNameWithoutExtension(fullPath);
				String extension = Path.GetExtension(fullPath);
				int i = 1;
				// Tries name_1, name_2 and so on, placed before the extension, until a free name
				// appears. With report.pdf and report_1.pdf present, the result is report_2.pdf. A
				// name that is already free is returned unchanged.
				do
				{
					fullPath = Path.Combine(path, String.Format("{0}_{1}{2}", filenamebase, i++, extension));
				} while (File.Exists(fullPath));
			}
			return fullPath;
		}
		public static string GetLastOpenFolder()
		{
			// Reads the folder stored under App.OPEN_LAST_FOLDER in the settings file at
			// pathToFile, falling back to My Documents. SaveLastOpenFolder writes the same node.
			cXML x = new cXML();
			x.Path = fce.pathToFile();
			string s = x.GetValueFromNod(App.OPEN_LAST_FOLDER);
			if (string.IsNullOrEmpty(s))
				s = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			return s;
		}
		public static void SaveLastOpenFolder(string folder)
		{
			cXML x = new cXML();
			x.Path = fce.pathToFile();
			x.WriteValue(App.OPEN_LAST_FOLDER, folder);
		}
		/// <summary>
		/// Vraci defaultní hodnotu klice
		/// </summary>
		/// <param name="keyPath">Zadane cesta v Registry (HKEY_CLASSES_ROOT)</param>
		/// <returns></returns>
		public static string GetClassesRootKeyDefaultValue(string keyPath)
		{
			// Returns null both for a missing key and for a key without a default value, so
			// callers cannot tell the two apart.
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(keyPath))
			{
				if (key == null)
				{
					// The key doesn't exist
					return null;
				}

				object value = key.GetValue(null); // null means "give me the default value" here

				if (value == null)
				{
					// There's no default value set for this key
					return null;
				}

				// Convert it to a string
				string path = value.ToString();
				return path;
			}
		}
		/// <summary>
		/// MoveTo is only used for file renaming.
		/// </summary>
		/// <param name="fileInfo"></param>
		/// <param name="newName"></param>
		public static void RenameFile(this FileInfo fileInfo, string newName)
		{
			// Moves the file within its own directory, which amounts to a rename. MoveTo throws if
			// a file named newName already exists, and updates fileInfo to the new path.
			fileInfo.MoveTo(System.IO.Path.Combine(fileInfo.Directory.FullName, newName));
		}
		public static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
		{
			try
			{
				// A file with a random name is created with buffer size 1 and DeleteOnClose, so
				// the probe leaves nothing behind. Any exception counts as not writable unless
				// throwIfFails rethrows it.
				using (var fs = System.IO.File.Create(
					System.IO.Path.Combine(
						dirPath,
						System.IO.Path.GetRandomFileName()
					),
					1,
					System.IO.FileOptions.DeleteOnClose)
				)
				{ }
				return true;
			}
			catch
			{
				if (throwIfFails)
					throw;
				else
					return false;
			}
		}
		/// <summary>
		/// Searches depth-first: each child is tested, then its whole subtree, before the next
		/// sibling. A match nested under an earlier child therefore wins over a later direct child.
		/// Returns null when nothing matches.
		/// </summary>
		public static T GetControlByName<T>(Control controlToSearch, string nameOfControlsToFind, bool searchDescendants) where T : class
		{
			T objFoundControl = null;
			foreach (Control thisChildControl in controlToSearch.Controls)
			{
				if (thisChildControl is T && thisChildControl.Name == nameOfControlsToFind)
				{
					objFoundControl = thisChildControl as T;
					break;
				}

				if (searchDescendants)
				{
					objFoundControl = GetControlByName<T>(thisChildControl, nameOfControlsToFind, true);
					if (objFoundControl != null)
						break;
				}
			}
			return objFoundControl;
		}
		public static void CreateShortcut(string SourceFile, string ShortcutFile)
		{
			// Creates a shortcut with only target and file; description, arguments, hot key and
			// working directory are left null.
			CreateShortcut(SourceFile, ShortcutFile, null, null, null, null);
		}
		/// <summary>
		/// Vytvori zastupce souboru
		/// </summary>
		/// <param name="TargetPath"></param>
		/// <param name="ShortcutFile"></param>
		/// <param name="Description"></param>
		/// <param name="Arguments"></param>
		/// <param name="HotKey"></param>
		/// <param name="WorkingDirectory"></param>
		public static void CreateShortcut(string TargetPath, string ShortcutFile, string Description, string Arguments, string HotKey, string WorkingDirectory)
		{
			// Uses the Windows Script Host COM object, where ShortcutFile names the .lnk file to
			// create or update. Description is always assigned; arguments, hot key and working
			// directory only when given.
			if (string.IsNullOrEmpty(TargetPath))
				throw new ArgumentNullException("Target source cannot be null or empty cannot be converted");
			if (string.IsNullOrEmpty(ShortcutFile))
				throw new ArgumentNullException("Shortcut path cannot be null or empty, cannot be converted");

			var wsh = new IWshRuntimeLibrary.WshShell();
			IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(ShortcutFile); // Create the shortcut

			shortcut.TargetPath = TargetPath;
			shortcut.Description = Description;

			if (!string.IsNullOrEmpty(Arguments))
				shortcut.Arguments = Arguments;
			if (!string.IsNullOrEmpty(HotKey))
				shortcut.Hotkey = HotKey;
			if (!string.IsNullOrEmpty(WorkingDirectory))
				shortcut.WorkingDirectory = WorkingDirectory;

			shortcut.Save();
		}
		public static string ReplaceHexadecimalSymbols(string txt)
		{
			//https://stackoverflow.com/questions/921180/how-can-i-ensure-that-a-string-is-a-valid-xml-string
			string r = "[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF]";
			// Removes control characters U+0000 to U+0008, U+000B, U+000C, U+000E to U+001F and
			// U+007F to U+009F, plus the byte order mark U+FEFF. Tab, line feed and carriage
			// return are kept.
			return Regex.Replace(txt, r, "", RegexOptions.Compiled);
		}
		/// <summary>
		/// Pokud se skryje menu, skryji se i formulare. Tato fce prave kontroluje, zda skryti je nastaveno pro prihlaseneho usere.
		/// </summary>
		/// <param name="HideForRole"></param>
		/// <returns></returns>
		public static bool HideForRole(string HideForRole)
		{
			// HideForRole is a comma list of role names or role ids. An empty list, any edition
			// other than Ultimate, and admin or SA users never hide. Otherwise the item is hidden
			// when any trimmed entry, uppercased, equals App.Role's text, or equals App.IdRole's
			// number as written. "Obchod, 5" hides for the role with id 5.
			if (string.IsNullOrEmpty(HideForRole))
				return false;

			if (AppSettings.App_IsUltimate)
			{
				if (App.IsAdmin || App.IsSA)
					return false;

				bool bRetVal = false;
				string[] qWhere = HideForRole.Split(Convert.ToChar(','));
				for (int i = 0; i < qWhere.Length; i++)
					if (qWhere[i].Trim().ToUpper() == App.Role.ToString() || qWhere[i].Trim() == App.IdRole.ToString())
						return true;

				return bRetVal;
			}
			else
				return false;
		}
		/// <summary>
		/// If connectionon url, if not then take number
		/// </summary>
		/// <param name="webAddress"></param>
		/// <returns></returns>
		public static bool IsConnected(string webAddress = "www.google.com")
		{
			// Resolves the host through DNS and treats a first address whose text is longer than
			// six characters as online; any dotted IPv4 text has at least seven. If resolution
			// throws, it pings a fixed fallback address unless that was the argument. Finally it
			// pings the argument itself when removing App.PointChar leaves an integer, as with a
			// numeric address.
			try
			{
				System.Net.IPAddress[] addresslist = System.Net.Dns.GetHostAddresses(webAddress);
				if (addresslist[0].ToString().Length > 6)
					return true;
				else
					return false;
			}
			catch
			{
				if (webAddress != "203.0.113.10")
					if (PingHost("203.0.113.10"))
						return true;
				if (IsInteger(webAddress.Replace(App.PointChar, string.Empty)))
					return PingHost(webAddress);
				else
					return false;
			}
		}
		public static bool PingHost(string nameOrAddress)
		{
			// Only PingException is swallowed. The Ping is disposed in every case, and any status
			// other than Success, a timeout included, counts as unreachable.
			bool pingable = false;
			Ping pinger = null;

			try
			{
				pinger = new Ping();
				PingReply reply = pinger.Send(nameOrAddress);
				pingable = reply.Status == IPStatus.Success;
			}
			catch (PingException)
			{
				// Discard PingExceptions and return false;
			}
			finally
			{
				if (pinger != null)
				{
					pinger.Dispose();
				}
			}

			return pingable;
		}
		public static bool TryOpenTxtFile(string id, string colName, string id_Table, string TbName, string Nazev, string fileName)
		{
			// Opens a document stored under the document root. The category name for table
			// id_Table is read from W8_TplKategorie, defaulting to Doklady, and used as a column
			// of TbName to fetch the row's folder value. The file is looked for at
			// root/Nazev/value/colName/fileName, or the same path with .txt appended. A found file
			// opens through its shell association; anything else, errors included, returns false.
			if (AppSettings.App_PathForDoc == String.Empty)
				return false;
			try
			{
				AdoSQLite app = new AdoSQLite();
				app.SetQuery = @"SELECT W8_TplKategorie.Nazev FROM W8_TplKategorie WHERE W8_TplKategorie.IdtplTables = @IdtplTables";
				app.AddParameter("@IdTplTables", id_Table);
				string catName = app.ReturnOneValue();
				if (catName == String.Empty)
					catName = "Doklady";

				app.SetQuery = @"SELECT " + catName + " FROM " + TbName + @" WHERE Id = @id";
				app.AddParameter("@id", id);
				string value = app.ReturnOneValue();

				string pathFile = Path.Combine(AppSettings.App_PathForDoc, Nazev, value, colName, fileName);
				if (File.Exists(pathFile))
				{
					System.Diagnostics.Process.Start(pathFile);
					return true;
				}
				else
				{
					if (File.Exists(pathFile + ".txt"))
					{
						System.Diagnostics.Process.Start(pathFile + ".txt");
						return true;
					}
					return false;
				}
			}
			catch (System.Exception)
			{
				return false;
			}
		}
		public static bool IsWin10()
		{
			// Reads ProductName from the Windows NT CurrentVersion key. Text naming Windows 10 or
			// 11 counts; a missing key returns false.
			string productName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
			var nt = Microsoft.Win32.Registry.LocalMachine;
			if (nt != null)
			{
				var ntValues = nt.OpenSubKey(productName);
				if (ntValues == null)
					return false;

				string os = ntValues.GetValue("ProductName").ToString();
				if (os.Contains("Windows 10") || os.Contains("Windows 11"))
					return true;
			}
			return false;
		}
		public static string nazevListuProExcel(string puvNazev)
		{
			// Every character other than ASCII letters, digits, space, '.' and '-' becomes a
			// space. The text is then trimmed and cut to 31 characters, Excel's limit for sheet
			// names, and an empty result becomes "Zaznam". "Faktury č. 5/2" turns into "Faktury  .
			// 5 2".
			string sRetVal = Regex.Replace(puvNazev, @"[^A-Za-z 0-9\.-]", " ")
				.Replace(@"/", " ")
				.Trim();

			if (string.IsNullOrEmpty(sRetVal))
				sRetVal = "Zaznam";
			else if (sRetVal.Length > 31)
				sRetVal = sRetVal.Substring(0, 31);

			return sRetVal;
		}
		public static T KeyByValue<T, W>(this Dictionary<T, W> dict, W val)
		{
			// Returns the key of the first pair, in enumeration order, whose value equals val
			// under the default comparer. When none does it returns default(T), so for int keys a
			// result of 0 can mean either case.
			T key = default;
			foreach (KeyValuePair<T, W> pair in dict)
			{
				if (EqualityComparer<W>.Default.Equals(pair.Value, val))
				{
					key = pair.Key;
					break;
				}
			}
			return key;
		}
		#region MailMessage
		///<summary>
		/// Saves a <see cref="MailMessage"/> to a file in the IIS format
		///</summary>
		///<param name="Message">The Message to save</param>
		///<param name="FileName">The name of the file to save the <see cref="MailMessage"/> to.</param>
		public static void Save(this MailMessage Message, string FileName)
		{
			// Writes the message to FileName by reflection. It builds the framework's non-public
			// MailWriter over a FileStream, calls MailMessage's non-public Send with it, and
			// closes the writer. It relies on those non-public members existing with these
			// signatures; if a lookup finds none, the null result fails at the next call. An
			// existing file is overwritten.
			Assembly _Assembly = typeof(SmtpClient).Assembly;

			Type _MailWriter = _Assembly.GetType("System.Net.Mail.MailWriter");
			using (System.IO.FileStream _FileStream = new System.IO.FileStream(FileName, System.IO.FileMode.Create))
			{
				ConstructorInfo _MailWriterContructor = _MailWriter.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(System.IO.Stream) }, null);
				object _MailWriterInstance = _MailWriterContructor.Invoke(new object[] { _FileStream });
				MethodInfo _SendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
				_SendMethod.Invoke(Message, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { _MailWriterInstance, true }, null);
				MethodInfo _CloseMethod = _MailWriterInstance.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);
				_CloseMethod.Invoke(_MailWriterInstance, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { }, null);
			}
		}
		#endregion MailMessage
		#region LevenshteinDistance
		public static double CalculateSimilarity(string source, string target)
		{
			// Similarity is 1 minus the edit distance divided by the longer length. "kitten" and
			// "sitting" differ by 3 edits, so the result is 1 - 3/7, about 0.571. Null or empty
			// input gives 0, and identical strings give 1.
			if ((source == null) || (target == null)) return 0.0;
			if ((source.Length == 0) || (target.Length == 0)) return 0.0;
			if (source == target) return 1.0;

			int stepsToSame = ComputeLevenshteinDistance(source, target);
			return (1.0 - ((double)stepsToSame / Math.Max(source.Length, target.Length)));
		}
		private static int ComputeLevenshteinDistance(string a, string c)
		{
			if ((a == null) || (c == null)) return 0;
			if ((a.Length == 0) || (c.Length == 0)) return 0;
			if (a == c) return a.Length;

			int n = a.Length;
			int m = c.Length;

			if (n == 0)
			{
				return m;
			}
			if (m == 0)
			{
				return n;
			}

			// d[i, j] holds the edit distance between the first i characters of a and the first j
			// of c. Row and column 0 are filled with i deletions and j insertions.
			int[,] d = new int[n + 1, m + 1];

			for (int i = 0; i <= n; d[i, 0] = i++)
				;

			for (int j = 0; j <= m; d[0, j] = j++)
				;

			for (int i = 1; i <= n; i++)
			{
				for (int j = 1; j <= m; j++)
				{
					// Each cell takes the cheapest of deleting, inserting, or substituting, where
					// substituting is free when the characters match.
					int cost = (c[j - 1] == a[i - 1]) ? 0 : 1;
					d[i, j] = Math.Min(
						Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
						d[i - 1, j - 1] + cost);
				}
			}

			return d[n, m];
		}
		#endregion LevenshteinDistance
		public static string GetNumberFormat(string format, string defFormat = "N2")
		{
			// Maps two stored rounding codes to .NET formats: ".25" to N2 and ".50" to N1. Empty
			// input gives defFormat, and any other text is returned as the format itself.
			if (string.IsNullOrEmpty(format))
				return defFormat;
			if (format == ".25")
				return "N2";
			if (format == ".50")
				return "N1";
			if (format == "0.999")
				return "0.999";

			return format;
		}
		public static void LookupAndSetValue(ComboBox cbo, string sValue, string idDef = "", int idxNA = 0)
		{
			// Selects a combo item by value. For "-1" or empty sValue with idDef given, idDef is
			// tried (errors ignored) and, if nothing ends up selected, index idxNA. Otherwise the
			// items are scanned as DataRowView rows, comparing the ValueMember column text with
			// sValue. The first match is selected, and no match falls back to idxNA when items
			// exist.
			if (sValue == "-1" || fce.NullSafeToString(sValue) == string.Empty)
			{
				if (idDef != string.Empty)
				{
					try
					{
						cbo.SelectedValue = idDef;
					}
					catch
					{
					}
					if (cbo.SelectedValue == null)
						if (cbo.Items.Count > 0)
							cbo.SelectedIndex = idxNA;
					return;
				}
			}
			DataRowView drv = null;
			string id;
			foreach (var item in cbo.Items)
			{
				drv = item as DataRowView;
				if (drv != null)
				{
					id = drv[cbo.ValueMember].ToString();
					if (id == sValue)
					{
						cbo.SelectedValue = sValue;
						return;
					}
				}
			}
			if (cbo.Items.Count > 0)
				cbo.SelectedIndex = idxNA;
		}
	}
}
