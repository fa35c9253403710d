using System;
using System.Xml;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>
    /// Saves and loads form and control settings in an XML configuration file.
    /// </summary>
    public class SaveSettingsToXML
    {
        /// <summary>
        /// A null resolver means external resources referenced by the document, such as DTDs, are
        /// not fetched while loading.
        /// </summary>
        private XmlDocument m_doc = new XmlDocument { XmlResolver = null };
        private string m_documentPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.ConfigFile);
        private string m_xPathRoot = "/Config/";
        public SaveSettingsToXML()
        {
            try
            {
                // A missing or malformed file leaves an empty Config root, so reads return their
                // defaults and the first save creates the file.
                m_doc.Load(m_documentPath);
            }
            catch
            {
                m_doc.LoadXml("<Config></Config>");
            }
        }

        public SaveSettingsToXML(string documentPath)
        {
            m_documentPath = documentPath;
            try
            {
                m_doc.Load(m_documentPath);
            }
            catch
            {
                m_doc.LoadXml("<Config></Config>");
            }
        }

        public string Path
        {
            get { return m_documentPath; }
            // The setter takes a folder, but the getter returns the full file path. Setting it
            // does not reload the document; later saves write the loaded content to the new file.
            set { m_documentPath = System.IO.Path.Combine(value,App.ConfigFile); }
        }

        /// <summary>
        /// Get a saved setting as a integer.
        /// </summary>
        /// <param name="xPath">The XPath for the given setting</param>
        /// <param name="defaultValue">The value to return if the setting isn't on file</param>
        /// <returns>The saved integer</returns>
        public int GetSetting(string xPath, int defaultValue)
        {
            // Convert.ToInt16 throws OverflowException outside -32768..32767, and throws on
            // non-numeric text.
            return Convert.ToInt16(GetSetting(xPath, Convert.ToString(defaultValue)));
        }

        /// <summary>
        /// Get a setting as a string
        /// </summary>
        /// <param name="xPath">The XPath for the given setting</param>
        /// <param name="defaultValue">The value to return if the setting isn't on file</param>
        /// <returns>The string value as saved</returns>
        public string GetSetting(string xPath, string defaultValue)
        {
            // The root is prepended only when "/Config/" appears nowhere in xPath. Both
            // "Main/FormState" and "/Config/Main/FormState" then read the same node.
            if (xPath.IndexOf(m_xPathRoot) == -1)
                xPath = m_xPathRoot + xPath;
            XmlNode node = m_doc.SelectSingleNode(xPath);
            if (node != null)
                return node.InnerText;
            return defaultValue;
        }



        /// <summary>
        /// Get a combobox setting as an integer, controlling for an invalid possible number
        /// </summary>
        /// <param name="f">The form</param>
        /// <param name="c">The combobox control whose value is read</param>
        /// <param name="defaultValue">The default value if the value is not available in the XML file</param>
        /// <returns>An integer for the combobox selected index</returns>
        public int GetSetting(Form f, Control c, int defaultValue)
        {
            try
            {
                // Any parse or overflow error falls through to the catch and returns defaultValue.
                int value = Convert.ToInt16(GetSetting(f, c, defaultValue.ToString()));
                if (c is ComboBox)
                {
                    ComboBox box = (ComboBox)c;
                    int lastItemIndex = box.Items.Count - 1;

                    // For example, with 5 items (last index 4) and a stored 7, defaultValue is
                    // used. If that is also above 4, the result is 4. With no items the result is
                    // -1.
                    if (lastItemIndex < value)
                    {
                        value = defaultValue;

                        if (lastItemIndex < value)
                            value = lastItemIndex;
                    }
                }
                else if (c is NumericUpDown)
                {
                    NumericUpDown num = (NumericUpDown)c;
                    // The bounds are truncated to int, so a decimal maximum such as 9.5 clamps to
                    // 9.
                    int maxValue = (int)num.Maximum;
                    int minValue = (int)num.Minimum;

                    if (value > maxValue) value = maxValue;
                    if (value < minValue) value = minValue;
                }
                else if (c is TabControl)
                {
                    TabControl tab = (TabControl)c;
                    int lastItemIndex = tab.TabCount - 1;

                    if (lastItemIndex < value)
                    {
                        value = defaultValue;

                        if (lastItemIndex < value)
                            value = lastItemIndex;
                    }
                }

                return value;


            }
            catch
            {
                return defaultValue;
            }
        }


        /// <summary>
        /// Get a checkbox setting as a boolean
        /// </summary>
        /// <param name="f">The form with the checkbox</param>
        /// <param name="c">The checkbox to use</param>
        /// <param name="defaultValue">The default value if the value is not available in the XML file</param>
        /// <returns>A boolean for the checkbox</returns>
        public bool GetSetting(Form f, Control c, bool defaultValue)
        {
            try
            {
                // Only "True"/"False" in any casing parse; anything else returns defaultValue.
                return Convert.ToBoolean(GetSetting(f, c, defaultValue.ToString()));
            }

            catch
            {
                return defaultValue;
            }
        }


        public string GetSetting(Form f, Control c, string defaultValue)

        {



            string xPath = m_xPathRoot + f.Name + "/" + c.Name;

            XmlNode node = m_doc.SelectSingleNode(xPath);

            if (node != null)

                return node.InnerText;



            return defaultValue;

        }



        public int GetFormHeight(Form f, string key = "")
        {
            // The key becomes an XML element name, and element names may not start with a digit,
            // so "A" is prefixed when fce.IsInteger accepts the first character. A null key throws
            // here.
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormHeight";

            int formHeight = GetSetting(xPath, f.Height);

            // An MDI child is limited to its parent's height, and any other form to the virtual
            // screen's height.
            int maxHeight = f.MdiParent != null ? f.MdiParent.Height : SystemInformation.VirtualScreen.Height;
            int minHeight = int.Parse(f.MinimumSize.Height.ToString());

            if (formHeight > maxHeight)
                formHeight = maxHeight;
            // The minimum is applied last, so MinimumSize wins when it exceeds the maximum. For
            // example, a stored 5000 becomes 1080 on a 1080-pixel screen, and a stored 100 becomes
            // 300 when MinimumSize.Height is 300.
            if (minHeight > formHeight)
                formHeight = minHeight;

            return formHeight;
        }



        public int GetFormWidth(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormWidth";

            int formWidth = GetSetting(xPath, f.Width);

            int maxWidth = f.MdiParent != null ? f.MdiParent.Width : SystemInformation.VirtualScreen.Width;
            int minWidth = int.Parse(f.MinimumSize.Width.ToString());

            if (formWidth > maxWidth)
                formWidth = maxWidth;
            if (minWidth > formWidth)
                formWidth = minWidth;

            return formWidth;
        }



        public string GetFormState(Form f, string key = "")
        {
            // Like the other readers, a key starting with a digit gets an "A" prefix.
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormState";

            return GetSetting(xPath, SetautoSize.Normal);

        }



        private int GetFormTop(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormTop";

            int formTop = GetSetting(xPath, f.Top);

            int maxHeight = f.Height;
            int screen = System.Windows.Forms.SystemInformation.VirtualScreen.Height;

            // A negative stored top is replaced by the current top rather than clamped to 0.
            if (formTop < 0)
                formTop = f.Top;
            // Keeps the bottom edge on screen. For example, with a screen height of 1080, a form
            // height of 400 and a stored 900, the top becomes 680.
            if (formTop + maxHeight > screen)
                formTop = screen - maxHeight;

            return formTop;
        }



        private int GetFormLeft(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormLeft";

            int formLeft = GetSetting(xPath, f.Left);

            int maxHeight = f.Width;
            int screen = System.Windows.Forms.SystemInformation.VirtualScreen.Width;

            // Same rules as GetFormTop, applied horizontally with the form's width.
            if (formLeft < 0)
                formLeft = f.Left;
            if (formLeft + maxHeight > screen)
                formLeft = screen - maxHeight;

            return formLeft;
        }



        /// <summary>
        /// Get size of formular from file 
        /// </summary>
        /// <param name="f"></param>
        public void GetFormSize(Form f, string key = "")
        {

            string formState;
            try
            {
                // A form that is already maximized keeps its state, and no size is read.
                if (f.WindowState == FormWindowState.Maximized)
                    return;

                if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                    key = "A" + key;

                // The path has no root here; GetSetting adds "/Config/".
                formState = GetSetting(((key == string.Empty ? f.Name : key) + "/FormState"), SetautoSize.Normal);

                if (formState == SetautoSize.Maximized)
                {
                    if (f.WindowState != FormWindowState.Maximized)
                        f.WindowState = FormWindowState.Maximized;
                    return;
                }

                // Switching to Normal first is required, since a size assigned to a maximized form
                // does not take effect as its current size.
                if (f.WindowState != FormWindowState.Normal)
                    f.WindowState = FormWindowState.Normal;

                if (f.WindowState == FormWindowState.Maximized)
                    return;
            }

            catch
            {
                // If reading the state fails, the form is still forced to Normal and the stored
                // size is applied.
                if (f.WindowState != FormWindowState.Normal)
                    f.WindowState = FormWindowState.Normal;
            }

            int formHeight = GetFormHeight(f, key);
            int formWidth = GetFormWidth(f, key);
            f.Size = new System.Drawing.Size(formWidth, formHeight);
        }

        /// <summary>
        /// Get AutoRefresh from file 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetAutoRefresch(string key)
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + key + "/AutoRefresh";

            return GetSetting(xPath, string.Empty);
        }

        /// <summary>
        /// Get col WHERE from file 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetColWhere(string key)
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + key + "/Where";
            return GetSetting(xPath, string.Empty);
        }

        /// <summary>
        /// Nastavi pozici okna podle souboru
        /// </summary>
        /// <param name="f"></param>
        public void GetFormLocation(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            f.Top = GetFormTop(f, key);
            f.Left = GetFormLeft(f, key);
        }

        public void GetAllRadionButton(Form f)
        {
            foreach (Control control in f.Controls)
            {
                GetRadioButton(f, control);
            }
        }

        private void GetRadioButton(Form form, Control itemOfControl)
        {
            if (itemOfControl is RadioButton)
            {
                RadioButton boxRadio = (RadioButton)itemOfControl;
                // With AutoCheck on, checking one radio button clears the others in its container,
                // so within a group the last True read is the one that stays checked.
                boxRadio.Checked = GetSetting(form, (Control)boxRadio, boxRadio.Checked);
            }
            foreach (Control controlLevel1 in itemOfControl.Controls)
            {
                GetRadioButton(form, controlLevel1);
            }
        }

        /// <summary>
        /// Save new xPath and new value to file 
        /// </summary>
        /// <param name="xPath"></param>
        /// <param name="value"></param>
        public void SaveSetting(string xPath, int value)
        {
            SaveSetting(xPath, Convert.ToString(value));
        }

        /// <summary>
        /// Consider key containing "Config/form name/control name" 
        /// </summary>
        /// <param name="f"></param>
        /// <param name="c"></param>
        /// <param name="value"></param>
        public void SaveSetting(Form f, Control c, int value)
        {
            SaveSetting(f, c, value.ToString());
        }

        /// <summary>
        /// Consider key containing "Config/form name/control name" save it to file 
        /// </summary>
        /// <param name="f"></param>
        /// <param name="c"></param>
        /// <param name="value"></param>
        public void SaveSetting(Form f, Control c, string value)

        {
            // Each control name maps to one node under the form's node. Controls with the same
            // name on one form share a value.
            string xPath = m_xPathRoot + f.Name + "/" + c.Name;

            XmlNode node = m_doc.SelectSingleNode(xPath);

            if (node == null)
                node = CreateNode(xPath);

            node.InnerText = value;
            try
            {
                // Every save rewrites the whole file. A failed write is ignored, so the change
                // then exists only in memory.
                m_doc.Save(m_documentPath);
            }
            catch { }
        }

        /// <summary>
        /// Consider key containing "Config/form name/control name" save it to file 
        /// </summary>
        /// <param name="f"></param>
        /// <param name="c"></param>
        public void SaveSetting(Form f, Control c)
        {
            string xPath = m_xPathRoot + f.Name + "/" + c.Name;

            XmlNode node = m_doc.SelectSingleNode(xPath);

            if (node == null)
                node = CreateNode(xPath);

            // Control types not listed below store an empty string.
            string value = string.Empty;
            if (c is TextBox)
            {
                value = c.Text;
            }
            else if (c is NumericUpDown)
            {
                NumericUpDown num = (NumericUpDown)c;
                value = num.Value.ToString();
            }
            else if (c is CheckBox)
            {
                CheckBox con = (CheckBox)c;
                bool value2 = con.Checked;
                value = value2.ToString();
            }
            else if (c is ComboBox)
            {
                ComboBox com = (ComboBox)c;
                // The index is stored regardless of CboIndexValue in saveAndLoadFrm; -1 means
                // nothing is selected.
                int value3 = com.SelectedIndex;
                value = value3.ToString();
            }
            else if (c is RadioButton)
            {
                RadioButton con = (RadioButton)c;
                value = con.Checked.ToString();
            }
            else if (c is TabControl)
            {
                TabControl con = (TabControl)c;
                value = con.SelectedIndex.ToString();
            }

            node.InnerText = value;
            try
            {
                m_doc.Save(m_documentPath);
            }
            catch { }
        }
        /// <summary>
        /// Save setting of size of window
        /// </summary>
        /// <param name="f"></param>
        public void SaveFormSize(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            // A minimized window is never recorded, so a later restore never opens minimized.
            if (f.WindowState == FormWindowState.Minimized) { return; }
            string formState = Enum.GetName(typeof(FormWindowState), f.WindowState);
            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormState";
            SaveSetting(xPath, formState);
            // For a maximized window only the state is stored, so the last normal size survives
            // and is used after un-maximizing.
            if (f.WindowState == FormWindowState.Maximized) { return; }
            xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormHeight";
            SaveSetting(xPath, f.Height);
            xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormWidth";
            SaveSetting(xPath, f.Width);
        }

        /// <summary>
        /// Save setting of refresh a rozhozeni data ktera mají být automaticky obnovovány
        /// </summary>
        public void SaveAutoRefresh(string autoRefresh, string key)
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + key + "/AutoRefresh";
            SaveSetting(xPath, autoRefresh);
        }

        /// <summary>
        /// Save setting of col WHERE to file
        /// </summary>
        public void SaveColWHERE(string value, string key)
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            string xPath = m_xPathRoot + key + "/Where";
            SaveSetting(xPath, value);
        }

        public void SaveAllRadioButton(Form f)
        {
            foreach (Control control in f.Controls)
            {
                SaveRadioButton(f, control);
            }
        }

        private void SaveRadioButton(Form form, Control itemOfControl)
        {
            if (itemOfControl is RadioButton)
            {
                this.SaveSetting(form, itemOfControl);
            }
            foreach (Control controlLevel1 in itemOfControl.Controls)
            {
                SaveRadioButton(form, controlLevel1);
            }
        }


        /// <summary>
        /// Save setting of location
        /// </summary>
        /// <param name="f"></param>
        public void SaveFormLocation(Form f, string key = "")
        {
            if (key != string.Empty && fce.IsInteger(key.Substring(0, 1)))
                key = "A" + key;

            // Only the position of a Normal window is stored, because a maximized or minimized
            // window's Top/Left is not its restore position.
            if (f.WindowState != FormWindowState.Normal) return;

            string xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormTop";
            SaveSetting(xPath, f.Top);
            xPath = m_xPathRoot + (key == string.Empty ? f.Name : key) + "/FormLeft";
            SaveSetting(xPath, f.Left);
        }

        /// <summary>
        /// Save any setting and write it to the file
        /// </summary>
        /// <param name="xPath">The XPath for the given setting</param>
        /// <param name="value">The inner text to save in the XML file</param>
        public void SaveSetting(string xPath, string value)
        {
            // The same root rule as GetSetting applies, so reads and writes with a path given
            // without the root meet on the same node.
            if (xPath.IndexOf(m_xPathRoot) == -1) xPath = m_xPathRoot + xPath;

            XmlNode node = m_doc.SelectSingleNode(xPath);

            if (node == null)
                node = this.CreateNode(xPath);

            node.InnerText = value;
            try
            {
                m_doc.Save(m_documentPath);
            }
            catch { }
        }

        /// <summary>
        /// Creates a new node if it doesn't already exist.  Includes recursive logic 
        /// to create all descendents needed on a given XPath.  
        /// </summary>
        /// <param name="xPath">The XPath of the node to create</param>
        /// <returns></returns>
        private XmlNode CreateNode(string xPath)
        {
            // Segments are created one level at a time under their parent when missing. For
            // example, "/Config/Main/Width" adds Main and then Width if they do not exist yet.
            string[] xNodes = xPath.Split('/');
            string navString = string.Empty;
            XmlNode node = null;
            XmlNode parentNode = m_doc.SelectSingleNode("/Config");
            foreach (string name in xNodes)
            {
                // A path from the document ("/Config/...") has an empty first segment.
                if (name.Length == 0) { navString = "/"; continue; }
                navString = navString + name;
                node = m_doc.SelectSingleNode(navString);
                if (node == null)
                    parentNode.InnerXml = parentNode.InnerXml + "<" + name + "></" + name + ">";

                parentNode = m_doc.SelectSingleNode(navString);
                navString = navString + "/";
            }
            return parentNode;
        }
    }
}
