/*
 * Reads and writes application settings kept in an XML file, by default AppSettings.File_Conf in
 * the application base directory. The read methods reload the file into mXmlDoc on every call and
 * answer XPath queries. WriteValue and CreateNode go through LoadXML, which loads the file only
 * when no document is held yet and then reuses it. Each write saves the whole document back to the
 * same file. A missing file can be created holding only a root element. A file that is not valid
 * XML is overwritten the same way during reading, so its earlier contents are lost.
 */
using System.IO;
using System.Text;
using System.Data;
using System.Xml;
using System;
using System.Collections.Generic;

namespace Ev
{
    /// <summary>
    /// Spravuje applikacni konfiguraci pres XML File
    /// </summary>
    public class cXML
    {
        private string mPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Read once when the instance is created. Changing FileName or Path afterwards points
        /// every later load and save at the new file.
        /// </summary>
        private string mFileName = AppSettings.File_Conf;

        /// <summary>
        /// Shared by every method: the read methods replace it, and WriteValue and CreateNode
        /// change and save it.
        /// </summary>
        private XmlDocument mXmlDoc;

        /// <summary>
        /// Vrati XML file path
        /// </summary>
        public cXML()
        {
        }

        /// <summary>
        /// Vrati Fyzicky name of config file
        /// </summary>
        /// <returns></returns>
        private string PhysicalName()
        {
            return this.mPath + fce.BackSlash + this.mFileName;
        }

        private void LoadXML()
        {
            // The document is loaded only when none is held. Later calls work on the copy in
            // memory, so changes made to the file by other code are not seen.
            if (this.mXmlDoc == null)
            {
                if (!File.Exists(this.PhysicalName()))
                {
                    CreateXMLDocument(AppSettings.RootNode);
                }

                this.mXmlDoc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities.
                this.mXmlDoc.XmlResolver = null;
                this.mXmlDoc.Load(this.PhysicalName());
            }
        }

        private void SaveXml()
        {
            this.mXmlDoc.Save(this.PhysicalName());
        }

        /// <summary>
        /// Vrati Nebo Nastavi Path to XML file
        /// </summary>
        public string Path
        {
            get { return this.mPath; }
            set { this.mPath = value; }
        }

        /// <summary>
        /// Vrati nebo nasattvi FileName 
        /// </summary>
        public string FileName
        {
            get { return this.mFileName; }
            set { this.mFileName = value; }
        }

        /// <summary>
        /// Vrati Values z parent node 
        /// </summary>
        /// <param name="vetev"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetValuesFromNode(string vetev)
        {
            Dictionary<string, string> value = new Dictionary<string, string>();

            // A missing folder or file gives an empty dictionary, and nothing is created.
            if (!Directory.Exists(this.mPath))
                return value;

            if (!File.Exists(this.PhysicalName()))
            {
                return value;
            }

            mXmlDoc = new XmlDocument();
            mXmlDoc.XmlResolver = null;

            try
            {
                this.mXmlDoc.Load(this.PhysicalName());
            }
            catch (XmlException)
            {
                // Error - nevalidni xml - vytvori se novy soubor
                CreateXMLDocument(AppSettings.RootNode);
                // Invalid XML is replaced by a document with only the root, and the stored
                // settings are lost. Any other load failure is shown as a tray balloon, and the
                // query then runs on whatever mXmlDoc holds.
                this.mXmlDoc.Load(this.PhysicalName());
            }
            catch (Exception ex)
            {
                new ErrToLog(ex, App.AppName, true);
            }

            XmlNodeList nodes = this.mXmlDoc.SelectNodes(vetev);
            foreach (XmlNode node in nodes)
            {
                XmlNodeList childNodes = node.ChildNodes;
                foreach (XmlNode sNode in childNodes)
                {
                    // Children of all matched nodes go into one dictionary keyed by element name.
                    // A repeated name throws from Add, and that exception is not caught here.
                    // Example: <Db><Server>s1</Server></Db> with vetev "/Config/Db" gives Server =
                    // s1.
                    value.Add(sNode.Name, sNode.InnerText);
                }
            }

            return value;
        }

