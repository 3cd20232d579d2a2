/*
 * Queues the statements that create a SQL Server database with a fixed collation, a compatibility
 * level and a set of database options, and runs them on the master database. The caller calls
 * BeforeExecute first. It reports whether the database already exists; if it doesn't, it reads the
 * server version, stores a compatibility level in GlobalData and replaces the queued level
 * statement. Execute then runs the whole queue through the base class.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;

using GalreVo.Tools;
using GalreVo.Migration;

namespace GalreVo.Work
{
	class SqlServerCommandCreateDatabase : SqlServerCommand
	{
		// PROPERTIES ===========================================================================================
		private string DatabaseName { get; set; }
		
		// CONSTRUCTORS =========================================================================================
		public SqlServerCommandCreateDatabase( string databaseName )
		{
			DatabaseName = databaseName;

			// Index 0 must stay the CREATE DATABASE and index 1 the compatibility level, because
			// BeforeExecute overwrites _commands[1]. Adding a command before them would make it
			// replace the wrong entry.
			_commands.Add( new SqlServerCommandItem( false, String.Format( "CREATE DATABASE [{0}] COLLATE SQL_Latin1_General_CP1_CI_AS", databaseName ) ) );
			// The level here is whatever a previous call left behind. BeforeExecute replaces this
			// line once it has read the server version.
			_commands.Add( CompatibilityLevelCommand() );
			// Disables full-text indexing for the new database, but only when full-text search is
			// installed on the server.
			_commands.Add( new SqlServerCommandItem( false, String.Format( "IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')) BEGIN EXEC [{0}].[dbo].[sp_fulltext_database] @action = 'disable' END", databaseName ) ) );

			// The options are applied one statement at a time after the database has been created.
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ANSI_NULLS OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ANSI_PADDING OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ARITHABORT OFF",databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET AUTO_CLOSE OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET AUTO_CREATE_STATISTICS ON", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET AUTO_SHRINK OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ENABLE_BROKER", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET TRUSTWORTHY OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET  READ_WRITE", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET RECOVERY FULL", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET  MULTI_USER", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM", databaseName ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER DATABASE [{0}] SET DB_CHAINING OFF", databaseName ) ) );
		}

		// METHODS ==============================================================================================
		public bool BeforeExecute( out bool bContinue, out string error )
		{
			// The query returns 1 or 0 from master depending on whether the name is taken.
			// bContinue is true only when the query worked and the database is absent. For an
			// existing database the method returns true with bContinue false, so nothing is
			// created.
			string query = String.Format( "IF DB_ID (N'{0}') IS NOT NULL BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END", DatabaseName );
			bool bExists = false;
			bool bSuccessed = SqlServer_GetBool( GlobalData.SqlServer_MasterDatabaseName, query, out bExists, out error );
			bContinue = ( bSuccessed && !bExists );

			if ( bContinue )
			{
				query = "SELECT SERVERPROPERTY('ProductVersion')";
				string version = String.Empty;
				bSuccessed = SqlServer_GetString( GlobalData.SqlServer_MasterDatabaseName, query, out version, out error );

				if ( bSuccessed )
				{
					// The major version is the text before the first dot. A ProductVersion
					// starting 9. gives level 90, 8. gives 80, and any other value gives 100,
					// including a version without a dot, which leaves ver at 0.
					int posVer = version.IndexOf( '.' );
					int ver = 0;

					if ( posVer > -1 )
					{
						ver = Tool.ObToInt32( version.Substring( 0, posVer ) );
					}

					if ( ver == 8 )
					{
						GlobalData.SqlServer_Compatibility_Level = 80;
					}
					else if ( ver == 9 )
					{
						GlobalData.SqlServer_Compatibility_Level = 90;
					}
					else
					{
						GlobalData.SqlServer_Compatibility_Level = 100;
					}

					_commands[1] = CompatibilityLevelCommand();
				}
			}

			// If the version query fails, false is returned and the earlier level stays in the
			// queue.
			return bSuccessed;
		}

		public bool Execute( out string error )
		{
			// Runs on master, since the target database doesn't exist yet when CREATE DATABASE is
			// sent.
			return SqlServer_ExecuteCommandsOnMasterDatabase( out error );
		}

		private SqlServerCommandItem CompatibilityLevelCommand( )
		{
			// Reads GlobalData.SqlServer_Compatibility_Level at the moment it is called, so the
			// level depends on when it runs.
			return new SqlServerCommandItem( false, String.Format( "EXEC dbo.sp_dbcmptlevel @dbname=N'{0}', @new_cmptlevel={1}", DatabaseName, GlobalData.SqlServer_Compatibility_Level ) );
		}
	}
}
