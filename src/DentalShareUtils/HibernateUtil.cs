using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Data.Sqlite;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;

namespace DentalShareUtils
{
    /// <summary>
    /// The program's database: one SQLite file in the data folder, mapped by the embedded
    /// *.hbm.xml files of the given assembly; missing tables are made at start.
    /// </summary>
    public static class HibernateUtil
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const String DatabaseFileName = "DentalShareService.db";

        private static ISessionFactory _sessionFactory;

        /// <summary>
        /// SQLite takes one writer at a time; the DAOs work one after the other.
        /// </summary>
        internal static readonly object SyncRoot = new object();

        public static void Init(Assembly assembly, String dir)
        {
            String dbFile = Path.Combine(dir, DatabaseFileName);
            Configuration cfg = new Configuration();
            cfg.SetProperty(NHibernate.Cfg.Environment.Dialect, typeof(SQLiteDialect).AssemblyQualifiedName);
            cfg.SetProperty(NHibernate.Cfg.Environment.ConnectionDriver, typeof(SqliteDriver).AssemblyQualifiedName);
            cfg.SetProperty(NHibernate.Cfg.Environment.ConnectionString, "Data Source=" + dbFile);
            cfg.SetProperty(NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "none");
            cfg.AddAssembly(assembly);
            // Microsoft.Data.Sqlite has no schema metadata for NHibernate's SchemaUpdate: tables
            // that are missing are made here.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                foreach (String sql in cfg.GenerateSchemaCreationScript(new SQLiteDialect()))
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql.Replace("create table ", "create table if not exists ");
                        command.ExecuteNonQuery();
                    }
                }
            }
            _sessionFactory = cfg.BuildSessionFactory();
            log.Info("Database " + dbFile + " opened");
        }

        public static ISession OpenSession()
        {
            if (_sessionFactory == null)
                throw new InvalidOperationException("HibernateUtil.Init was not called");
            return _sessionFactory.OpenSession();
        }

        /// <summary>
        /// NHibernate driver for Microsoft.Data.Sqlite.
        /// </summary>
        public class SqliteDriver : DriverBase
        {
            public override DbConnection CreateConnection()
            {
                return new SqliteConnection();
            }

            public override DbCommand CreateCommand()
            {
                return new SqliteCommand();
            }

            public override bool UseNamedPrefixInSql => true;

            public override bool UseNamedPrefixInParameter => true;

            public override String NamedPrefix => "@";

            public override bool SupportsMultipleOpenReaders => false;
        }
    }
}
