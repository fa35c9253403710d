/*
 * Holds the product and operator entries that Dictionaries validates and stores, active by
 * default.
 */
namespace SeldeVex.Evidence.Dictionaries;

internal sealed record Product(string Gtin, string Manufacturer, string Model, long BtkMonths, bool Active = true);
internal sealed record Operator(string Id, string FirstName, string LastName, bool Active = true);
