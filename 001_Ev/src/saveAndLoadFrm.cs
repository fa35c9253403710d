/*
 * Copies the values of text boxes, check boxes, radio buttons, combo boxes, numeric up-downs and
 * track bars to and from XML paths of the form "/Config/<form name>/<control name>", with an
 * optional profile segment after the form name. Each overload that takes no name array builds a
 * new cXML, passes Path to it when Path is set, and records the form (and profile) in nameFrmCs.
 * The name-array overloads reuse that reader and form name, so one of those calls must come first.
 * Controls are found by name through a depth-first search of the form's control tree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace Ev
{

    public class saveAndLoadFrm
    {
        #region priv faields
        /// <summary>
        /// Replaced on every full load or save and reused afterwards by the name-array overloads.
        /// </summary>
        private cXML m_xmlCls;
        /// <summary>
        /// Path segment under "/Config/" for the current form, e.g. "Orders" or "Orders/Quick" when
        /// a profile is given; it keeps its value between calls.
        /// </summary>
        private string nameFrmCs;
        /// <summary>
        /// Read by the profile and name-array loads and by every save; LoadFormControls(Form)
        /// always treats the stored combo value as an index.
        /// </summary>
        private bool cboIndexValue = true; //rozhoduje, zda se pri savovani/loadovani do ComboBox uklada/nacita se index zvoleneho prvku nebo String (TRUE-index)
        /// <summary>
        /// An empty value leaves cXML at its own location; only a non-empty value is passed on.
        /// </summary>
        private string _path = string.Empty;
        #endregion

        #region konstruktory
        public saveAndLoadFrm()
        { }
        #endregion

        #region veøejné prostøedky
        /// <summary>
        /// Rozhoduje, zda se pri savovani/loadovani do ComboBox uklada/nacita se Index zvoleneho prvku nebo String [default TRUE-index]
        /// </summary>
        public bool CboIndexValue
        {
            // Write-only; the bool overloads of LoadFormControls and SaveFormControls also
            // overwrite this flag and leave it changed for later calls.
            set
            {
                cboIndexValue = value;
            }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }


        /// <summary>
        /// Images all the controls on the form from the configuration file.
        /// </summary>
        /// <param name="form">Form whose elements will be updated.</param>
        public void LoadFormControls(Form form)
        {
            // A new reader is created on each call, so a Path set since the last call takes
            // effect.
            m_xmlCls = new cXML();
            if (_path.Length != 0)
                m_xmlCls.Path = _path;

            nameFrmCs = form.Name;

            Dictionary<string, string> dictPrv = new Dictionary<string, string>();
            // The form node's stored children come back as name/value pairs; each key is then
            // looked up as a control name.
            dictPrv = m_xmlCls.GetValuesFromNode("/Config/" + nameFrmCs);
            foreach (KeyValuePair<string, string> kvp in dictPrv)
            {
                // Each entry gets its own try, so an unparsable value or an out-of-range index
                // skips only that entry. A name with no matching control yields null, which fails
                // every type test and changes nothing.
                try
                {
                    Control control = GetControlThatContains(form, kvp.Key);
                    if (control is TextBox)
                    {
                        TextBox Box = (TextBox)control;
                        Box.Text = kvp.Value;
                    }
                    else if (control is CheckBox)
                    {
                        CheckBox Box = (CheckBox)control;
                        Box.Checked = Boolean.Parse(kvp.Value);
                    }
                    else if (control is RadioButton)
                    {
                        RadioButton Box = (RadioButton)control;
                        Box.Checked = Boolean.Parse(kvp.Value);
                    }
                    else if (control is ComboBox)
                    {
                        ComboBox Box = (ComboBox)control;
                        // This overload uses the index regardless of cboIndexValue; an index
                        // beyond the item list throws and the entry is skipped.
                        Box.SelectedIndex = Int32.Parse(kvp.Value);
                    }
                    else if (control is NumericUpDown)
                    {
                        NumericUpDown Box = (NumericUpDown)control;
                        decimal hodnota = decimal.Parse(kvp.Value);
                        // A stored value above Maximum raises Maximum to ten times that value
                        // before assigning it, e.g. 150 with Maximum 100 gives Maximum 1500 and
                        // Value 150. A value below Minimum still throws and is skipped.
                        if (Box.Maximum < hodnota)
                            Box.Maximum = hodnota * 10;
                        Box.Value = hodnota;
                    }
                    else if (control is TrackBar)
                    {
                        TrackBar Box = (TrackBar)control;
                        Box.Value = Int32.Parse(kvp.Value);
                    }
                }
                catch
                { }
            }
        }


        /// <summary>
        /// Images all the controls on the form from the configuration file.
        /// </summary>
        /// <param name="form">Form whose elements will be updated.</param>
        /// <param name="profil">Naèítaný profil z nastavení</param>
        public void LoadFormControls(Form form, Control control,string profil)
        {
            m_xmlCls = new cXML();
            if (_path.Length != 0)
                m_xmlCls.Path = _path;

            this.nameFrmCs = form.Name;
            // Profiles sit one level below the form node, e.g. form "Orders" with profile "Quick"
            // reads "/Config/Orders/Quick".
            this.nameFrmCs = this.nameFrmCs + "/" + profil;

            Dictionary<string, string> dictPrv = new Dictionary<string, string>();
            dictPrv = m_xmlCls.GetValuesFromNode("/Config/" + nameFrmCs);
            foreach (KeyValuePair<string, string> kvp in dictPrv)
            {
                try
                {
                    // The lookup searches the whole form, not only the control argument.
                    Control control2 = GetControlThatContains(form, kvp.Key);
                    if (control2 is TextBox)
                    {
                        TextBox Box = (TextBox)control2;
                        Box.Text = kvp.Value;
                    }
                    else if (control2 is CheckBox)
                    {
                        CheckBox Box = (CheckBox)control2;
                        Box.Checked = Boolean.Parse(kvp.Value);
                    }
                    else if (control2 is RadioButton)
                    {
                        RadioButton Box = (RadioButton)control2;
                        Box.Checked = Boolean.Parse(kvp.Value);
                    }
                    else if (control2 is ComboBox)
                    {
                        ComboBox Box = (ComboBox)control2;
                        // True selects the item by position; false assigns the stored text to
                        // SelectedValue instead.
                        if (cboIndexValue)
                            Box.SelectedIndex = Int32.Parse(kvp.Value);
                        else
                            Box.SelectedValue = kvp.Value;
                    }
                    else if (control2 is NumericUpDown)
                    {
                        NumericUpDown Box = (NumericUpDown)control2;
                        // Unlike the form-wide overload, Maximum is not raised here, so an
                        // out-of-range value throws and that entry is skipped.
                        Box.Value = decimal.Parse(kvp.Value);
                    }
                    else if (control2 is TrackBar)
                    {
                        TrackBar Box = (TrackBar)control2;
                        Box.Value = Int32.Parse(kvp.Value);
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Nacitá profil z souboru [parametr cboIndexValue]. Defaultni nastaveni false [cteni pomoci Value]
        /// </summary>
        /// <param name="form">Form whose elements will be updated.</param>
        /// <param name="profil">Naèítaný profil z nastavení</param>
        /// <param name="indexValue">true=Index  false=Value</param>
        public void LoadFormControls(Form form, Control control, string profil,bool indexValue)
        {
            // The flag stays set after this call and affects later loads and saves on the same
            // instance.
            cboIndexValue = indexValue;

            LoadFormControls(form, control, profil);
        }
        /// <summary>
        /// Nacita Vsechny prvky v poli názvù prvkù pøedaném v parametru
        /// </summary>
        /// <param name="form">Form whose elements will be updated.</param>
        /// <param name="nazvyPrvku">Pole nasev prvku které se chce naèíst</param>
        public void LoadFormControls(Form form, string[] nazvyPrvku)
        {
            // Uses m_xmlCls and nameFrmCs from the most recent full load or save, and m_xmlCls is
            // null if none has run. There is no per-entry try here, so a parse failure or a bad
            // index stops the loop and propagates to the caller.
            for (int soucet = 0; soucet < nazvyPrvku.Length; soucet++)
            {
                String m_varToAttribute = m_xmlCls.GetValueFromNod("/Config/" + nameFrmCs + "/" + nazvyPrvku[soucet]);
                Control control = GetControlThatContains(form, nazvyPrvku[soucet]);
                if (control is TextBox)
                {
                    TextBox Box = (TextBox)control;
                    // A text box takes the value even when it is null, which shows as empty text.
                    // The other types keep their state on null, except NumericUpDown below.
                    Box.Text = m_varToAttribute;
                }
                else if (control is CheckBox)
                {
                    CheckBox Box = (CheckBox)control;
                    if (m_varToAttribute != null)
                        Box.Checked = Boolean.Parse(m_varToAttribute);
                }
                else if (control is RadioButton)
                {
                    RadioButton Box = (RadioButton)control;
                    if (m_varToAttribute != null)
                        Box.Checked = Boolean.Parse(m_varToAttribute);
                }
                else if (control is ComboBox)
                {
                    ComboBox Box = (ComboBox)control;
                    if (m_varToAttribute != null)
                    {
                        if (cboIndexValue)
                            Box.SelectedIndex = Int32.Parse(m_varToAttribute);
                        else
                            Box.SelectedValue = m_varToAttribute;
                    }
                }
                else if (control is NumericUpDown)
                {
                    NumericUpDown Box = (NumericUpDown)control;
                    // A null value resets the control to 1, which throws if 1 lies outside
                    // Minimum..Maximum.
                    if (m_varToAttribute == null)
                        Box.Value = 1;
                    else
                        Box.Value = decimal.Parse(m_varToAttribute);
                }
                else if (control is TrackBar)
                {
                    TrackBar Box = (TrackBar)control;
                    if (m_varToAttribute != null)
                        Box.Value = Int32.Parse(m_varToAttribute);
                }
            }
        }
        #endregion

        #region privátní prostøedky
        /// <summary>
        /// Searches each top-level control's subtree in turn and returns the first match in
        /// depth-first order. With duplicate names the earlier control wins, and null means no
        /// control has that name.
        /// </summary>
        private Control GetControlThatContains(Form form, string nazevHlPrvku)
        {
            foreach (Control control in form.Controls)
            {
                Control returnControlHLavni = GetControl(form, control, nazevHlPrvku);
                if (returnControlHLavni != null)
                    return returnControlHLavni;
            }
            return null;
        }

        /// <summary>
        /// The form parameter is only passed along. Matching is an exact, case-sensitive comparison
        /// of Name.
        /// </summary>
        private Control GetControl(Form form, Control controlHlavni, string nazevHlPrvku)
        {
            if (controlHlavni.Name == nazevHlPrvku)
                return controlHlavni;
            foreach (Control control1 in controlHlavni.Controls)
            {
                Control returnControl = GetControl(form, control1, nazevHlPrvku);
                if (returnControl != null)
                    return returnControl;
            }
            return null;
        }
        /// <summary>
        /// Saves the current state of the form to the configuration file.
        /// </summary>
        /// <param name="form">Form whose elements will be saved</param>
        public void SaveFormControls(Form form)
        {
            m_xmlCls = new cXML();
            if (_path.Length != 0)
                m_xmlCls.Path = _path;

            nameFrmCs = form.Name;
            try
            {
                // Only top-level controls are visited here; SaveControl recurses into their
                // children. Any exception ends the walk, and the exception is handed to ErrToLog
                // with the application name.
                foreach (Control item in form.Controls)
                {
                    SaveControl(item);
                }
            }
            catch (Exception e)
            {
                new ErrToLog(e, App.AppName, true);
            }
        }

        /// <summary>
        /// Saves the current state of the form to the configuration file.
        /// </summary>
        /// <param name="form">Form whose elements will be saved</param>
        public void SaveFormControls(Form form, Control control, string profil)
        {
            m_xmlCls = new cXML();
            if (_path.Length != 0)
                m_xmlCls.Path = _path;

            nameFrmCs = form.Name;
            nameFrmCs = nameFrmCs + "/" + profil;
            try
            {
                // Only controls inside the control argument are saved, but under the form/profile
                // path. The profile load searches the whole form by name, so it still finds them.
                foreach (Control item in control.Controls)
                {
                    SaveControl(item);
                }
            }
            catch (Exception e)
            {
                new ErrToLog(e, App.AppName, true);
            }
        }

        public void SaveFormControls(Form form, Control control, string profil, bool indexValue)
        {
            cboIndexValue = indexValue;
            SaveFormControls(form, control, profil);
        }

        /// <summary>
        /// Saves the current state of the form to the configuration file.
        /// </summary>
        /// <param name="form">Form whose elements will be saved</param>
        public void SaveFormControls(Form form, string[] nazvyPrvku)
        {
            // Like the name-array load, this relies on m_xmlCls and nameFrmCs from an earlier full
            // call. Names with no matching control are ignored, and there is no try, so a write
            // failure propagates.
            for (int soucet = 0; soucet < nazvyPrvku.Length; soucet++)
            {
                Control control = GetControlThatContains(form, nazvyPrvku[soucet]);
                if (control is TextBox)
                {
                    TextBox Box = (TextBox)control;
                    // Unnamed text boxes are skipped because their empty name would produce a path
                    // ending in a slash.
                    if (control.Name != string.Empty)
                        m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Text);
                }
                else if (control is CheckBox)
                {
                    CheckBox Box = (CheckBox)control;
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Checked.ToString());
                }
                else if (control is RadioButton)
                {
                    RadioButton Box = (RadioButton)control;
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Checked.ToString());
                }
                else if (control is ComboBox)
                {
                    ComboBox Box = (ComboBox)control;
                    // Falls back to the index when SelectedValue is null, so a value is still
                    // written in value mode.
                    if (cboIndexValue || Box.SelectedValue == null)
                        m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.SelectedIndex.ToString());
                    else
                        m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.SelectedValue.ToString());
                }
                else if (control is NumericUpDown)
                {
                    NumericUpDown Box = (NumericUpDown)control;
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Value.ToString());
                }
                else if (control is TrackBar)
                {
                    TrackBar Box = (TrackBar)control;
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Value.ToString());
                }
            }
        }
        /// <summary>
        /// Writes one value per supported control under "/Config/&lt;nameFrmCs&gt;/&lt;Name&gt;",
        /// then recurses into its children. Controls inside panels, group boxes and tab pages are
        /// therefore saved too; containers of other types write nothing themselves.
        /// </summary>
        private void SaveControl(Control control)
        {
            if (control is TextBox)
            {
                TextBox Box = (TextBox)control;
                if (control.Name != string.Empty)
                {
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Text);
                }
            }
            else if (control is CheckBox)
            {
                CheckBox Box = (CheckBox)control;
                m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Checked.ToString());
            }
            else if (control is RadioButton)
            {
                RadioButton Box = (RadioButton)control;
                m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Checked.ToString());
            }
            else if (control is ComboBox)
            {
                ComboBox Box = (ComboBox)control;
                // In index mode, -1 is written when nothing is selected; a later load passes -1 to
                // SelectedIndex, which clears the selection.
                if (cboIndexValue)
                {
                    m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.SelectedIndex.ToString());
                }
                else
                {
                    if (Box.SelectedValue == null)
                        m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.SelectedIndex.ToString());
                    else
                        m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.SelectedValue.ToString());
                }
            }
            else if (control is NumericUpDown)
            {
                NumericUpDown Box = (NumericUpDown)control;
                m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Value.ToString());
            }
            else if (control is TrackBar)
            {
                TrackBar Box = (TrackBar)control;
                m_xmlCls.WriteValue("/Config/" + nameFrmCs + "/" + control.Name, Box.Value.ToString());
            }
            // Recursion runs for every control, including ones already written above, since any
            // control may hold child controls.
            foreach (Control item in control.Controls)
            {
                SaveControl(item);
            }
        }
        #endregion
    }
}
