/*
 * Holds one record of a string, a date and a number as settable properties.
 */
using System;
using System.Windows.Forms;
using BrisalioControls;


namespace OwnForm
{
  public class polH
  {

    public string artikl { get; set; }
    public DateTime datum { get; set; }
    public double pocet { get; set; }

    /// <summary>
    /// Leaves artikl null, datum at DateTime.MinValue and pocet at zero until set.
    /// </summary>
    public polH() { }

    
  }

}
