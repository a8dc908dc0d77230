/*
 * A Windows Forms dialog for choosing a saved database connection from an XML file, testing it
 * against SQL Server or Oracle, and publishing it to DataConnection's static settings. A Manage
 * mode shows an edit panel where entries in the same file can be created, edited or deleted. On
 * load, ShowConnectionTitleList fills the title list and caches an XPath navigator. Selecting a
 * title then triggers ShowDBConnectionDetails, which queries that navigator, so the list must be
 * refreshed before any details lookup. The fields editmode, createmode, dbtype, testconnection and
 * dbconnectionstring carry state between handlers. Passwords are stored encrypted for the current
 * Windows user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using OpenDBTool.Properties;

namespace OpenDBTool
{
    public class OpenDatabase : Form
    {
        //######################################################################################
        // Form variable declaration
        //######################################################################################
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.Button buttonCreate;
        private System.Windows.Forms.Button buttonEdit;
        private System.Windows.Forms.Button buttonTest;
        private System.Windows.Forms.Button buttonManage;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Panel panelEditForm;
        private System.Windows.Forms.Label labelDBType;
        private System.Windows.Forms.Label labelDBServer;
        private System.Windows.Forms.TextBox textBoxServerName;
        private System.Windows.Forms.Label labelPWD;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.GroupBox groupBoxDBInfo;
        private System.Windows.Forms.Button buttonEditCancel;
        private System.Windows.Forms.Label labelHeading;
        /// <summary>
        /// The selected text here is the key used to look up, replace and delete an entry in the
        /// XML file.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxConnTitleSelect;
        private System.Windows.Forms.Label labelEditText;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox textBoxDatabaseName;
        private System.Windows.Forms.Label labelDBName;
        private System.Windows.Forms.ComboBox comboBoxDBType;
        /// <summary>
        /// The title written when saving. It can differ from the selected title, which is how an
        /// edit renames an entry.
        /// </summary>
        private System.Windows.Forms.TextBox textBoxConnTitle;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Container that owns the tooltip component and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        //######################################################################################
        //Variables and other stuff
        //######################################################################################

        bool editmode = false;
        /// <summary>
        /// editmode and createmode decide which XML write buttonSave_Click performs. The Edit and
        /// Create buttons set one true and the other false, and DisableEditingButtons clears both.
        /// </summary>
        bool createmode = false;
        /// <summary>
        /// When the Oracle layout blanks the database name, the previous text goes into OldDBName
        /// and this flag is set, so the next ChangeDisplaytoSQL restores it once.
        /// </summary>
        bool olddbnamedrop = false;
        String OldDBName;
        /// <summary>
        /// Built by the most recent test from the text boxes at test time. It is what
        /// UpdateGlobalVariables publishes.
        /// </summary>
        String dbconnectionstring = "";
        /// <summary>
        /// Set true only after a test opens a connection. It is cleared when a different title is
        /// selected.
        /// </summary>
        bool testconnection = false;
        /// <summary>
        /// 1 means SQL Server and 2 means Oracle, matching the type combo index plus one and the
        /// dbtype element stored in the XML. With 0, TestConnection does nothing.
        /// </summary>
        int dbtype = 0;

        /// <summary>
        /// Read once at construction. The XML write methods read
        /// DataConnection.ConnectionFileLocation again into a local of the same name.
        /// </summary>
        String fileName = DataConnection.ConnectionFileLocation;
        /// <summary>
        /// A read-only snapshot of the file taken by ShowConnectionTitleList.
        /// ShowDBConnectionDetails queries it, so it sees the file as of the last list refresh.
        /// </summary>
        XPathDocument doc;
        XPathNavigator nav;
        XPathExpression expr;
        XPathNodeIterator iterator;

        /// <summary>
        /// Written on each list refresh and details load; nothing in this class reads it.
        /// </summary>
        String oldTitle = "";

        //######################################################################################
        //Constructor
        //######################################################################################

        public OpenDatabase()
        {
            //Setup the form
            InitializeComponent();
        }

        #region Support Procedures
        //######################################################################################
        //Support Procedures
        //######################################################################################

        //Global procedure that may be used with all button events
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // With no successful test since the last selection, a test runs first, and only a
            // passing test publishes the settings.
            if (testconnection == true) //This connection has been tested
            {
                // The static values are set before DataConnection.UpdateAppConfigSettings is
                // called.
                UpdateGlobalVariables();
                DataConnection.UpdateAppConfigSettings();
            }
            else //Test is needed to see if connection is successful first
            {
                TestConnection();
                if (testconnection == true)
                {
                    UpdateGlobalVariables();
                    DataConnection.UpdateAppConfigSettings();
                }
            }
            // Runs whether or not the test passed, so a failed test closes the dialog without
            // touching DataConnection.
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Copies the selected title, the tested connection string and the type into
        /// DataConnection's static members and marks a connection as set. The title comes from the
        /// selection list, not from textBoxConnTitle.
        /// </summary>
        private void UpdateGlobalVariables()
        {
            DataConnection.DBConnectionSet = true;
            DataConnection.GlobalConnectionTitle = comboBoxConnTitleSelect.Text;
            DataConnection.GlobalDBConnection = dbconnectionstring;
            DataConnection.DBType = dbtype;
        }

        //######################################################################################
        //Buttons for Editing
        //######################################################################################
        private void buttonEdit_Click_1(object sender, EventArgs e)
        {
            // Unlocks the fields, enters edit mode, then reapplies the layout for the loaded type.
            // An Oracle entry therefore gets its database box blanked and disabled again.
            EnableEditingButtons();
            editmode = true;
            createmode = false;
            if (dbtype == 1)
                ChangeDisplaytoSQL();
            else if (dbtype == 2)
                ChangeDisplaytoOracle();
        }

        private void buttonCreate_Click(object sender, EventArgs e)
        {
            EnableEditingButtons();
            editmode = false;
            createmode = true;
            // The SQL layout runs before the fields are cleared, so any database name it restores
            // from OldDBName is wiped straight after and the box ends empty.
            ChangeDisplaytoSQL();
            ClearFieldsForNewConnection();

        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            string message = "Are you sure you want to delete this connection?";
            string caption = "Delete Database Connection";
            MessageBoxButtons buttons = MessageBoxButtons.YesNo;
            DialogResult result;

            // Button2 makes No the default, so pressing Enter does not delete.
            result = MessageBox.Show(message, caption, buttons, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                DisableEditingButtons();
                createmode = false;
                editmode = false;
                // Deletes the entry whose title is selected, then the refresh selects the first
                // remaining entry or reports that none exist.
                DeleteConnectionfromXML();
                ShowConnectionTitleList();
            }
        }

        private void comboBoxConnTitleSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Loads the new entry and clears the tested flag, so OK re-tests the newly chosen
            // connection rather than reusing the last result.
            ShowDBConnectionDetails();
            testconnection = false;
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            TestConnection();
        }

        private void textBoxConnFileLocation_TextChanged(object sender, EventArgs e)
        {
            ShowConnectionTitleList();
        }

        private void comboBoxDBType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SQL at index 0 gives 1 and Oracle at index 1 gives 2. With no selection, index -1
            // gives 0. The layout only changes while editing or creating, because a details load
            // applies the layout itself.
            dbtype = comboBoxDBType.SelectedIndex + 1;  //Test uses the type that is shown
            if (editmode == true)
            {
                if (comboBoxDBType.SelectedIndex == 0)
                    ChangeDisplaytoSQL();
                else if (comboBoxDBType.SelectedIndex == 1)
                    ChangeDisplaytoOracle();
            }
            else if (createmode == true)
            {
                if (comboBoxDBType.SelectedIndex == 0)
                    ChangeDisplaytoSQL();
                else if (comboBoxDBType.SelectedIndex == 1)
                    ChangeDisplaytoOracle();
            }
        }

        /// <summary>
        /// Switches to the manage layout by showing the edit panel and swapping OK, Cancel and
        /// Manage for Save and the edit Cancel. The fields stay disabled until Create or Edit is
        /// pressed.
        /// </summary>
        private void buttonManage_Click(object sender, EventArgs e)
        {
            //Show the database connection details
            panelEditForm.Visible = true;
            labelEditText.Visible = true;
            labelHeading.Visible = false;
            buttonSave.Visible = true;
            buttonOK.Visible = false;
            buttonManage.Visible = false;
            buttonCancel.Visible = false;
            buttonEditCancel.Visible = true;
            ShowDBConnectionDetails();
            this.Text = "Manage Database Connections";
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Oracle entries store a single space as the database name, the same value
            // ChangeDisplaytoOracle puts in the box.
            if (comboBoxDBType.SelectedIndex == 1)
                textBoxDatabaseName.Text = " ";

            // At most one mode is true. If Save is pressed without Create or Edit, nothing is
            // written but the view still returns to selection.
            if (createmode == true)
                CreateConnectionInXML();

            if (editmode == true)
                EditConnectionInXML();

            DisableEditingButtons();
            panelEditForm.Visible = false;
            labelEditText.Visible = false;
            labelHeading.Visible = true;
            buttonSave.Visible = false;

            buttonOK.Visible = true;
            buttonManage.Visible = true;
            buttonCancel.Visible = true;
            buttonEditCancel.Visible = false;
            // The refresh rereads the file and selects index 0, so after a save the first entry in
            // the file is shown, not the one just saved.
            ShowConnectionTitleList();

            // These run after the refresh, so Edit and Delete end up enabled even if the refresh
            // found no titles and disabled them.
            buttonEdit.Enabled = true;
            buttonDelete.Enabled = true;
            this.Text = "Open Database";
        }

        /// <summary>
        /// Returns to the selection layout without writing or reloading. The text boxes keep
        /// whatever was typed into them.
        /// </summary>
        private void buttonEditCancel_Click(object sender, EventArgs e)
        {
            DisableEditingButtons();
            panelEditForm.Visible = false;
            labelEditText.Visible = false;
            labelHeading.Visible = true;
            buttonSave.Visible = false;

            buttonOK.Visible = true;
            buttonManage.Visible = true;
            buttonCancel.Visible = true;
            buttonEditCancel.Visible = false;
            this.Text = "Open Database";
        }

        /// <summary>
        /// Also resets the server label to the SQL wording. ChangeDisplaytoOracle, when called
        /// afterwards, sets it back for Oracle.
        /// </summary>
        private void EnableEditingButtons()
        {
            textBoxConnTitle.Enabled = true;
            textBoxConnTitle.ReadOnly = false;
            textBoxServerName.Enabled = true;
            labelDBServer.Text = "Database Server:";
            textBoxDatabaseName.Enabled = true;
            comboBoxDBType.Enabled = true;
            textBoxUsername.Enabled = true;
            textBoxPassword.Enabled = true;
        }

        /// <summary>
        /// Also clears both mode flags, so callers leaving edit or create need not do it
        /// themselves.
        /// </summary>
        private void DisableEditingButtons()
        {
            textBoxConnTitle.Enabled = false;
            textBoxConnTitle.ReadOnly = true;
            textBoxServerName.Enabled = false;
            textBoxDatabaseName.Enabled = false;
            comboBoxDBType.Enabled = false;
            textBoxUsername.Enabled = false;
            textBoxPassword.Enabled = false;
            editmode = false;
            createmode = false;
        }

        private void ClearFieldsForNewConnection()
        {
            textBoxConnTitle.Clear();
            textBoxServerName.Clear();
            labelDBServer.Text = "Database Server:";
            textBoxDatabaseName.Clear();
            comboBoxDBType.Enabled = true;
            // If the index actually changes, the type handler fires with createmode true,
            // reapplying the SQL layout and setting dbtype to 1.
            comboBoxDBType.SelectedIndex = 0;
            textBoxUsername.Clear();
            textBoxPassword.Clear();
        }

        /// <summary>
        /// The database box is enabled only while editing or creating. The saved name is restored
        /// once, for example when switching Oracle back to SQL while editing.
        /// </summary>
        private void ChangeDisplaytoSQL()
        {
            labelDBServer.Text = "Database Server:";

            if (editmode == true)
                textBoxDatabaseName.Enabled = true;
            else if (createmode == true)
                textBoxDatabaseName.Enabled = true;

            if (olddbnamedrop == true)
            {
                textBoxDatabaseName.Text = OldDBName;
                olddbnamedrop = false;
            }
        }

        /// <summary>
        /// The Oracle test uses only the server box, as a service name, so the database box is
        /// disabled and set to a single space. Example: with "Sales" in the box, switching to
        /// Oracle stores "Sales" in OldDBName and shows " ", and switching back to SQL restores
        /// "Sales". Calling this twice in a row saves " " over the real name.
        /// </summary>
        private void ChangeDisplaytoOracle()
        {
            labelDBServer.Text = "Service Name:";
            textBoxDatabaseName.Enabled = false;
            OldDBName = textBoxDatabaseName.Text;
            olddbnamedrop = true;
            textBoxDatabaseName.Text = " ";
        }

        /// <summary>
        /// Filling the list selects index 0, which in turn loads the first entry's details.
        /// </summary>
        private void OpenDatabase_Load(object sender, EventArgs e)
        {
            //Called when main form loads.

            ShowConnectionTitleList();
        }

        #endregion


        #region XMLSetup
        //######################################################################################
        // Settings File Handling
        //######################################################################################
        //Update the Connection Title List box from settings
        public void ShowConnectionTitleList()
        {
            //Load the settings file
            doc = new XPathDocument(fileName);

            //Create navigator, expression and iterator objects
            nav = doc.CreateNavigator();
            // The document load above sits outside both try blocks, so a missing or malformed file
            // throws to the caller. This path picks each connection's title, in document order.
            expr = nav.Compile("/db/connection/title");
            iterator = nav.Select(expr);

            // Clearing resets the selection to -1, so the later selection of index 0 fires
            // SelectedIndexChanged.
            comboBoxConnTitleSelect.Items.Clear();
            // Iterate through the connections
            try
            {
                while (iterator.MoveNext())
                {
                    //Get the title for this connection
                    XPathNavigator nav2 = iterator.Current.Clone();

                    // Duplicate titles are added as they stand. Lookups by title later always
                    // match the first entry in the file.
                    comboBoxConnTitleSelect.Items.Add(nav2.Value);
                }
            }
            catch (Exception err)
            {
                // Titles added before the failure stay in the list.
                MessageBox.Show(err.Message);
            }
            // On success, selecting index 0 fires the selection handler, which loads that entry
            // and clears the tested flag.
            try
            {
                //Set the selection to the default index
                comboBoxConnTitleSelect.SelectedIndex = 0;
                oldTitle = comboBoxConnTitleSelect.Text;
            }
            catch(Exception)
            {
                //An error is thrown when the first item in the select box tires to be selected if the box is empty
                MessageBox.Show("No connection titles exist.  Please create a new connection.");
                // With no entries, Edit and Delete are disabled and the detail fields are blanked.
                // Setting the type index to 0 sets dbtype to 1 through the handler if the index
                // changes.
                buttonDelete.Enabled = false;
                buttonEdit.Enabled = false;
                textBoxConnTitle.Clear();
                textBoxServerName.Clear();
                labelDBServer.Text = "Database Server:";
                textBoxDatabaseName.Clear();
                comboBoxDBType.SelectedIndex = 0;
                textBoxUsername.Clear();
                textBoxPassword.Clear();
            }
        }

        //Build an XPath string literal that is safe for any title
        private static string XPathLiteral(string value)
        {
            // XPath 1.0 literals have no escape character, so the quote style is chosen to fit.
            // O'Neil becomes "O'Neil". A title holding both kinds, such as a'b"c, becomes
            // concat('a',"'",'b"c'). An empty title becomes ''.
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        //Encrypt a password for the current Windows user before it is saved in the settings
        private static string ProtectPassword(string password)
        {
            // Uses Windows DPAPI scoped to the current user with no extra entropy, and encodes the
            // result as Base64 so it fits as element text. Only the same Windows user can decrypt
            // it.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        //Decrypt a saved password; one saved in clear text before is read as it stands
        private static string UnprotectPassword(string value)
        {
            // Any failure returns the stored text unchanged. That covers text that is not Base64
            // and data that was not protected for this user, whose Base64 text then serves as the
            // password.
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return value;
            }
        }

        //Update the connection details from the settings file
        private void ShowDBConnectionDetails()
        {
            // The list is a drop-down list, so this is either a stored title or empty when nothing
            // is selected.
            string connectiontitle = comboBoxConnTitleSelect.Text;
            
            if (connectiontitle == "")
            { return; }     // If no connection title is selected then do nothing

            // Indexed by dbtype minus one: 1 gives "SQL" and 2 gives "Oracle". Any other stored
            // value throws IndexOutOfRangeException, which is not caught here.
            String[] comboDBType = { "SQL", "Oracle" };

            //Prepare the XML document for searching
            oldTitle = connectiontitle; //Save the old title for Localization file
            // Uses nav from the last ShowConnectionTitleList, which must have run first.
            expr = nav.Compile("/db/connection[title=" + XPathLiteral(connectiontitle) + "]");
            iterator = nav.Select(expr);

            if (iterator.MoveNext())
            {
                //Get the title for this connection object
                XPathNavigator nav2 = iterator.Current.Clone();

                textBoxServerName.Text = nav2.GetAttribute("server","");

                //Get the connection information
                nav2.MoveToFirstChild();   //Move to the title node
                // This positional walk assumes the child order title, server, database, dbtype,
                // username, password, as CreateConnectionInXML and EditConnectionInXML write it. A
                // missing or reordered element shifts every later field, and a failed MoveToNext
                // leaves nav2 in place so the same value is read again.
                nav2.MoveToNext();      //Move to next node to get the server info
                textBoxServerName.Text = nav2.Value;
                nav2.MoveToNext();      //Move to next node to get the database info
                textBoxDatabaseName.Text = nav2.Value;
                nav2.MoveToNext();      //Move to next node to get db type info
                // A non-numeric dbtype throws FormatException, which is not caught here.
                dbtype = System.Convert.ToInt32(nav2.Value);
                // Setting Text selects the matching item, which fires the type handler and sets
                // dbtype again from the index.
                comboBoxDBType.Text = comboDBType[dbtype-1];
                nav2.MoveToNext();      //Move to next node to get the username info
                textBoxUsername.Text = nav2.Value;
                nav2.MoveToNext();      //Move to next node to get the password info
                textBoxPassword.Text = UnprotectPassword(nav2.Value);

                olddbnamedrop = false;  //Keep this connection's database name, not one saved from the last Oracle connection shown
                if (dbtype == 1)
                    ChangeDisplaytoSQL();
                else if (dbtype == 2)
                    ChangeDisplaytoOracle();
            }
            // Runs even when no entry matched, in which case the other fields keep their previous
            // values.
            textBoxConnTitle.Text = comboBoxConnTitleSelect.Text;
        }
        
        //Save a connection information in the the settings
        private void CreateConnectionInXML()
        {
            string fileName = DataConnection.ConnectionFileLocation;

            int db;
            // Index 0 gives 1. Any other index, including -1 for no selection, gives 2.
            if (comboBoxDBType.SelectedIndex == 0)
                db = 1;
            else
                db = 2;

            try
            {
                //Open the XML doc containing the Connections
                XmlTextReader reader = new XmlTextReader(fileName);
                // A null resolver keeps the reader from fetching external DTDs or entities
                // referenced by the file.
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                // Closing the reader releases the file before doc.Save overwrites it.
                reader.Close();

                XmlNode root;
                XmlDocumentFragment xmfrag = doc.CreateDocumentFragment();

                // We need to prepare the save XML document.
                // First we create all the basic nodes we need.
                xmfrag.InnerXml = "<connection>" +
                    "<title>" + System.Security.SecurityElement.Escape(textBoxConnTitle.Text) + "</title>" +
                    "<server>" + System.Security.SecurityElement.Escape(textBoxServerName.Text) + "</server>" +
                    "<database>" + System.Security.SecurityElement.Escape(textBoxDatabaseName.Text) + "</database>" +
                    "<dbtype>" + db + "</dbtype>" +
                    "<username>" + System.Security.SecurityElement.Escape(textBoxUsername.Text) + "</username>" +
                    "<password>" + ProtectPassword(textBoxPassword.Text) + "</password>" +
                    "</connection>";

                // We add our nodes to the end of the root element
                root = doc.DocumentElement;
                // Appends the new connection as the root's last child. If the root has no
                // children, LastChild is null and the node goes in first. Text fields are escaped
                // so characters such as < or & keep the markup valid, while the Base64 password
                // needs no escaping. Duplicate titles are not checked.
                root.InsertAfter(xmfrag, root.LastChild); 

                // We save the document into original file.
                doc.Save(fileName);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception err)
            {
                // A missing file, a file with no root element, or any other failure is shown in
                // full, and nothing is saved.
                MessageBox.Show(string.Format("Exception: {0}", err.ToString()));
                this.DialogResult = DialogResult.Cancel;
            }
        }

        //Save edits to connection in the settings
        private void EditConnectionInXML()
        {
            string fileName = DataConnection.ConnectionFileLocation;
            // The lookup uses the title still selected in the list, so renaming in
            // textBoxConnTitle finds the old entry and replaces it under the new title.
            string title = comboBoxConnTitleSelect.Text;

            //Determine DB type
            int db;
            // Same mapping as in CreateConnectionInXML: 0 gives 1, and any other index gives 2.
            if (comboBoxDBType.SelectedIndex == 0)
                db = 1;
            else
                db = 2;

            try
            {
                //Open the XML doc containing the Connections
                XmlTextReader reader = new XmlTextReader(fileName);
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();

                XmlNode old;
                
                XmlElement rootnode = doc.DocumentElement;
                // Matches the first connection with that title. If none matches, old is null, the
                // ReplaceChild call below throws, and the catch reports it with the file
                // unchanged.
                old = rootnode.SelectSingleNode("/db/connection[title=" + XPathLiteral(title) + "]");
                
                // The whole element is rebuilt rather than patched, which keeps the child order
                // ShowDBConnectionDetails reads by position. Attributes or extra children on the
                // old element are dropped.
                XmlElement newconnection = doc.CreateElement("connection");
                newconnection.InnerXml = "<title>" + System.Security.SecurityElement.Escape(textBoxConnTitle.Text) + "</title>" +
                    "<server>" + System.Security.SecurityElement.Escape(textBoxServerName.Text) + "</server>" +
                    "<database>" + System.Security.SecurityElement.Escape(textBoxDatabaseName.Text) + "</database>" +
                    "<dbtype>" + db + "</dbtype>" +
                    "<username>" + System.Security.SecurityElement.Escape(textBoxUsername.Text) + "</username>" +
                    "<password>" + ProtectPassword(textBoxPassword.Text) + "</password>";
                
                rootnode.ReplaceChild(newconnection, old);

                // We save the document into original file.
                doc.Save(fileName);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception err)
            {
                // The exception text is shown and no save happens.
                MessageBox.Show(string.Format("Exception: {0}", err.ToString()));
                this.DialogResult = DialogResult.Cancel;
            }
        }

        //Delete a connection from the settings
        private void DeleteConnectionfromXML()
        {
            string fileName = DataConnection.ConnectionFileLocation;

            try
            {
                //Open the XML doc containing the Connections
                XmlTextReader reader = new XmlTextReader(fileName);
                reader.XmlResolver = null;
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();

                XmlNode oldconn;
                XmlElement root = doc.DocumentElement;
                // Removes the first match only. A missing match makes RemoveChild throw, and every
                // failure here produces the same corrupt-file warning.
                oldconn = root.SelectSingleNode("/db/connection[title=" + XPathLiteral(comboBoxConnTitleSelect.Text) + "]");
                root.RemoveChild(oldconn);

                // We save the document into original file.
                doc.Save(fileName);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception)
            {
                MessageBox.Show("Warning:  The XML file contains \nno more entries or has become corrupt. \nPlease try creating a new connection.");
                this.DialogResult = DialogResult.Cancel;
                // Edit and Delete stay disabled until a later Save enables them again.
                buttonDelete.Enabled = false;
                buttonEdit.Enabled = false;
            }
        }
        #endregion

        #region TestConnection
        //Test database connection details
        private void TestConnection()
        {
            // Dispatches on dbtype. For 0 or any other value nothing runs and the tested flag
            // stays as it was.
            if (dbtype == 1)
            {
                TestSQLConnection();
            } else if (dbtype == 2)
            {
                TestOracleConnection();
            }
        }

        private void TestSQLConnection()
        {
            string servername = textBoxServerName.Text;
            string dbname = textBoxDatabaseName.Text;
            string username = textBoxUsername.Text;
            string password = textBoxPassword.Text;

            // The builder's indexer quotes values containing characters such as ; or =, so user
            // text cannot split the string. SQL Server authentication is used through User ID and
            // Password.
            SqlConnectionStringBuilder Connectionstring = new SqlConnectionStringBuilder();
            Connectionstring["Data Source"] = servername;
            Connectionstring["Initial Catalog"] = dbname;
            Connectionstring["User ID"] = username;
            Connectionstring["Password"] = password;

            // Stored before opening, so a failed test still replaces the string. OK only publishes
            // it after a later successful test.
            dbconnectionstring = Connectionstring.ConnectionString;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                SqlConnection dbconnection = new SqlConnection(dbconnectionstring);
                dbconnection.Open();
                MessageBox.Show("Test Succeeded");
                // Reached only after Open returns without throwing.
                testconnection = true;
                dbconnection.Dispose();
            }
            catch (Exception err)
            {
                MessageBox.Show("Test Connection Failed \n\n" + err.Message, "Test Connection Failed", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The cursor is restored after both the success and the failure paths.
            this.Cursor = Cursors.Default;
        }

        private void TestOracleConnection()
        {
            string servername = textBoxServerName.Text;
            string username = textBoxUsername.Text;
            string password = textBoxPassword.Text;
            // Data Source takes the server box text, labelled as the service name in the Oracle
            // layout. The database name is not used.
            OracleConnectionStringBuilder Connectionstring = new OracleConnectionStringBuilder();
            Connectionstring["Data Source"] = servername;
            Connectionstring["User ID"] = username;
            Connectionstring["Password"] = password;
            
            // As with SQL, the string is replaced before the open is tried.
            dbconnectionstring = Connectionstring.ConnectionString;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                OracleConnection oracleconnection = new OracleConnection(dbconnectionstring);
                oracleconnection.Open();
                MessageBox.Show("Test Succeeded");
                testconnection = true;
                oracleconnection.Dispose();
            }
            catch (Exception err)
            {
                MessageBox.Show("Test Connection Failed!\n\nDetails: \n\n\n" + err.Message);
            }
            this.Cursor = Cursors.Default;
        }
        #endregion

        #region Windows Form Designer Components

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container along with the tooltip it owns.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds the fixed 800 by 600 layout and wires every event handler used above. The title
        /// list is a drop-down list, so its text is always a stored title or empty. Save sits where
        /// OK does and Edit Cancel where Cancel does, and the handlers toggle visibility between
        /// each pair. The edit panel and Save start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OpenDatabase));
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonCreate = new System.Windows.Forms.Button();
            this.buttonEdit = new System.Windows.Forms.Button();
            this.buttonTest = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxConnTitleSelect = new System.Windows.Forms.ComboBox();
            this.labelEditText = new System.Windows.Forms.Label();
            this.labelHeading = new System.Windows.Forms.Label();
            this.panelEditForm = new System.Windows.Forms.Panel();
            this.groupBoxDBInfo = new System.Windows.Forms.GroupBox();
            this.textBoxConnTitle = new System.Windows.Forms.TextBox();
            this.labelTitle = new System.Windows.Forms.Label();
            this.textBoxDatabaseName = new System.Windows.Forms.TextBox();
            this.labelDBName = new System.Windows.Forms.Label();
            this.comboBoxDBType = new System.Windows.Forms.ComboBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.textBoxServerName = new System.Windows.Forms.TextBox();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelPWD = new System.Windows.Forms.Label();
            this.labelUserName = new System.Windows.Forms.Label();
            this.labelDBType = new System.Windows.Forms.Label();
            this.labelDBServer = new System.Windows.Forms.Label();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonEditCancel = new System.Windows.Forms.Button();
            this.buttonManage = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.panel1.SuspendLayout();
            this.panelEditForm.SuspendLayout();
            this.groupBoxDBInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(510, 514);
            this.buttonOK.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(87, 28);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.toolTip1.SetToolTip(this.buttonOK, "Set the current connection");
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(619, 514);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(87, 28);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(46, 177);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(87, 28);
            this.buttonDelete.TabIndex = 12;
            this.buttonDelete.Text = "Delete";
            this.toolTip1.SetToolTip(this.buttonDelete, "Deletes an existing database connection");
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // buttonCreate
            // 
            this.buttonCreate.Location = new System.Drawing.Point(46, 68);
            this.buttonCreate.Name = "buttonCreate";
            this.buttonCreate.Size = new System.Drawing.Size(87, 28);
            this.buttonCreate.TabIndex = 11;
            this.buttonCreate.Text = "Create";
            this.toolTip1.SetToolTip(this.buttonCreate, "Creates a new database connection");
            this.buttonCreate.UseVisualStyleBackColor = true;
            this.buttonCreate.Click += new System.EventHandler(this.buttonCreate_Click);
            // 
            // buttonEdit
            // 
            this.buttonEdit.Location = new System.Drawing.Point(46, 124);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new System.Drawing.Size(87, 28);
            this.buttonEdit.TabIndex = 10;
            this.buttonEdit.Text = "Edit";
            this.toolTip1.SetToolTip(this.buttonEdit, "Edits an existing database connection");
            this.buttonEdit.UseVisualStyleBackColor = true;
            this.buttonEdit.Click += new System.EventHandler(this.buttonEdit_Click_1);
            // 
            // buttonTest
            // 
            this.buttonTest.Location = new System.Drawing.Point(616, 124);
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.Size = new System.Drawing.Size(87, 28);
            this.buttonTest.TabIndex = 9;
            this.buttonTest.Text = "Test ";
            this.toolTip1.SetToolTip(this.buttonTest, "Test the selected database connection");
            this.buttonTest.UseVisualStyleBackColor = true;
            this.buttonTest.Click += new System.EventHandler(this.buttonTest_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.comboBoxConnTitleSelect);
            this.panel1.Controls.Add(this.labelEditText);
            this.panel1.Controls.Add(this.labelHeading);
            this.panel1.Controls.Add(this.buttonTest);
            this.panel1.Location = new System.Drawing.Point(3, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(775, 179);
            this.panel1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(97, 127);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(105, 16);
            this.label1.TabIndex = 26;
            this.label1.Text = "Connection Title:";
            // 
            // comboBoxConnTitleSelect
            // 
            this.comboBoxConnTitleSelect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxConnTitleSelect.FormattingEnabled = true;
            this.comboBoxConnTitleSelect.Location = new System.Drawing.Point(208, 124);
            this.comboBoxConnTitleSelect.Name = "comboBoxConnTitleSelect";
            this.comboBoxConnTitleSelect.Size = new System.Drawing.Size(346, 24);
            this.comboBoxConnTitleSelect.TabIndex = 1;
            this.comboBoxConnTitleSelect.SelectedIndexChanged += new System.EventHandler(this.comboBoxConnTitleSelect_SelectedIndexChanged);
            // 
            // labelEditText
            // 
            this.labelEditText.AutoSize = true;
            this.labelEditText.Location = new System.Drawing.Point(97, 67);
            this.labelEditText.Name = "labelEditText";
            this.labelEditText.Size = new System.Drawing.Size(392, 16);
            this.labelEditText.TabIndex = 0;
            this.labelEditText.Text = "Use the form below to create, edit, or delete database connections";
            this.labelEditText.Visible = false;
            // 
            // labelHeading
            // 
            this.labelHeading.AutoSize = true;
            this.labelHeading.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHeading.Location = new System.Drawing.Point(97, 67);
            this.labelHeading.Name = "labelHeading";
            this.labelHeading.Size = new System.Drawing.Size(379, 16);
            this.labelHeading.TabIndex = 0;
            this.labelHeading.Text = "Select a connection and Click OK below or click Manage to Edit";
            // 
            // panelEditForm
            // 
            this.panelEditForm.Controls.Add(this.groupBoxDBInfo);
            this.panelEditForm.Location = new System.Drawing.Point(12, 185);
            this.panelEditForm.Name = "panelEditForm";
            this.panelEditForm.Size = new System.Drawing.Size(711, 289);
            this.panelEditForm.TabIndex = 0;
            this.panelEditForm.Visible = false;
            // 
            // groupBoxDBInfo
            // 
            this.groupBoxDBInfo.Controls.Add(this.buttonDelete);
            this.groupBoxDBInfo.Controls.Add(this.buttonCreate);
            this.groupBoxDBInfo.Controls.Add(this.textBoxConnTitle);
            this.groupBoxDBInfo.Controls.Add(this.buttonEdit);
            this.groupBoxDBInfo.Controls.Add(this.labelTitle);
            this.groupBoxDBInfo.Controls.Add(this.textBoxDatabaseName);
            this.groupBoxDBInfo.Controls.Add(this.labelDBName);
            this.groupBoxDBInfo.Controls.Add(this.comboBoxDBType);
            this.groupBoxDBInfo.Controls.Add(this.textBoxPassword);
            this.groupBoxDBInfo.Controls.Add(this.textBoxServerName);
            this.groupBoxDBInfo.Controls.Add(this.textBoxUsername);
            this.groupBoxDBInfo.Controls.Add(this.labelPWD);
            this.groupBoxDBInfo.Controls.Add(this.labelUserName);
            this.groupBoxDBInfo.Controls.Add(this.labelDBType);
            this.groupBoxDBInfo.Controls.Add(this.labelDBServer);
            this.groupBoxDBInfo.Location = new System.Drawing.Point(91, 3);
            this.groupBoxDBInfo.Name = "groupBoxDBInfo";
            this.groupBoxDBInfo.Size = new System.Drawing.Size(620, 272);
            this.groupBoxDBInfo.TabIndex = 11;
            this.groupBoxDBInfo.TabStop = false;
            this.groupBoxDBInfo.Text = "Update Database Connection Information";
            // 
            // textBoxConnTitle
            // 
            this.textBoxConnTitle.Enabled = false;
            this.textBoxConnTitle.Location = new System.Drawing.Point(328, 31);
            this.textBoxConnTitle.Name = "textBoxConnTitle";
            this.textBoxConnTitle.ReadOnly = true;
            this.textBoxConnTitle.Size = new System.Drawing.Size(270, 22);
            this.textBoxConnTitle.TabIndex = 1;
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new System.Drawing.Point(184, 31);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(105, 16);
            this.labelTitle.TabIndex = 20;
            this.labelTitle.Text = "Connection Title:";
            // 
            // textBoxDatabaseName
            // 
            this.textBoxDatabaseName.Enabled = false;
            this.textBoxDatabaseName.Location = new System.Drawing.Point(328, 107);
            this.textBoxDatabaseName.Name = "textBoxDatabaseName";
            this.textBoxDatabaseName.Size = new System.Drawing.Size(270, 22);
            this.textBoxDatabaseName.TabIndex = 3;
            // 
            // labelDBName
            // 
            this.labelDBName.AutoSize = true;
            this.labelDBName.Location = new System.Drawing.Point(184, 110);
            this.labelDBName.Name = "labelDBName";
            this.labelDBName.Size = new System.Drawing.Size(105, 16);
            this.labelDBName.TabIndex = 22;
            this.labelDBName.Text = "Database Name:";
            // 
            // comboBoxDBType
            // 
            this.comboBoxDBType.Enabled = false;
            this.comboBoxDBType.FormattingEnabled = true;
            this.comboBoxDBType.Items.AddRange(new object[] {
            "SQL",
            "Oracle"});
            this.comboBoxDBType.Location = new System.Drawing.Point(328, 151);
            this.comboBoxDBType.Name = "comboBoxDBType";
            this.comboBoxDBType.Size = new System.Drawing.Size(161, 24);
            this.comboBoxDBType.TabIndex = 3;
            this.comboBoxDBType.SelectedIndexChanged += new System.EventHandler(this.comboBoxDBType_SelectedIndexChanged);
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Enabled = false;
            this.textBoxPassword.Location = new System.Drawing.Point(328, 231);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(270, 22);
            this.textBoxPassword.TabIndex = 6;
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // textBoxServerName
            // 
            this.textBoxServerName.Enabled = false;
            this.textBoxServerName.Location = new System.Drawing.Point(328, 71);
            this.textBoxServerName.Name = "textBoxServerName";
            this.textBoxServerName.Size = new System.Drawing.Size(270, 22);
            this.textBoxServerName.TabIndex = 2;
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Enabled = false;
            this.textBoxUsername.Location = new System.Drawing.Point(328, 194);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new System.Drawing.Size(270, 22);
            this.textBoxUsername.TabIndex = 4;
            // 
            // labelPWD
            // 
            this.labelPWD.AutoSize = true;
            this.labelPWD.Location = new System.Drawing.Point(184, 234);
            this.labelPWD.Name = "labelPWD";
            this.labelPWD.Size = new System.Drawing.Size(69, 16);
            this.labelPWD.TabIndex = 25;
            this.labelPWD.Text = "Password:";
            // 
            // labelUserName
            // 
            this.labelUserName.AutoSize = true;
            this.labelUserName.Location = new System.Drawing.Point(184, 197);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.Size = new System.Drawing.Size(71, 16);
            this.labelUserName.TabIndex = 24;
            this.labelUserName.Text = "Username:";
            // 
            // labelDBType
            // 
            this.labelDBType.AutoSize = true;
            this.labelDBType.Location = new System.Drawing.Point(184, 154);
            this.labelDBType.Name = "labelDBType";
            this.labelDBType.Size = new System.Drawing.Size(99, 16);
            this.labelDBType.TabIndex = 23;
            this.labelDBType.Text = "Database Type:";
            // 
            // labelDBServer
            // 
            this.labelDBServer.AutoSize = true;
            this.labelDBServer.Location = new System.Drawing.Point(184, 71);
            this.labelDBServer.Name = "labelDBServer";
            this.labelDBServer.Size = new System.Drawing.Size(107, 16);
            this.labelDBServer.TabIndex = 21;
            this.labelDBServer.Text = "Database Server:";
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(510, 514);
            this.buttonSave.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(87, 28);
            this.buttonSave.TabIndex = 8;
            this.buttonSave.Text = "Save";
            this.toolTip1.SetToolTip(this.buttonSave, "Saves the current changes and returns to the main screen");
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Visible = false;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonEditCancel
            // 
            this.buttonEditCancel.Location = new System.Drawing.Point(619, 514);
            this.buttonEditCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonEditCancel.Name = "buttonEditCancel";
            this.buttonEditCancel.Size = new System.Drawing.Size(87, 28);
            this.buttonEditCancel.TabIndex = 7;
            this.buttonEditCancel.Text = "Cancel";
            this.toolTip1.SetToolTip(this.buttonEditCancel, "Cancels the current changes and returns to the main screen");
            this.buttonEditCancel.UseVisualStyleBackColor = true;
            this.buttonEditCancel.Visible = false;
            this.buttonEditCancel.Click += new System.EventHandler(this.buttonEditCancel_Click);
            // 
            // buttonManage
            // 
            this.buttonManage.Location = new System.Drawing.Point(103, 514);
            this.buttonManage.Name = "buttonManage";
            this.buttonManage.Size = new System.Drawing.Size(87, 28);
            this.buttonManage.TabIndex = 7;
            this.buttonManage.Text = "Manage";
            this.toolTip1.SetToolTip(this.buttonManage, "Manage Database Connections");
            this.buttonManage.UseVisualStyleBackColor = true;
            this.buttonManage.Click += new System.EventHandler(this.buttonManage_Click);
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 750;
            this.toolTip1.AutoPopDelay = 7500;
            this.toolTip1.InitialDelay = 1000;
            this.toolTip1.IsBalloon = true;
            this.toolTip1.ReshowDelay = 150;
            // 
            // OpenDatabase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 564);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panelEditForm);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonManage);
            this.Controls.Add(this.buttonEditCancel);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximumSize = new System.Drawing.Size(800, 600);
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "OpenDatabase";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Open Database";
            this.Load += new System.EventHandler(this.OpenDatabase_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelEditForm.ResumeLayout(false);
            this.groupBoxDBInfo.ResumeLayout(false);
            this.groupBoxDBInfo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
