/*
 * Runs Test and OK against a Python script that answers SQL Server logins on a loopback port, with
 * two environment variables set to the Oracle entry's service and user. The script is started once
 * per fixture and killed at the end. Each test deletes the exe config file so that
 * LastConnectionUsed can be read fresh. The checks cover success and failure messages and what OK
 * stores in DataConnection and in the config.
 */
using System;
using System.Configuration;
using System.Data.OracleClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace OpenDBTool.Tests
{
    /// <summary>
    /// Test and OK against the stand-ins in stubs/: the SQL Server one that this fixture starts on a
    /// free loopback port, and the Oracle client library found through LD_LIBRARY_PATH.
    /// </summary>
    [TestFixture]
    public class TestConnectionTests : FormTest
    {
        Process sqlServer;
        string server;
        string connections;

        [TestFixtureSetUp]
        public void StartStandIns()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped so the
            // script can bind that same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = "127.0.0.1," + port;
            connections = string.Format(SampleConnections, server);

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../stubs/tds_server.py");
            // The arguments are the port and the login, password and database of the Local SQL
            // sample entry.
            sqlServer = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " sa Secret1 Northwind")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // This blocks until the script prints its first line, so no test connects before it
            // listens.
            sqlServer.StandardOutput.ReadLine();    // "listening on ..."

            Environment.SetEnvironmentVariable("ORACLE_STUB_SERVICE", "ORCL");
            Environment.SetEnvironmentVariable("ORACLE_STUB_USER", "scott");
        }

        [TestFixtureTearDown]
        public void StopStandIns()
        {
            sqlServer.Kill();
        }

        [SetUp]
        public void DeleteTheConfigFile()
        {
            // Removing the config file makes LastConnectionUsed start absent; File.Delete does
            // nothing if the file is missing.
            File.Delete(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath);
        }

        static string LastConnectionUsed()
        {
            // The configuration is reopened on each call, so the value the form wrote is read from
            // disk.
            KeyValueConfigurationElement setting = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                .AppSettings.Settings["LastConnectionUsed"];
            return setting == null ? null : setting.Value;
        }

        [Test]
        public void TestSql_SucceedsWithTheRightLogin_AndGivesTheServerMessageWithAWrongPassword_AlsoAfterTheTypeIsChangedToSql()
        {
            // Each Open shows a new form, and Messages gathers the boxes of all of them, so later
            // results land at index 1 and 2.
            Click(Open(connections), "buttonTest");
            Assert.AreEqual(new[] { "Test Succeeded" }, Messages);

            Click(Open(connections.Replace("Secret1", "wrong")), "buttonTest");
            StringAssert.StartsWith("Test Connection Failed \n\n", Messages[1]);
            StringAssert.Contains("Login failed for user 'sa'.", Messages[1]);

            OpenDatabase form = Open(connections);
            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 1;
            Click(form, "buttonManage");
            Click(form, "buttonEdit");
            // The Oracle entry is turned into a SQL one only on screen, so the test uses the typed
            // fields rather than the stored ones.
            Find<ComboBox>(form, "comboBoxDBType").SelectedIndex = 0;
            Find<TextBox>(form, "textBoxServerName").Text = server;
            Find<TextBox>(form, "textBoxDatabaseName").Text = "Northwind";
            Find<TextBox>(form, "textBoxUsername").Text = "sa";
            Find<TextBox>(form, "textBoxPassword").Text = "Secret1";
            Click(form, "buttonTest");
            Assert.AreEqual("Test Succeeded", Messages[2]);
        }

        [Test]
        public void TestOracle_SucceedsForItsService_AndGivesOra12154ForAnUnknownOne()
        {
            OpenDatabase form = Open(connections);
            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 1;
            Click(form, "buttonTest");
            // Mono's own defect: the finalizer of OracleConnection's pool manager would crash the run at exit.
            GC.SuppressFinalize(typeof(OracleConnection).GetField("pools", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            Assert.AreEqual(new[] { "Test Succeeded" }, Messages);

            // Replace changes only the Oracle service name, as ORCL occurs nowhere else in the
            // sample.
            form = Open(connections.Replace("ORCL", "NOWHERE"));
            Find<ComboBox>(form, "comboBoxConnTitleSelect").SelectedIndex = 1;
            Click(form, "buttonTest");
            StringAssert.StartsWith("Test Connection Failed!", Messages[1]);
            StringAssert.Contains("ORA-12154", Messages[1]);
        }

        [Test]
        public void OK_TestsAnUntestedConnection_ThenSetsItAndRecordsItsTitle()
        {
            OpenDatabase form = Open(connections);
            Click(form, "buttonOK");

            Assert.AreEqual(new[] { "Test Succeeded" }, Messages);
            Assert.IsTrue(DataConnection.DBConnectionSet);
            Assert.AreEqual("Local SQL", DataConnection.GlobalConnectionTitle);
            // Built from the Local SQL entry's server, database, user and password as written in
            // the file.
            Assert.AreEqual("Data Source=" + server + ";Initial Catalog=Northwind;User ID=sa;Password=Secret1", DataConnection.GlobalDBConnection);
            Assert.AreEqual(1, DataConnection.DBType);
            Assert.AreEqual("Local SQL", LastConnectionUsed());
            Assert.IsTrue(form.IsDisposed);
        }

        [Test]
        public void OK_WhenTheTestFails_SetsAndRecordsNothing()
        {
            OpenDatabase form = Open(connections.Replace("Secret1", "wrong"));
            Click(form, "buttonOK");

            // Single also proves that only one message was shown, the failure, with no success
            // message after it.
            StringAssert.Contains("Login failed", Messages.Single());
            Assert.IsFalse(DataConnection.DBConnectionSet);
            // This is still the single space set in the base SetUp.
            Assert.AreEqual(" ", DataConnection.GlobalDBConnection);
            Assert.IsNull(LastConnectionUsed());
            Assert.IsTrue(form.IsDisposed);
        }
    }
}
