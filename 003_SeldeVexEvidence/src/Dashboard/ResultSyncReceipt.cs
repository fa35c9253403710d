/*
 * Holds acknowledged, pending and delivered counts, a history revision and an optional error.
 */
using System.Text.Json;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
namespace SeldeVex.Evidence.Dashboard;
internal sealed record ResultSyncReceipt(int Acknowledged,int Pending,int Delivered,long HistoryRevision,string? Error);
