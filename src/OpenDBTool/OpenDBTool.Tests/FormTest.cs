/*
 * Base for the NUnit fixtures: each test gets a fresh temporary folder holding the connection
 * file, reset DataConnection globals, and a Windows Forms timer. The timer closes every message
 * box with the button whose text is Answer and logs the box's text in Messages. Subclasses call
 * Open to write the file and show the form, drive controls through Find and Click, and read the
 * file back with Saved. TearDown stops the timer before it disposes the forms and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using NUnit.Framework;

namespace OpenDBTool.Tests
{
    /// <summary>
    /// Drives the real OpenDatabase form as a user does, on a DBConnect.xml of its own, and answers
    /// the message boxes it shows (under Mono each is a MessageBox+MessageBoxForm).
    /// </summary>
    public abstract class FormTest
    {
        /// <summary>
        /// {0} is filled by string.Format with the SQL server address; the Oracle entry's database
        /// is a single space.
        /// </summary>
        protected const string SampleConnections = "<db>" +
            "<connection><title>Local SQL</title><server>{0}</server><database>Northwind</database>" +
            "<dbtype>1</dbtype><username>sa</username><password>Secret1</password></connection>" +
            "<connection><title>Prod Oracle</title><server>ORCL</server><database> </database>" +
            "<dbtype>2</dbtype><username>scott</username><password>tiger</password></connection>" +
            "</db>";

        protected List<string> Messages;
        protected string Answer;
        string folder;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
        /// of a shown message box and can answer it.
        /// </summary>
        Timer answering;

        [SetUp]
        public void StartAnswering()
        {
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Each test gets its own folder, so no test sees a file written by another.
            DataConnection.ConnectionFileLocation = Path.Combine(folder, "DBConnect.xml");
            DataConnection.DBConnectionSet = false;
            DataConnection.GlobalConnectionTitle = " ";
            DataConnection.GlobalDBConnection = " ";
            DataConnection.DBType = 0;

            Messages = new List<string>();
            Answer = "OK";
            answering = new Timer { Interval = 50 };
            answering.Tick += delegate
            {
                // ToList takes a snapshot of the forms, because clicking a button closes the box
                // and changes OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList().Where(f => f.GetType().Name == "MessageBoxForm"))
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Controls.OfType<Button>().First(b => b.Text == Answer).PerformClick();
                }
            };
            answering.Start();
        }

        [TearDown]
        public void CloseForms()
        {
            answering.Dispose();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Directory.Delete(folder, true);
        }

        protected OpenDatabase Open(string connections)
        {
            File.WriteAllText(DataConnection.ConnectionFileLocation, connections);
            OpenDatabase form = new OpenDatabase();
            form.Show();
            return form;
        }

        protected static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        protected static void Click(Form form, string name)
        {
            Find<Button>(form, name).PerformClick();
        }

        protected static XmlDocument Saved()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(DataConnection.ConnectionFileLocation);
            return doc;
        }
    }
}
