/*
 * Exports the rows of a MyDataGridView to an XML file chosen in a save dialog. The rows are
 * grouped by the value of the "Firma" column. VygenerujXml first collects the distinct company
 * values. For each company it then writes one DL element: a Hlavicka header taken from the first
 * matching row, and a Polozky list with one Polozka per matching row. Pridej copies a single cell
 * into a child element, and only when that grid column exists, so grids without some columns still
 * export. Any exception is passed to ErrToLog rather than shown as a crash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;


using System.IO;
using Ev;
using BrisalioControls;
namespace OwnForm
{
    public class clsNorvovik
    {
        /// <summary>
        /// Appends a child named element under node, using the text of cell (sloupec, r). When the
        /// grid has no such column, nothing is appended, so the output element is missing rather
        /// than empty.
        /// </summary>
        private void Pridej(XmlDocument doc,XmlNode node, string element,string sloupec, MyDataGridView dgv, int r, bool numeric=false)
        {
            if (dgv.Columns.Contains(sloupec))
            {
                XmlNode elem1 = doc.CreateElement(element);
                if (numeric)
                {
                    // Numeric cells get their decimal comma turned into a dot, so a cell showing
                    // "12,5" is written as "12.5".
                    elem1.InnerText = Ev.fce.NullSafeToString(dgv[sloupec, r].Value).Replace(",", ".");
                }else
                {
                    elem1.InnerText = Ev.fce.NullSafeToString(dgv[sloupec, r].Value);
                }
                node.AppendChild(elem1);
            }
            else
            {
                return;
            }
        }
        public void VygenerujXml(MyDataGridView dgv)
        {
            try
            {
                using SaveFileDialog fd = new SaveFileDialog();
                fd.Filter = "Soubor xml (*.xml)|*.xml";

                if (fd.ShowDialog() == DialogResult.OK)
                {
                    if (File.Exists(fd.FileName)) File.Delete(fd.FileName);

                    // Distinct company values are gathered by scanning rows from the last to the
                    // first. The order of DL elements therefore follows first appearance from the
                    // bottom. For example, rows 0:A, 1:B, 2:A give the list [A, B]. If the grid
                    // has no "Firma" column, the indexer throws and the catch below logs it.
                    List<String> SeznamZak = new List<string>();
                    for (int i = dgv.Rows.Count -1 ; i >= 0; i--)
                    {
                        var seznam = fce.NullSafeToString(dgv["Firma", i].Value);
                        if (SeznamZak.Contains(seznam) == false) { SeznamZak.Add(seznam); }
                    }

                    XmlDocument xDoc = new XmlDocument();
                   
                    // The declaration names windows-1250, and XmlDocument.Save uses that encoding
                    // when it writes the file.
                    var root = xDoc.CreateXmlDeclaration("1.0", "windows-1250", null);
                    xDoc.AppendChild(root);

                    var nod1 = xDoc.CreateElement("SWSFakturace"); 
                    
                    xDoc.AppendChild(nod1);
                    XmlNode nod2=null;

                    // For each company, every row is rescanned bottom-up, so its items also appear
                    // in reverse grid order. With rows 0:A, 1:B, 2:A, the DL for A holds row 2
                    // then row 0.
                    for (int l = 0; l < SeznamZak.Count; l++)
                    {
                        bool first = true;
                        for (int i = dgv.Rows.Count - 1; i >= 0; i--)
                        {
                            var seznam = fce.NullSafeToString(dgv["Firma", i].Value);
                            if (seznam == SeznamZak[l])
                            {
                                // Only the first matching row creates the DL, its header and the
                                // Polozky node. nod2 is therefore always set before any Polozka is
                                // appended to it.
                                if (first)
                                {
                                    XmlNode DL = xDoc.CreateElement("DL");
                                    nod1.AppendChild(DL);

                                    XmlNode NodD = xDoc.CreateElement("Hlavicka");
                                    DL.AppendChild(NodD);

                                    Pridej(xDoc, NodD, "Odberatel", "Zákazník", dgv, i);
                                    Pridej(xDoc, NodD, "Ulice", "Ulice", dgv, i);
                                    Pridej(xDoc, NodD, "Mesto", "Město", dgv, i);
                                    Pridej(xDoc, NodD, "PSC", "PSČ", dgv, i);
                                    Pridej(xDoc, NodD, "ICO", "IČO", dgv, i);
                                    Pridej(xDoc, NodD, "DIC", "DIČ", dgv, i);

                                    Pridej(xDoc, NodD, "Mena", "Měna", dgv, i);
                                    Pridej(xDoc, NodD, "OdbMistoDodani", "Firma", dgv, i);
                                    Pridej(xDoc, NodD, "UliceDodani", "Ulice (dodací)", dgv, i);
                                    Pridej(xDoc, NodD, "MestoDodani", "Město (dodací)", dgv, i);
                                    Pridej(xDoc, NodD, "PSCDodani", "PSČ (dodací)", dgv, i);

                                    
                                    nod2 = xDoc.CreateElement("Polozky");
                                    DL.AppendChild(nod2);

                                    first = false;
                                }

                                XmlNode nodP1 = xDoc.CreateElement("Polozka");
                                nod2.AppendChild(nodP1);
                               

                                Pridej(xDoc, nodP1, "Nazev","Název" , dgv, i);
                                Pridej(xDoc, nodP1, "Vyrobek", "Výrobek", dgv, i);

                                // The unit element is always the fixed text "ST", whatever the
                                // grid holds.
                                XmlNode elem2 = xDoc.CreateElement("MJ");
                                elem2.InnerText = "ST";
                                nodP1.AppendChild(elem2);

                                Pridej(xDoc, nodP1, "CenaMJ", "Cena", dgv, i,true);

                                // The VAT rate is written only when a "Fakt. DPH" column exists.
                                // It is "21" when fce.ReturnBoolean treats the cell text as true,
                                // and "0" otherwise.
                                if (dgv.Columns.Contains("Fakt. DPH"))
                                {
                                    String stav = fce.NullSafeToString(dgv["Fakt. DPH", i].Value);
                                    var elem4 = xDoc.CreateElement("SazbaDPH");
                                    if (fce.ReturnBoolean(stav, false, false, false))
                                    {
                                        elem4.InnerText = "21";
                                    }else { elem4.InnerText = "0";    }
                                    
                                    nodP1.AppendChild(elem4);
                                }
                                

                                
                                Pridej(xDoc, nodP1, "Mnozstvi", "Počet", dgv, i,true);
                                Pridej(xDoc, nodP1, "Objednavka", "Objednávka", dgv, i);
                            }
                        }
                    }

                    xDoc.Save(fd.FileName);
                    MessageBox.Show("Uloženo");
                }
            }catch(Exception ex)
            {
                // Any failure is logged through ErrToLog, and the success message is not shown.
                // This includes a dialog or file error and a missing "Firma" column.
                new ErrToLog(ex, true, App.AppName);
            }
        }
    }
}
