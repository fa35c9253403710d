/*
 * Holds one decoded history row with its raw column map and derives its category and display label
 * from table, origin and code. The filter record carries the optional criteria that
 * UserHistory.Filter applies, all null by default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldeVex.Evidence.Contracts;

namespace SeldeVex.Evidence.Users;

internal sealed record UserHistoryRow(string Table,string Id,string OperatorId,long At,string Origin,string? Code,string? Gtin,string? Sn,string? First,string? Last,string? Note,Dictionary<string,string> Fields)
{
 internal string? Get(string key)=>Fields.GetValueOrDefault(key);
 /// <summary>
 /// Manual events count as events only with origin MANUAL; other manual events and location rows
 /// are interventions, and audit rows are neither.
 /// </summary>
 internal bool Session=>Table=="inventory_sessions"; internal bool Event=>Table=="evidence_records"||Table=="manual_events"&&Origin=="MANUAL"; internal bool Intervention=>!Session&&!Event&&Table!="operator_audit";
 internal string Category=>Session?"Inventurní relace":Event?"Evidenční událost":Intervention?"Evidenční zásah WIN":"Administrativní audit";
 internal string Label=>Table=="operator_audit"?UserHistory.AuditLabel(Origin):Session?"Inventurní relace":Code is not null&&DataContract.Events.TryGetValue(Code,out var e)?$"{Code} – {e}":Table=="evidence_records"?"Sken – událost neurčena":Origin;
 internal string Time=>UserHistory.Utc(At);
}
internal sealed record UserHistoryFilter(DateOnly? From=null,DateOnly? To=null,string? Code=null,string? Origin=null,string? Search=null);
