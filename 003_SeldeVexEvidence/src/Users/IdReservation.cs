/*
 * Immutable value record holding an Id, its Origin and a long At.
 */
namespace SeldeVex.Evidence.Users;
internal sealed record IdReservation(string Id,string Origin,long At);