        /// <summary>
        /// vrati values do data table
        /// </summary>
        /// <param name="vetev"></param>
        /// <returns></returns>
        public DataTable GetValuesToDataTable(string vetev)
        {
            //Instantiating a new Datatable
            DataTable DT = new DataTable();

            // The outer catch logs every error and returns whatever table has been built so far,
            // which may be empty.
            try
            {
                if (!Directory.Exists(this.mPath))
                    return DT;

                if (!File.Exists(this.PhysicalName()))
                {
                    return DT;
                }

                mXmlDoc = new XmlDocument();
                mXmlDoc.XmlResolver = null;

                try
                {
                    this.mXmlDoc.Load(this.PhysicalName());
                }
                catch (XmlException)
                {
                    // Error - nevalidni xml - vytvori se novy soubor
                    CreateXMLDocument(AppSettings.RootNode);
                    this.mXmlDoc.Load(this.PhysicalName());
                }
                catch (Exception ex)
                {
                    new ErrToLog(ex, App.AppName, true);
                }


                // Only a non-empty match is converted, because ConvertXmlNodeListToDataTable reads
                // the first node.
                XmlNodeList nodes = this.mXmlDoc.SelectNodes(vetev);
                if (nodes.Count > 0)
                {
                    DT = ConvertXmlNodeListToDataTable(nodes);
                }

            }
            catch (Exception ex)
            {
                new ErrToLog(ex, App.AppName, true);
            }


            return DT;
        }

        /// <summary>
        /// Convert XML to DataTable
        /// </summary>
        /// <param name="xnl"></param>
        /// <returns></returns>
        public DataTable ConvertXmlNodeListToDataTable(XmlNodeList xnl)
        {
            DataTable Table = new DataTable();
            int j = 0;

            // Columns come only from the first node's children, and every column is typed as
            // string. A repeated name gets its 1-based position appended: children A, B, A become
            // columns A, B, A3.
            foreach (XmlNode xn in xnl.Item(0).ChildNodes)
            {
                j = j + 1;
                DataColumn cn = new DataColumn(xn.Name, System.Type.GetType("System.String"));
                if (Table.Columns.Contains(xn.Name))
                {
                    // The assignment renames cn and returns the new name. Add(string) then creates
                    // a new string column with that name.
                    Table.Columns.Add(cn.ColumnName = cn.ColumnName + j.ToString());
                }
                else
                {
                    Table.Columns.Add(cn);
                }
            }

            int columnsCount = Table.Columns.Count;

            DataRow NewRow;

            for (int i = 0; i < xnl.Count; i++)
            {
                NewRow = Table.NewRow();

                // Values are placed by position, not by name; a node with fewer children than the
                // first one leaves the remaining cells empty.
                for (int j1 = 0; j1 < columnsCount; j1++)
                {
                    XmlNode childNode = xnl.Item(i).ChildNodes[j1];
                    if (childNode != null)
                        NewRow[j1] = childNode.InnerText;
                }
                Table.Rows.Add(NewRow);
            }


            return Table;
        }

