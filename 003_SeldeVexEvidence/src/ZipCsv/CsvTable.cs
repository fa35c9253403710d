/*
 * Carries one CSV entry's name, raw bytes, parsed rows, hash and checksum.
 */
namespace SeldeVex.Evidence.ZipCsv;
public sealed record Cell(string Value, bool Quoted);
public sealed record CsvTable(string Name, byte[] Bytes, List<Cell[]> Rows, string Sha256, uint Crc);
