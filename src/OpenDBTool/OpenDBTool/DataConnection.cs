using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;

namespace OpenDBTool
{
    public static class DataConnection
    {
        /// <summary>
        /// A relative path, resolved against the current working directory rather than the
        /// executable's folder.
        /// </summary>
        private static string connectionfilelocation = "./DBConnect.xml";
        /// <summary>
        /// Starts as a single space, not empty, so an IsNullOrEmpty check cannot tell that nothing
        /// was chosen. Use DBConnectionSet for that.
        /// </summary>
        private static string globaldbconnection = " ";
        private static string globalconnectiontitle = " ";
        /// <summary>
        /// Stays 0 until a connection is chosen.
        /// </summary>
        private static int dbtype;
        private static bool dbconnectionset = false;

        /// <summary>
        /// Stores the location of the XML file holding the database connection strings.
        /// </summary>
        public static string ConnectionFileLocation
        {
            get { return connectionfilelocation; }
            set { connectionfilelocation = value; }
        }

        /// <summary>
        /// Stores the Database Connection String as selected from the ConnectionManager window.
        /// </summary>
        public static string GlobalDBConnection
        {
            get { return globaldbconnection; }
            set { globaldbconnection = value; }
        }

        /// <summary>
        /// Stores the DB type as selected in the ConnectionManager window, this is used by all Oracle, MSQL and MySQL classes to make calls 
        /// to their respectable versions of the method.
        /// </summary>
        public static int DBType
        {
            get { return dbtype; }
            set { dbtype = value; }
        }

        /// <summary>
        /// Stores the Ful Title of the Connection selected from the ConnectionManager window. Use this for displaying to the user some DB info.
        /// </summary>
        public static string GlobalConnectionTitle
        {
            get { return globalconnectiontitle; }
            set { globalconnectiontitle = value; }
        }

        /// <summary>
        /// Flag to check if the DB Connection has been selected or not. Inner methods call this flag to check if it's time to open the 
        /// ConnectionManager to select/change the active DB.
        /// </summary>
        public static bool DBConnectionSet
        {
            get { return dbconnectionset; }
            set { dbconnectionset = value; }
        }


        /// <summary>
        /// Writes the Last used user DB connection to the app.config on shut down.
        /// </summary>
        public static void UpdateAppConfigSettings()
        {
            // None opens the application's own config file, not a per-user one.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Remove comes before Add because adding a key that already exists appends the new
            // value to the old one, comma-separated. Removing a missing key does nothing, so the
            // first run works too.
            config.AppSettings.Settings.Remove("LastConnectionUsed");
            config.AppSettings.Settings.Add("LastConnectionUsed", DataConnection.GlobalConnectionTitle);
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, later ConfigurationManager.AppSettings reads in this process
            // return the cached value rather than the one just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }

    
}
