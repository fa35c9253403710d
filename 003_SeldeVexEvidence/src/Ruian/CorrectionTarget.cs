/*
 * Record bundling a target's kind, id, GPS fix, prior assignment and session member ids.
 */
using System.Text.Json;
using SeldeVex.Evidence.Gps;

namespace SeldeVex.Evidence.Ruian;

internal sealed record CorrectionTarget(
    string Kind,
    string Id,
    GpsFix Fix,
    Assignment Previous,
    string[] SessionMembers);