        /// <summary>
        /// Vrati Value for Nodu
        /// </summary>
        /// <param name="nodName"></param>
        /// <returns></returns>
        public string GetValueFromNod(string nodName)
        {
            try
            {
                if (!Directory.Exists(this.mPath))
                {
                    // This exception is caught below, shown in a message box and turned into a
                    // null result.
                    throw new ApplicationException(string.Format("Cesta {0} neni nalezena", this.mPath));
                }

                if (!File.Exists(this.mPath + fce.BackSlash + this.mFileName))
                {
                    // Unlike GetValuesFromNode and GetValuesToDataTable, this method creates a
                    // missing file with only the root element before loading.
                    CreateXMLDocument(AppSettings.RootNode);
                }

                mXmlDoc = new XmlDocument();
                mXmlDoc.XmlResolver = null;

                try
                {
                    this.mXmlDoc.Load(this.mPath + fce.BackSlash + this.mFileName);
                }
                catch (XmlException)
                {
                    // Error - nevalidni xml - vytvori se novy soubor
                    CreateXMLDocument(AppSettings.RootNode);
                    this.mXmlDoc.Load(this.mPath + fce.BackSlash + this.mFileName);
                }
                catch (Exception ex)
                {
                    new ErrToLog("Error while reading: " + nodName, ex, true, App.AppName);
                }

                XmlNode node = this.mXmlDoc.SelectSingleNode(nodName);
                if (node == null)
                {
                    // Null means the path matched nothing. An existing empty element returns an
                    // empty string instead.
                    return (null);
                }

                return node.InnerText;
            }
            catch (Exception ex)
            {
                new ErrToLog("Error whe reading: " + nodName + " in file ", ex, true, App.AppName);
                return (null);
            }
        }

        /// <summary>
        /// Create xml document
        /// </summary>
        /// <param name="rootName"></param>
        public void CreateXMLDocument(string rootName)
        {
            // Overwrites any existing file. WriteEndDocument closes the open root element, so the
            // file holds only the declaration and an empty root.
            XmlTextWriter writer = new XmlTextWriter(this.mPath + fce.BackSlash + this.mFileName, Encoding.UTF8);
            writer.WriteStartDocument();

            if (rootName != string.Empty)
                writer.WriteStartElement(rootName);

            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Write Value into XML
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="value"></param>
        public void WriteValue(string nodeName, string value)
        {
            this.LoadXML();

            XmlNode node = this.mXmlDoc.SelectSingleNode(nodeName);
            if (node == null)
            {
                // A missing node is created along with any missing ancestors, then selected again
                // so its text can be set. The save that follows writes the whole document at once.
                this.CreateNode(nodeName);
                node = this.mXmlDoc.SelectSingleNode(nodeName);
            }

            node.InnerText = value;

            this.mXmlDoc.Save(this.PhysicalName());
        }

        /// <summary>
        /// Create node (include parent node...)
        /// </summary>
        /// <param name="nodeName"></param>
        public void CreateNode(string nodeName)
        {
            this.LoadXML();

            // The path is split on '/' and each prefix is looked up in turn, so each missing level
            // is appended under its parent. Example: for /Config/Db/Server with only the root
            // present, the empty first part is skipped, /Config is found, and then Db and Server
            // are appended.
            string[] nodes = nodeName.Split('/');
            string actual = string.Empty;
            string strNode = string.Empty;
            string parentNode = string.Empty;
            XmlNode Node = null;
            XmlNode parentXmlNode = null;

            for (int i = 0; i < nodes.Length; i++)
            {
                actual = actual + nodes[i] + "/";
                strNode = actual.Substring(0, actual.Length - 1);
                // A path from the document ("/Config/...") has an empty first segment.
                if (strNode.Length == 0)
                    continue;
                Node = this.mXmlDoc.SelectSingleNode(strNode);
                if (parentNode != string.Empty)
                {
                    parentXmlNode = this.mXmlDoc.SelectSingleNode(parentNode);
                }

                if (Node == null)
                {
                    // A missing top-level segment has no parent to attach to, so the root element
                    // must already exist. LoadXML provides it when it creates the file.
                    if (parentXmlNode == null)
                    {
                        this.mXmlDoc.CreateElement(strNode);
                    }
                    else
                    {
                        XmlNode newNode = this.mXmlDoc.CreateNode(XmlNodeType.Element, nodes[i], null);
                        parentXmlNode.AppendChild(newNode);
                    }
                }

                // The current prefix becomes the parent for the next level. It is looked up again
                // each time, so a node appended in this pass is found.
                parentNode = actual.Substring(0, actual.Length - 1);
                parentXmlNode = null;
            }

            this.mXmlDoc.Save(this.PhysicalName());
        }
    }
}
