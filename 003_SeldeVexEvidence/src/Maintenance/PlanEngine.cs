/*
 * Declares immutable records that carry a maintenance status, its date or time, and the supporting
 * evidence ids.
 */
using System.Globalization; using SeldeVex.Evidence.Database;
namespace SeldeVex.Evidence.Maintenance;
internal sealed record Outcome(string Status,long? At,string[] EvidenceIds);
internal sealed record BtkTerm(string Status,string? LastDate,string DueDate,int? DaysRemaining,long? IntervalMonths,string? Reason,string[] EvidenceIds);
