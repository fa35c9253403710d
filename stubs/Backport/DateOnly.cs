// Backport for net48 (stubs/Backport, see README): System.DateOnly with only the members 003 calls.
using System.Globalization;
namespace System;
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
{
    private readonly DateTime date;
    private DateOnly(DateTime value) => date = value.Date;
    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }
    public int Year => date.Year;
    public int Month => date.Month;
    public int Day => date.Day;
    public int DayNumber => (int)(date.Ticks / TimeSpan.TicksPerDay);
    public DayOfWeek DayOfWeek => date.DayOfWeek;
    public static DateOnly FromDateTime(DateTime value) => new(value);
    public DateOnly AddDays(int days) => new(date.AddDays(days));
    public DateOnly AddMonths(int months) => new(date.AddMonths(months));
    public DateOnly AddYears(int years) => new(date.AddYears(years));
    public static DateOnly ParseExact(string s, string format, IFormatProvider provider, DateTimeStyles style = DateTimeStyles.None)
    { var d = DateTime.ParseExact(s, format, provider, style); if (d.TimeOfDay != TimeSpan.Zero) throw new FormatException(); return new(d); }
    public static bool TryParseExact(string s, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
    { var ok = DateTime.TryParseExact(s, format, provider, style, out var d) && d.TimeOfDay == TimeSpan.Zero; result = ok ? new(d) : default; return ok; }
    /// <summary>
    /// Formats go straight to DateTime here, so "o" or "O" gives the round-trip form with a time
    /// part. The .NET DateOnly writes only the date for these.
    /// </summary>
    public string ToString(string format, IFormatProvider provider) => date.ToString(format, provider);
    public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);
    public int CompareTo(DateOnly other) => date.CompareTo(other.date);
    public bool Equals(DateOnly other) => date == other.date;
    public override bool Equals(object obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => date.GetHashCode();
    public static bool operator ==(DateOnly a, DateOnly b) => a.date == b.date;
    public static bool operator !=(DateOnly a, DateOnly b) => a.date != b.date;
    public static bool operator <(DateOnly a, DateOnly b) => a.date < b.date;
    public static bool operator >(DateOnly a, DateOnly b) => a.date > b.date;
    public static bool operator <=(DateOnly a, DateOnly b) => a.date <= b.date;
    public static bool operator >=(DateOnly a, DateOnly b) => a.date >= b.date;
}
