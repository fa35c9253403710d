/*
 * Turns a printable ASCII string into the character sequence that a Code 128 barcode font draws,
 * ending with a weighted modulo-103 check character. Encode walks the input once. It writes
 * characters one by one, or packs digit pairs into one character each. It then derives the check
 * character from the finished sequence. Invalid input is reported on the console and gives an
 * empty string.
 */
using System;

namespace Ev
{
    /// <summary>
    /// Summary description for Code128.
    /// </summary>
    public class Code128
    {
        public Code128()
        {
        }

        /// <summary>
        /// Return encoding string for barcode format
        /// </summary>
        /// <param name="chaine"></param>
        /// <returns></returns>
        public string Encode(string chaine)
        {
            int i = 1, sum = 0;
            int fnc1Digit, position;
            bool UCC;
            string chaineRetour = String.Empty;
            // The checks below write warnings to the console and return an empty string for
            // empty or out-of-range input.
            int imsg = chaine.Length;

            // Control empty string
            if (imsg == 0)
            {
                Console.WriteLine("Error - Chaine vide");
                return String.Empty;
            }
            else
            {
                // Verify that the string contains only valid characters
                i = 0;
                // Only codes 32 to 126 are accepted, so a tab, a newline or any non-ASCII
                // character ends encoding at its first occurrence.
                while (i < imsg)
                {
                    if ((short)chaine[i] < 32 || (short)chaine[i] > 126)
                    {
                        Console.WriteLine("Caractere non valide dans la chaine");
                        return String.Empty;
                    }
                    i++;
                }

            }

            // Define the begin code of barcode - use Code 128 with optimized method
            UCC = true;
            i = 0;
            while (i < imsg)
            {
                if (UCC)
                {
                    // Four digits are enough to switch to pairs at the very start, or when exactly
                    // four characters remain (i + 3 is the last index). Anywhere else a run of six
                    // digits is needed.
                    if (i == 0 || i + 3 == imsg - 1)
                        fnc1Digit = 4;
                    else
                        fnc1Digit = 6;

                    fnc1Digit--;
                    // If fewer characters remain than the run needs, the check is skipped and
                    // fnc1Digit stays non-negative, so no switch happens. The count reaches -1
                    // only when every character of the run is a digit.
                    if (i + fnc1Digit <= imsg - 1)
                    {
                        for (; fnc1Digit >= 0; fnc1Digit--)
                        {
                            if ((short)chaine[i + fnc1Digit] < 48 || (short)chaine[i + fnc1Digit] > 57)
                            {
                                Console.WriteLine("Caractčre Non valide dans la chaine");
                                break;
                            }
                        }
                    }

                    if (fnc1Digit < 0)
                    {
                        if (i == 0)
                            chaineRetour = char.ToString('Ò');
                        else
                            chaineRetour = chaineRetour + char.ToString('Ì');

                        UCC = false;
                    }
                    else if (i == 0)    // Define the Code type
                        chaineRetour = char.ToString('Ñ');
                }

                if (!UCC)
                {
                    // In pair mode the next two characters are checked, and a lone trailing digit
                    // or a non-digit leads to the else branch. Example "12345": 12 and 34 are
                    // packed, then at i = 4 one character is left, so a switch character is added
                    // and '5' is written alone.
                    fnc1Digit = 2;
                    fnc1Digit--;
                    if (i + fnc1Digit < imsg)
                    {
                        for (; fnc1Digit >= 0; fnc1Digit--)
                        {
                            if ((short)chaine[i + fnc1Digit] < 48 || (short)chaine[i + fnc1Digit] > 57)
                            {
                                break;
                            }
                        }
                    }

                    if (fnc1Digit < 0)
                    {
                        // A pair value from 0 to 99 becomes one character: 12 gives 44 (','),
                        // while 95 to 99 move up by 105 to 200 to 204.
                        position = int.Parse(chaine.Substring(i, 2));

                        if (position < 95)
                            position += 32;
                        else
                            position += 105;

                        chaineRetour = chaineRetour + (char)position;
                        i += 2;
                    }
                    else
                    {
                        chaineRetour = chaineRetour + char.ToString('Í');
                        UCC = true;
                    }
                }

                if (UCC)
                {
                    chaineRetour = chaineRetour + chaine[i];
                    i++;
                }
            }

            // Calculate checksum
            i = 0;
            // The loop undoes that mapping for every output character, the start character
            // included. It weights the first value by 1 and the i-th after it by i, modulo 103.
            // Example "1234": 210 gives 105, ',' gives 12 and 'B' gives 34, so (105 + 12 + 2*34) %
            // 103 = 82, written as 'r'.
            for (; i <= chaineRetour.Length - 1; i++)
            {
                position = (int)chaineRetour[i];
                if (position < 127)
                    position -= 32;
                else
                    position -= 105;

                if (i == 0)
                    sum = position;

                sum = (sum + i * position) % 103;
            }

            if (sum < 95)
                sum += 32;
            else
                sum += 105;

            // The check value uses the same value-to-character mapping, and character 211 is
            // always appended last.
            chaineRetour = chaineRetour + String.Format("{0}", (char)sum) + String.Format("{0}", (char)211);
            return chaineRetour;

        }
    }
}
