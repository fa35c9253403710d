/*
 * Fills a combo box's auto-complete list from the non-empty values of one DataTable column, so
 * that typing suggests and appends matching entries. VlozNaseptavac reads the chosen column, the
 * second by default, and binds the table only if the box has no data source yet. VlozNaseptavacTXT
 * always binds the table, displays its first column and takes its suggestions from that column.
 * Both attach ZavritNaseptavac to KeyDown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using BrisalioControls;


namespace Ev
{
    public static class Naseptavac
    {
        public static void VlozNaseptavac(MyComboBox cbo, DataTable dtc, int cisloSloupce = 1)
        {
            List<string> a = new List<string>();
            if (dtc.Rows.Count > 0)
            {
                for (int i = 0; i < dtc.Rows.Count; i++)
                {
                    string name = dtc.Rows[i][cisloSloupce].ToString();
                    // Null and empty cells are skipped; if no value remains, the combo box is left
                    // unchanged.
                    if (!string.IsNullOrEmpty(name))
                    {
                        a.Add(name);                       
                    }
                }
                String[] b = a.ToArray();

                var source = new AutoCompleteStringCollection();
                source.AddRange(b);
                if (source.Count > 0)
                {
                    cbo.DropDownStyle = ComboBoxStyle.DropDown;
                    cbo.AutoCompleteSource = AutoCompleteSource.CustomSource;
                    cbo.AutoCompleteCustomSource = source;
                    cbo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    // Each call subscribes the handler again, so a box set up twice runs it twice
                    // per key.
                    cbo.KeyDown += new KeyEventHandler(ZavritNaseptavac);
                    if (cbo.DataSource == null)
                    {
                        cbo.DataSource = dtc;
                    }
                }
            }
        }

        public static void VlozNaseptavacTXT(MyComboBox t, DataTable dtPol)
        {
            List<string> a = new List<string>();
            // The data source and display member are set before the row check, so the box is bound
            // even when no suggestions are added.
            t.DataSource = dtPol;
            t.DisplayMember = dtPol.Columns[0].ColumnName.ToString();

            if (dtPol != null &&  dtPol.Rows.Count > 0)
            {
                for (int i = 0; i < dtPol.Rows.Count; i++)
                {
                    string name = dtPol.Rows[i][0].ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        a.Add(name);
                    }
                }
                String[] b = a.ToArray();

                var source = new AutoCompleteStringCollection();
                source.AddRange(b);
                if (source.Count > 0)
                {
                    t.AutoCompleteSource = AutoCompleteSource.CustomSource;
                    t.AutoCompleteCustomSource = source;
                    t.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    t.KeyDown += new KeyEventHandler(ZavritNaseptavac);                                                          
                }
            }
        }



        private static void ZavritNaseptavac(Object sender, KeyEventArgs e)
        {            
            // Any key pressed closes an open drop-down list, leaving only the auto-complete
            // suggestions while the user types.
            if ((sender as ComboBox).DroppedDown)
                (sender as ComboBox).DroppedDown = false;            
        }        
    }
}
