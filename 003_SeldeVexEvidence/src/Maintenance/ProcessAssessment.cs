/*
 * Holds one asset's evaluated state and turns it into a verdict per operation. Reasons combines
 * inactivity, the movement-sequence check and release blocks into reason codes. Allows and
 * AllowedMoves build on Reasons, and Summary renders the result with Label's texts.
 */
namespace SeldeVex.Evidence.Maintenance;

internal sealed record ProcessAssessment(
    string Movement, bool Active, bool HygieneReady, string[] ReleaseBlocks)
{
    internal string[] Reasons(string operation)
    {
        var reasons = new List<string>();
        if (!Active) reasons.Add("ASSET_INACTIVE");
        // Each movement state admits a fixed set of next operations, for example only E02 from
        // IN_WAREHOUSE. Any unlisted state admits none, so it yields MOVEMENT_SEQUENCE for every
        // operation.
        var sequence = Movement switch
        {
            "UNKNOWN" => operation == "E01",
            "IN_WAREHOUSE" => operation == "E02",
            "OUTSIDE_WAREHOUSE" => operation is "E01" or "E03",
            "AT_CUSTOMER" => operation == "E04",
            "IN_TRANSIT" => operation == "E01",
            _ => false
        };
        if (!sequence) reasons.Add("MOVEMENT_SEQUENCE");
        // Release blocks apply only to E02 and E03, so a block such as HYGIENE_REQUIRED still
        // leaves E01 or E04 allowed if the sequence fits.
        if (operation is "E02" or "E03") reasons.AddRange(ReleaseBlocks);
        // Deduplication keeps a block listed twice in ReleaseBlocks from being reported twice.
        return [.. reasons.Distinct(StringComparer.Ordinal)];
    }
    internal bool Allows(string operation) => Reasons(operation).Length == 0;
    internal string[] AllowedMoves => new[] { "E01", "E02", "E03", "E04" }.Where(Allows).ToArray();
    /// <summary>
    /// Unknown codes fall through and are returned unchanged as their own label.
    /// </summary>
    internal static string Label(string code) => code switch
    {
        "ASSET_INACTIVE" => "Majetek neaktivní, archivovaný nebo vyřazený",
        "MOVEMENT_SEQUENCE" => "Nepovolená posloupnost pohybu",
        "HYGIENE_REQUIRED" => "Chybí dezinfekce po příjmu",
        "BTK_OVERDUE" => "BTK po termínu",
        "BTK_TERM_UNVERIFIED" => "BTK – neověřený termín",
        "BTK_RESULT_UNVERIFIED" => "BTK – neověřený výsledek",
        "BTK_FAILED" => "Nevyhovující BTK",
        "SERVICE_OPEN" => "Zadaný neuzavřený servis",
        "SERVICE_INCOMPLETE" => "Uzavřený servis bez doložené opravy",
        "SERVICE_FAULT" => "Neodstraněná servisní závada",
        "SERVICE_CONFLICT" => "Rozpor výsledků servisu",
        "EVIDENCE_CONFLICT" => "Rozpor evidence",
        _ => code
    };

    internal string Summary()
    {
        // Inactivity short-circuits, so release blocks are not listed for an inactive asset.
        if (!Active) return "STOP – majetek neaktivní";
        var moves = string.Join(" / ", AllowedMoves.Select(e => e switch
        {
            "E01" => "PŘÍJEM",
            "E02" => "VÝDEJ",
            "E03" => "PŘEDÁNÍ",
            "E04" => "PŘEVZETÍ",
            _ => e
        }));
        // With no allowed move the text is STOP, yet release blocks are still appended.
        var acceptance = moves.Length == 0 ? "STOP" : moves + " – dle WIN povoleno";
        return ReleaseBlocks.Length == 0
            ? acceptance
            : acceptance + " | Blokace výdeje/předání: " + string.Join("; ", ReleaseBlocks.Select(Label));
    }
}
