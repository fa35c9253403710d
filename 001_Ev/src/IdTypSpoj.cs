namespace Ev
{
    /// <summary>
    /// Typ vazby v tb_a_SpojTab.Id_Typ: Id tabulky (tb_a_tabulky.Id) připojených záznamů.
    /// polOvj = položky (tb_b_Polozky).
    /// </summary>
    public enum IdTypSpoj
    {
        polOvj = 36,
    }
}
