/*
 * Exercises the managing side of the OpenDatabase form on the two-entry sample file: the start
 * view, picking an entry, and creating, editing, deleting and retyping connections. Each test
 * checks both the rewritten file, through Saved, and the title list in the combo box. No server is
 * contacted, so the address is only text. Every test starts from the form opened in OpenSample,
 * and the base class answers each message box with the current Answer.
 */
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace OpenDBTool.Tests
{
    [TestFixture]
    public class ManageConnectionsTests : FormTest
    {
        OpenDatabase form;

        [SetUp]
        public void OpenSample()
        {
            // NUnit runs the base SetUp first, so the folder and ConnectionFileLocation already
            // exist when the file is written here.
            form = Open(string.Format(SampleConnections, "127.0.0.1,1433"));
        }

        string[] ListedTitles()
        {
            // Cast<string> assumes the form adds plain title strings to the combo box; the array
            // keeps their display order.
            return Find<ComboBox>(form, "comboBoxConnTitleSelect").Items.Cast<string>().ToArray();
        }

        string[] SavedTitles()
        {
            return Saved().SelectNodes("/db/connection/title").Cast<System.Xml.XmlNode>().Select(n => n.InnerText).ToArray();
        }

        string Text(string name)
        {
            return Find<Control>(form, name).Text;
        }

        void Type(string name, string text)
        {
            Find<Control>(form, name).Text = text;
        }

        [Test]
        public void Start_ListsTheTitlesAndShowsTheFirstConnection()
        {
            Assert.AreEqual("Open Database", form.Text);
            Assert.AreEqual(new[] { "Local SQL", "Prod Oracle" }, ListedTitles());
            Assert.AreEqual("Local SQL", Text("comboBoxConnTitleSelect"));
            Assert.AreEqual("127.0.0.1,1433", Text("textBoxServerName"));
            Assert.AreEqual("Northwind", Text("textBoxDatabaseName"));
            Assert.IsEmpty(Messages);
        }

        [Test]
        public void Start_WithNoConnection_SaysSoAndDisablesEditAndDelete()
        {
            // The form from OpenSample is disposed first, so only the new one, built on an empty
            // db element, stays open.
            form.Dispose();
            form = Open("<db>\n</db>\n");

            // The notice comes during Open itself and is answered by the timer with OK.
            Assert.AreEqual(new[] { "No connection titles exist.  Please create a new connection." }, Messages);
            Assert.IsFalse(Find<Button>(form, "buttonEdit").Enabled);
            Assert.IsFalse(Find<Button>(form, "buttonDelete").Enabled);
        }

        [Test]
        public void Choose_FillsTheDetails_AnOracleConnectionWithServiceNameAndNoDatabase()
        {
            Click(form, "buttonManage");
            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 1;

            Assert.AreEqual("Service Name:", Text("labelDBServer"));
            Assert.AreEqual("ORCL", Text("textBoxServerName"));
            // Trim is needed because the stored database of the Oracle entry is a single space.
            Assert.AreEqual("", Text("textBoxDatabaseName").Trim());
            Assert.IsFalse(Find<TextBox>(form, "textBoxDatabaseName").Enabled);
            Assert.AreEqual("Oracle", Text("comboBoxDBType"));
            Assert.AreEqual("scott", Text("textBoxUsername"));
            Assert.AreEqual("tiger", Text("textBoxPassword"));

            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 0;

            Assert.AreEqual("Database Server:", Text("labelDBServer"));
            Assert.AreEqual("Northwind", Text("textBoxDatabaseName"));
            Assert.AreEqual("SQL", Text("comboBoxDBType"));
        }

        [Test]
        public void Create_AddsTheConnectionToTheFileAndTheList_WithThePasswordEncrypted()
        {
            Click(form, "buttonManage");
            Click(form, "buttonCreate");
            // The ampersand has to be escaped in the XML and read back as the same title.
            Type("textBoxConnTitle", "Reports & Sales");
            Type("textBoxServerName", "db2");
            Type("textBoxDatabaseName", "Sales");
            Type("textBoxUsername", "report");
            Type("textBoxPassword", "pw");
            Click(form, "buttonSave");

            Assert.AreEqual(new[] { "Local SQL", "Prod Oracle", "Reports & Sales" }, SavedTitles());
            // Positions 2 to 5 of the third connection are server, database, dbtype and username
            // in the file's element order. dbtype is 1, the value the SQL entry also has, because
            // the type combo is not changed.
            Assert.AreEqual("db2|Sales|1|report", string.Join("|", Saved().SelectNodes("/db/connection[3]/*[position() > 1 and position() < 6]")
                .Cast<System.Xml.XmlNode>().Select(n => n.InnerText)));
            // This only checks that the stored password is not the typed text; index 2 below shows
            // that the form reads it back as pw.
            Assert.AreNotEqual("pw", Saved().SelectSingleNode("/db/connection[3]/password").InnerText);
            Assert.AreEqual(SavedTitles(), ListedTitles());
            Assert.AreEqual("Open Database", form.Text);

            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 2;
            Assert.AreEqual("pw", Text("textBoxPassword"));
        }

        [Test]
        public void Edit_ReplacesTheConnectionInPlace_TitleToo()
        {
            Click(form, "buttonManage");
            // Edit works on the entry selected at start, the first one, so connection[1] is the
            // one rewritten.
            Click(form, "buttonEdit");
            Type("textBoxConnTitle", "Local SQL 2");
            Type("textBoxUsername", "app");
            Click(form, "buttonSave");

            Assert.AreEqual(new[] { "Local SQL 2", "Prod Oracle" }, SavedTitles());
            Assert.AreEqual("app", Saved().SelectSingleNode("/db/connection[1]/username").InnerText);
            // Fields left alone keep their values, and the entry stays first rather than being
            // appended.
            Assert.AreEqual("Northwind", Saved().SelectSingleNode("/db/connection[1]/database").InnerText);
            Assert.AreEqual("1", Saved().SelectSingleNode("/db/connection[1]/dbtype").InnerText);
            Assert.AreEqual(SavedTitles(), ListedTitles());
        }

        [Test]
        public void Delete_RemovesTheConnectionAfterYes_AndKeepsItAfterNo()
        {
            Click(form, "buttonManage");
            // The timer clicks No on the confirmation, so the file must be unchanged.
            Answer = "No";
            Click(form, "buttonDelete");

            // Only the first confirmation is checked here; the second delete adds another message.
            Assert.AreEqual(new[] { "Are you sure you want to delete this connection?" }, Messages);
            Assert.AreEqual(new[] { "Local SQL", "Prod Oracle" }, SavedTitles());

            Answer = "Yes";
            Click(form, "buttonDelete");

            Assert.AreEqual(new[] { "Prod Oracle" }, SavedTitles());
            Assert.AreEqual(new[] { "Prod Oracle" }, ListedTitles());
        }

        [Test]
        public void DatabaseType_OracleBlanksTheDatabase_SqlRestoresIt_AndSaveStoresTheType()
        {
            Click(form, "buttonManage");
            Click(form, "buttonCreate");
            Type("textBoxConnTitle", "Warehouse");
            Type("textBoxDatabaseName", "Stock");
            ComboBox type = Find<ComboBox>(form, "comboBoxDBType");

            // Index 1 is Oracle, so the database box is blanked and disabled.
            type.SelectedIndex = 1;
            Assert.AreEqual("Service Name:", Text("labelDBServer"));
            Assert.AreEqual("", Text("textBoxDatabaseName").Trim());
            Assert.IsFalse(Find<TextBox>(form, "textBoxDatabaseName").Enabled);

            type.SelectedIndex = 0;
            Assert.AreEqual("Database Server:", Text("labelDBServer"));
            // Stock comes back on SQL, so the form keeps the typed database while Oracle is
            // chosen.
            Assert.AreEqual("Stock", Text("textBoxDatabaseName"));
            Assert.IsTrue(Find<TextBox>(form, "textBoxDatabaseName").Enabled);

            type.SelectedIndex = 1;
            Click(form, "buttonSave");
            // The XPath picks the new entry by its title; 2 is the stored type for Oracle.
            Assert.AreEqual("2", Saved().SelectSingleNode("/db/connection[title='Warehouse']/dbtype").InnerText);
        }

        [Test]
        public void Cancel_UnderManageGoesBackWithoutSaving_AndCancelClosesTheWindow()
        {
            string before = Saved().OuterXml;
            Click(form, "buttonManage");
            Click(form, "buttonEdit");
            Type("textBoxConnTitle", "Changed");
            Click(form, "buttonEditCancel");

            // buttonEditCancel leaves manage mode: the main buttons return and the edit panel
            // hides.
            Assert.AreEqual("Open Database", form.Text);
            Assert.IsTrue(Find<Button>(form, "buttonOK").Visible);
            Assert.IsFalse(Find<Panel>(form, "panelEditForm").Visible);

            Click(form, "buttonCancel");

            // buttonCancel disposes the form, leaves the file's XML unchanged and sets no
            // connection.
            Assert.IsTrue(form.IsDisposed);
            Assert.AreEqual(before, Saved().OuterXml);
            Assert.IsFalse(DataConnection.DBConnectionSet);
        }
    }
}
