/*
 * Builds fonts and applies them to controls according to the numeric size setting
 * AppSettings.App_VelPisma. Every method uses the same mapping: 0, 1, 2 and 3 give 8.25, 9, 10 and
 * 12 points, and any other value, negative ones included, gives 14 points, all in the family
 * q._366557374. V and V2 return a new Font for the caller to assign. The two ZmenaPisma overloads
 * build one font and assign it to the direct children of a form or control, but only to children
 * whose current size is at or below a threshold. Each call creates fresh Font objects.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Ev
{
    public static class Pismo
    {
        /// <summary>
        /// Returns a regular-style font for the current setting through a chain of equality tests.
        /// For example, a setting of 3 gives 12 points, and a setting of 7 falls through to 14
        /// points.
        /// </summary>
        public static Font V()
        {
            if (AppSettings.App_VelPisma == 0)
                return new Font(q._366557374, 8.25f, FontStyle.Regular);
            else
                if (AppSettings.App_VelPisma == 1)
                    return new Font(q._366557374, 9f, FontStyle.Regular);
                else
                    if (AppSettings.App_VelPisma == 2)
                        return new Font(q._366557374, 10f, FontStyle.Regular);
                    else
                        if (AppSettings.App_VelPisma == 3)
                            return new Font(q._366557374, 12f, FontStyle.Regular);
                        else
                            return new Font(q._366557374, 14f, FontStyle.Regular);
        }

        /// <summary>
        /// Works the same as V, but bold selects FontStyle.Bold in every branch. When bold is left
        /// at its default of false, the result matches V.
        /// </summary>
        public static Font V2(bool bold = false)
        {
            if (AppSettings.App_VelPisma == 0)
                return new Font(q._366557374, 8.25f, (bold ? FontStyle.Bold : FontStyle.Regular));
            else
                if (AppSettings.App_VelPisma == 1)
                    return new Font(q._366557374, 9f, (bold ? FontStyle.Bold : FontStyle.Regular));
                else
                    if (AppSettings.App_VelPisma == 2)
                        return new Font(q._366557374, 10f, (bold ? FontStyle.Bold : FontStyle.Regular));
                    else
                        if (AppSettings.App_VelPisma == 3)
                            return new Font(q._366557374, 12f, (bold ? FontStyle.Bold : FontStyle.Regular));
                        else
                            return new Font(q._366557374, 14f, (bold ? FontStyle.Bold : FontStyle.Regular));
        }

        /// <summary>
        /// Only the form's direct Controls are visited, so controls nested inside panels or group
        /// boxes keep their fonts. The new font is built without a style argument.
        /// </summary>
        public static void ZmenaPisma(Form f)
        {
            Font ff = null;

            if (AppSettings.App_VelPisma == 0)
                ff = new Font(q._366557374, 8.25f);
            else if (AppSettings.App_VelPisma == 1)
                ff = new Font(q._366557374, 9f);
            else if (AppSettings.App_VelPisma == 2)
                ff = new Font(q._366557374, 10f);
            else if (AppSettings.App_VelPisma == 3)
                ff = new Font(q._366557374, 12f);
            else
                ff = new Font(q._366557374, 14f);

            foreach (Control c in f.Controls)
            {
                // Only small fonts of 9 points or less are replaced, so controls given a larger
                // font on purpose keep it.
                if (c.Font.Size <= 9f)
                    c.Font = ff;
            }
        }
        public static void ZmenaPisma(Control f)
        {
            Font ff = null;
            // The size threshold starts at 9 and is raised to 10 only for the largest setting.
            Int32 i_orig = 9;

            if (AppSettings.App_VelPisma == 0)
                ff = new Font(q._366557374, 8.25f);
            else if (AppSettings.App_VelPisma == 1)
                ff = new Font(q._366557374, 9f);
            else if (AppSettings.App_VelPisma == 2)
                ff = new Font(q._366557374, 10f);
            else if (AppSettings.App_VelPisma == 3)
                ff = new Font(q._366557374, 12f);
            else
            {
                ff = new Font(q._366557374, 14f);
                // With 14-point text, controls already at 10 points are also enlarged. For
                // example, a 10-point child stays unchanged when the setting is 2, because 10 is
                // above 9, but becomes 14 points when the setting is 4.
                i_orig = 10;
            }

            foreach (Control c in f.Controls)
            {
                if (c.Font.Size <= i_orig)
                    c.Font = ff;
            }
        }
    }
}
