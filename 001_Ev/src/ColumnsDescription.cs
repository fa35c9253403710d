using System.Collections.Generic;

namespace Ev
{
    /// <summary>
    /// List of column header 
    /// </summary>
    public class ColumnsDescription
    {
        /// <summary>
        /// base name of the table
        /// </summary>
        public string tbName { get; set; }

        /// <summary>
        /// Header of column
        /// </summary>
        public string ColDisplName { get; set; }

        /// <summary>
        /// Name of column
        /// </summary>
        public string colName { get; set; }

        /// <summary>
        /// true - Empty - not mandatory, field can't be empty
        /// </summary>
        public bool Prazdne { get; set; }

        /// <summary>
        /// Type of object
        /// </summary>
        public string Typ { get; set; }

        /// <summary>
        /// column type (Text, Int, Decimal...)
        /// </summary>
        public string ColType { get; set; }

        /// <summary>
        /// Lenght of text area
        /// </summary>
        public int Lenght { get; set; }

        /// <summary>
        /// Numfomat for edt field
        /// </summary>
        public string CNumFormat { get; set; }

        /// <summary>
        /// Foreign key table
        /// </summary>
        public string fk_Table { get; set; }

        /// <summary>
        /// Foreign key column (SELECT [fk_Column] FROM [fk_Table]) 
        /// </summary>
        public string fk_column { get; set; }

        /// <summary>
        /// DB function - szDoplZn(IDZbarvy) "dbo.szDoplZn("
        /// </summary>
        public string colDbFce { get; set; }

        /// <summary>
        /// Combine more function (Convert + TrnWater) for SAVE to db
        /// </summary>
        public string colFceForSave { get; set; }

        /// <summary>
        /// Function - use in WHERE perfectly, if Ocitlegba = true
        /// </summary>
        public string colFceWhere { get; set; }

        /// <summary>
        /// Default value (must be exists)
        /// </summary>
        public string colDefault { get; set; }

        /// <summary>
        ///  true - not allow to duplicate
        /// </summary>
        public bool Nedupl { get; set; }

        /// <summary>
        /// true - allow edit
        /// </summary>
        public bool PovolitEdit { get; set; }

        /// <summary>
        /// true - no value in this column (show red in DataGridVie
        /// </summary>
        public bool Nevypleno { get; set; }

        /// <summary>
        /// Index of criteria (0-10)
        /// </summary>
        public int idxCriteria { get; set; }

        /// <summary>
        /// Wildcard ftrom name (example: Pan% - if empty - Pan%)
        /// </summary>
        public string Criterium { get; set; }

        /// <summary>
        /// AutoComplete
        /// </summary>
        public bool AutoComplete { get; set; }

        /// <summary>
        /// Tooltip text
        /// </summary>
        public string ToolTip { get; set; }

        /// <summary>
        /// Width of column in data grid view
        /// </summary>
        public double colWidth { get; set; }

        /// <summary>
        /// Ownselect for combobox
        /// </summary>
        public string OwnSELECT { get; set; }

        /// <summary>
        /// Minimum value - in format yyyy-mm-dd 
        /// </summary>
        public string CMinValue { get; set; }

        /// <summary>
        /// Maximun value - in format yyyy-mm-dd 
        /// </summary>
        public string CMaxValue { get; set; }

        /// <summary>
        /// Save Combo box vallue to Access by actual value
        /// </summary>
        public bool ByValue { get; set; }

        /// <summary>
        /// Ids of Skladby, which will be comment in grid
        /// </summary>
        public string IdItems { get; set; }

        /// <summary>
        /// Edit combobox by last value
        /// </summary>
        public bool ShowLastVal { get; set; }

        /// <summary>
        /// Hidde column
        /// </summary>
        public bool HideCol { get; set; }

        /// <summary>
        /// Column can be Group By
        /// </summary>
        public string GroupBy { get; set; }
        
        /// <summary>
        /// user who can't see this column (wildcart REH%,Portal% - can by more Identifikator or SkupUziv
        /// </summary>
        public string HideForRole { get; set; }
        
        /// <summary>
        /// If true, column will be hide as default
        /// </summary>
        public bool DefHidden { get; set; }

        /// <summary>
        /// A string to determine what should be sent as a QueryString option
        /// </summary>
        public string StringCmd { get; set; }
    }

    /// <summary>
    /// Colum width for storing
    /// </summary>
    public class colWidth
    {
        /// <summary>
        /// Name of column
        /// </summary>
        public string col_Name { get; set; }

        /// <summary>
        /// Width of columns
        /// </summary>
        public int col_Width { get; set; }
    }
}
