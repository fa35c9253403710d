/*
 * Maps nine permission indices (0–8) to bits of a long mask and to codes E01–E09 looked up in
 * DataContract.Events.
 */
namespace SeldeVex.Evidence.Users;

using SeldeVex.Evidence.Contracts;
using System.Numerics;

internal sealed record UserPermissionState(string Id, long? Mask, long Revision, long UpdatedAt);

internal static class PermissionBits
{
    internal const long All = 0b1_1111_1111;
    internal static string Code(int index) => index is < 0 or >= 9 ? throw new ArgumentOutOfRangeException(nameof(index)) : $"E{index + 1:00}";
    internal static string Label(int index) => DataContract.Events[Code(index)];
    internal static long Bit(int index) => index is < 0 or >= 9 ? throw new ArgumentOutOfRangeException(nameof(index)) : 1L << index;
    /// <summary>
    /// Null counts as valid; otherwise only 0 through All (511) pass, so any bit above index 8
    /// fails.
    /// </summary>
    internal static bool Valid(long? mask) => !mask.HasValue || mask is >= 0 and <= All;
    internal static bool Allowed(long mask, int index) => (mask & Bit(index)) != 0;
    internal static int Count(long mask) => BitOperations.PopCount((ulong)mask);
    /// <summary>
    /// Example: mask 5 has bits 0 and 2 set and gives "2/9".
    /// </summary>
    internal static string Summary(long? mask) => mask is null ? "Nenastaveno" : $"{Count(mask.Value)}/9";
}
