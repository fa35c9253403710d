namespace Ev
{
    /// <summary>
    /// Překlad textů. Žádné překlady se nedodávají, proto se vrací text v jazyce, ve kterém je napsán:
    /// LngM vrátí výchozí text zprávy s daným kódem, LngF samotný text.
    /// </summary>
    public static class Translate
    {
        public static string LngM(string code, string defaultText)
        {
            return defaultText;
        }

        public static string LngF(string text)
        {
            return text;
        }
    }
}
