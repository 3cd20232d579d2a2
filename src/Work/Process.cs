/*
 * Migrates data one way from Access files into SQL Server and reports progress and errors through
 * events. Do first creates four SQL Server databases, each with its login. It then copies each
 * configured Access database, or each dated file of a daily set, one table at a time. Finally it
 * rewrites the SOURCES and TABLES rows of the Access configuration database so they point at the
 * new databases. The target for each database is held in shared fields that must be set before the
 * parameterless MigrateAccessDatabase runs, and the Migrate overloads read those fields. Three
 * counter triples (database, table, row) feed CalculatePercentage to produce the progress values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;

using GalreVo.Tools;
using GalreVo.Migration;

namespace GalreVo.Work
{
	internal class Process
	{
		// DELEGATES ============================================================================================
		public delegate void MainInfo( string info );
		/// <summary>
		/// sourceName receives the Access database's Name and databaseName only the file name of
		/// its path; progressValue is a percentage from 0 to 100.
		/// </summary>
		public delegate void DatabaseInfo( string sourceName, string databaseName, int progressValue );
		public delegate void TableInfo( string tableName, int progressValue );
		public delegate void DataInfo( int progressValue );
		public delegate void Error( string error );
		
		// EVENTS ===============================================================================================
		public event MainInfo OnMainInfo;
		public event DatabaseInfo OnDatabaseInfo;
		public event TableInfo OnTableInfo;
		public event DataInfo OnDataInfo;
		public event Error OnError;

		// FIELDS ===============================================================================================
		private int _databaseCount = 0;
		/// <summary>
		/// _databaseCount is summed from every AccessDatabase.DatabaseCount before migration starts
		/// and is not reset in this class. _databaseCurrent rises by one each time a database or
		/// daily file is finished.
		/// </summary>
		private int _databaseCurrent = 0;
		private int _databaseProgress = 0;
		
		/// <summary>
		/// The table counters are rebuilt for each Access database that is opened: they are set to
		/// zero, then _tableCount becomes the number of tables flagged IsMigrating.
		/// </summary>
		private int _tableCount = 0;
		private int _tableCurrent = 0;
		private int _tableProgress = 0;

		/// <summary>
		/// The row counters are reset for each table. _dataCount takes the Access table's record
		/// count and _dataCurrent moves with each record event from SqlServerCommandTable.
		/// </summary>
		private int _dataCount = 0;
		private int _dataCurrent = 0;
		private int _dataProgress = 0;

		/// <summary>
		/// These fields hold the current migration target. MigrateAccessDatabase(AccessDatabase) or
		/// the daily loop writes them, and the parameterless MigrateAccessDatabase and the Migrate
		/// overloads read them. An empty _dailyTableNameSqlServer means each Access table keeps its
		/// own name in SQL Server.
		/// </summary>
		private AccessDatabase _currentAccessDatabase = null;
		private string _connectionStringSqlServer = String.Empty;
		private string _dailyTableNameSqlServer = String.Empty;
		private string _databaseNameSqlServer = String.Empty;
		// METHODS ==============================================================================================
		public bool Do( )
		{
			// The && chain stops at the first failure. If the DATA database can't be created, for
			// example, LOGGING, ACCUME and the whole Access migration are skipped.
			bool bOk = ( CreateSqlServerDatabase( SqlDatabaseType.DB_SOLNOVAN_AUDIT.ToString() ) &&
									 CreateSqlServerDatabase( SqlDatabaseType.DB_SOLNOVAN_DATA.ToString() ) &&
									 CreateSqlServerDatabase( SqlDatabaseType.DB_SOLNOVAN_LOGGING.ToString() ) &&
									 CreateSqlServerDatabase( SqlDatabaseType.DB_SOLNOVAN_ACCUME.ToString() ) &&
									 MigrateAccessDatabases() );
			if ( bOk )
			{
				if ( OnMainInfo != null )
				{
					OnMainInfo( "Completing the migration, please wait..." );
				}
			}

			// The configuration database is rewritten only after every creation and migration step
			// has succeeded; the done message below is sent in either case.
			bool bSucessed = ( bOk && UpdateConfigDatabase() );

			if ( OnMainInfo != null )
			{
				OnMainInfo( "The migration is done..." );
			}

			return bSucessed;
		}

		/// <summary>
		/// This returns true when the database already exists. In that case BeforeExecute gives
		/// bContinue false, creation is skipped, and the login is still set up on the existing
		/// database.
		/// </summary>
		private bool CreateSqlServerDatabase( string databaseName )
		{
			if ( OnMainInfo != null )
			{
				OnMainInfo( String.Format( "Create Sql Server {0} database...", databaseName ) );
			}

			SqlServerCommandCreateDatabase sqlDatabase = new SqlServerCommandCreateDatabase( databaseName );
			bool bContinue = false;
			string error = String.Empty;
			string info = String.Empty;
			bool bSuccessed = sqlDatabase.BeforeExecute( out bContinue, out error );

			if ( bSuccessed && bContinue )
			{
				bSuccessed = sqlDatabase.Execute( out error );
			}

			sqlDatabase = null;

			if ( !bSuccessed )
			{
				info = String.Format( "Can't create Sql Server {0} database{1}{2}", databaseName, Environment.NewLine, error );

				if ( OnError != null )
				{
					OnError( info );
				}

				return false;
			}

			// The login step runs only once the database is known to exist, because its commands
			// start with USE on that database.
			SqlServerCommandCreateSolnovanLogin sqlLogin = new SqlServerCommandCreateSolnovanLogin( databaseName );
			bSuccessed = sqlLogin.Execute( out error );

			if ( !bSuccessed )
			{
				info = String.Format( "Can't create Solnovan login on Sql Server {0} database{1}{2}", databaseName, Environment.NewLine, error );

				if ( OnError != null )
				{
					OnError( info );
				}
			}

			return bSuccessed;
		}

		private bool MigrateAccessDatabases( )
		{
			if ( OnMainInfo != null )
			{
				OnMainInfo( "The migration is running, please wait..." );
			}

			// A null or empty list means there is nothing to do and counts as success, so Do goes
			// on to update the configuration.
			List<AccessDatabase> databases = GlobalData.GetMigrationAccessDatabases();

			if ( databases == null || databases.Count < 1 )
			{
				return true;
			}

			foreach ( AccessDatabase database in databases )
			{
				// The counts are summed before any work starts, so the database percentage has its
				// full denominator from the first event.
				_databaseCount += database.DatabaseCount;
			}

			bool bSucessed = true;

			foreach ( AccessDatabase database in databases )
			{
				// A daily set is expanded into one file per date; anything else is migrated as a
				// single database. A failure is recorded, but the loop still moves on to the next
				// database.
				AccessDailyDatabase daily = database as AccessDailyDatabase;
				
				if ( ( daily != null && !MigrateDailyAccessDatabases( daily ) ) ||
				     ( daily == null && !MigrateAccessDatabase( database ) ) )
				{
					bSucessed = false;
				}
			}

			return bSucessed;
		}

		/// <summary>
		/// Only progress is written; count and current are passed by ref but left unchanged.
		/// Integer division truncates, so 2 of 3 gives 66, and a zero or negative count gives 0
		/// instead of a division by zero.
		/// </summary>
		private void CalculatePercentage( ref int count, ref int current, ref int progress )
		{
			if ( count < 1 )
			{
				progress = 0;
				return;
			}

			if ( current >= count )
			{
				progress = 100;
				return;
			}

			progress = ( current * 100 / count );
		}

		/// <summary>
		/// With bIncrease false, the current item is reported without advancing, as happens when
		/// work on a database starts; true marks the item finished.
		/// </summary>
		private void UpdateDatabaseInfo( string databaseName, string databasePath, bool bIncrease )
		{
			if ( bIncrease )
			{
				_databaseCurrent++;
			}

			CalculatePercentage( ref _databaseCount, ref _databaseCurrent, ref _databaseProgress );

			// Only the file name of the path is reported, not its folder.
			string name = Path.GetFileName( databasePath );

			if ( OnDatabaseInfo != null )
			{
				OnDatabaseInfo( databaseName, name, _databaseProgress );
			}
		}

		private void UpdateTableInfo( string tableName, bool bIncrease )
		{
			if ( bIncrease )
			{
				_tableCurrent++;
			}

			CalculatePercentage( ref _tableCount, ref _tableCurrent, ref _tableProgress );

			if ( OnTableInfo != null )
			{
				OnTableInfo( tableName, _tableProgress );
			}
		}

		private void UpdateDataInfo( bool bIncrease )
		{
			if ( bIncrease )
			{
				_dataCurrent++;
			}

			CalculatePercentage( ref _dataCount, ref _dataCurrent, ref _dataProgress );

			if ( OnDataInfo != null )
			{
				OnDataInfo( _dataProgress );
			}
		}

		private bool MigrateAccessDatabase( AccessDatabase database )
		{
			// init sqlserver connection string
			_currentAccessDatabase = database;
			// The target connection comes from the database's own SqlDatabaseType, whereas daily
			// files go to their parent type.
			_connectionStringSqlServer = GlobalData.SqlServer_ConnectionString( database.SqlDatabaseType.ToString() );
			_dailyTableNameSqlServer = String.Empty;
			_databaseNameSqlServer = database.SqlDatabaseType.ToString();
			return MigrateAccessDatabase();
		}

		private void ResetTableInfo( )
		{
			_tableCount = 0;
			_tableCurrent = 0;
			_tableProgress = 0;
			// Sends an empty table name and 0 so that listeners clear the previous table's
			// progress.
			UpdateTableInfo( String.Empty, false );
		}


		private void ResetDataInfo( )
		{
			_dataCount = 0;
			_dataCurrent = 0;
			_dataProgress = 0;
			UpdateDataInfo( false );
		}

		private bool MigrateDailyAccessDatabases( AccessDailyDatabase daily )
		{
			DateTime dt = daily.DtFrom;
			bool bSucessed = true;
			ResetTableInfo();
			ResetDataInfo();

			// Walks every calendar day from DtFrom to DtTo inclusive, comparing only the date
			// part. If DtFrom is after DtTo, nothing runs and true is returned.
			while ( dt.Date <= daily.DtTo.Date )
			{
				string databasePath = daily.GetAccessDataBasePath( dt );
				UpdateDatabaseInfo( daily.Name, databasePath, false );
				ResetTableInfo();
				ResetDataInfo();

				// A missing file for a day is not an error: the day is counted as done and
				// skipped.
				if ( !File.Exists( databasePath ) )
				{
					UpdateDatabaseInfo( daily.Name, databasePath, true );
					dt = dt.AddDays( 1 );
					continue;
				}

				string connectionString = String.Empty;

				if ( !daily.GetAccessDatabaseConnectionString( dt, out connectionString ) )
				{
					bSucessed = false;

					if ( OnError != null )
					{
						OnError( String.Format( "Can't get connection string to {0}",  databasePath ) );
					}

					UpdateDatabaseInfo( daily.Name, databasePath, true );
					dt = dt.AddDays( 1 );
					continue;
				}
				
				AccessDatabase accessDatabase = new AccessDatabase( daily.SqlDatabaseType, daily.Name, daily.AccessTableName, connectionString );
				string error = String.Empty;

				// When Initialise returns false with a blank error, the day is skipped without
				// being marked as a failure; only a non-blank error counts as one.
				if ( !accessDatabase.Initialise( out error ) )
				{
					if ( !String.IsNullOrWhiteSpace(error) )
					{
						bSucessed = false;

						if ( OnError != null )
						{
							OnError( String.Format( "Can't initialise database: {0}{1}{2}", databasePath, Environment.NewLine, error ) );
						}
					}

					accessDatabase = null;
					// Each branch advances _databaseCurrent once per day; the success branch does
					// so inside the parameterless MigrateAccessDatabase.
					UpdateDatabaseInfo( daily.Name, databasePath, true );
					dt = dt.AddDays( 1 );
				}
				else
				{
					_currentAccessDatabase = accessDatabase;
					// Each day's tables go to the server of the parent database type, into the
					// table name GetSqlServerTableName derives from that date. All migrating
					// tables of one daily file therefore share the same target name.
					_connectionStringSqlServer = GlobalData.SqlServer_ConnectionString( daily.ParentDatabaseType.ToString() );
					_dailyTableNameSqlServer = daily.GetSqlServerTableName(dt);
					_databaseNameSqlServer = daily.ParentDatabaseType.ToString();

					if ( !MigrateAccessDatabase() )
					{
						bSucessed = false;
					}

					dt = dt.AddDays( 1 );
				}
			}

			return bSucessed;
		}

		private bool MigrateAccessDatabase( )
		{
			// The database is reported before opening and counted as finished afterwards even when
			// the connection fails, so the database percentage always moves on.
			UpdateDatabaseInfo( _currentAccessDatabase.Name, _currentAccessDatabase.DatabasePath, false );
			bool bConnected = false;
			bool bSuccessed = false;
			
			using ( OleDbConnection accessConnection = new OleDbConnection( _currentAccessDatabase.ConnectionString ) )
			{
				try
				{
					accessConnection.Open();
					bConnected = true;
				}
				catch ( Exception ex )
				{
					if ( OnError != null )
					{
						OnError( String.Format( "Can't connect to {0} {1}{2}{3}", _currentAccessDatabase.Name, _currentAccessDatabase.DatabasePath, Environment.NewLine, ex.Message ) );
					}
				}

				if ( bConnected )
				{
					// If Migrate throws, the using block still disposes the connection.
					bSuccessed = Migrate( accessConnection );
					accessConnection.Close();
				}
			}
			
			UpdateDatabaseInfo( _currentAccessDatabase.Name, _currentAccessDatabase.DatabasePath, true );
			return bSuccessed;
		}

		/// <summary>
		/// Returns false without touching any table when the SQL Server connection can't be opened;
		/// the error names the target database type rather than the Access file.
		/// </summary>
		private bool Migrate( OleDbConnection accessConnection )
		{
			bool bConnected = false;
			bool bSucessed = false;
			
			using ( SqlConnection sqlConnection = new SqlConnection( _connectionStringSqlServer ) )
			{
				try
				{
					sqlConnection.Open();
					bConnected = true;
				}
				catch ( Exception ex )
				{
					if ( OnError != null )
					{
						OnError( String.Format( "Can't connect to Sql Server database {0}{1}{2}", _databaseNameSqlServer, Environment.NewLine, ex.Message ) );
					}
				}

				if ( bConnected )
				{
					bSucessed = Migrate( accessConnection, sqlConnection );
					sqlConnection.Close();
				}
			}

			return bSucessed;
		}

		private bool Migrate( OleDbConnection accessConnection, SqlConnection sqlConnection )
		{
			ResetTableInfo();
			ResetDataInfo();

			// Tables are counted before the copy loop so the table percentage has its denominator.
			// A failed table doesn't stop the remaining ones.
			foreach ( AccessTable table in _currentAccessDatabase.Tables )
			{
				if ( table.IsMigrating )
				{
					_tableCount++;
				}
			}

			bool bSucessed = true;

			foreach ( AccessTable accessTable in _currentAccessDatabase.Tables )
			{
				if ( !accessTable.IsMigrating )
				{
					continue;
				}

				if ( !Migrate( accessConnection, sqlConnection, accessTable ) )
				{
					bSucessed = false;
				}
			}

			return bSucessed;
		}

		private bool Migrate( OleDbConnection accessConnection, SqlConnection sqlConnection, AccessTable accessTable )
		{
			// The table is shown here without advancing; each return path below advances it
			// exactly once.
			UpdateTableInfo( accessTable.TableName, false );
			ResetDataInfo();
			
			// Daily files use the date-derived name for every table; otherwise the Access table
			// name is reused.
			string tableNameSqlServer = ( String.IsNullOrWhiteSpace( _dailyTableNameSqlServer ) ) ? accessTable.TableName : _dailyTableNameSqlServer;

			// create sql server table
			SqlServerCommandCreateTable sqlTablecreate = new SqlServerCommandCreateTable( accessTable, tableNameSqlServer );
			string error = String.Empty;
			bool bSuccessed = sqlTablecreate.Execute( sqlConnection, out error );

			if ( !bSuccessed && OnError != null )
			{
				// A blank error is replaced with a generic text, so the message always has a body
				// after the database name, path and table name.
				if ( String.IsNullOrWhiteSpace( error ) )
				{
					error = String.Format( "Error:{0}An error occurs", Environment.NewLine );
				}

				OnError( String.Format( "{0}: {1}, table {2}{3}{4}", _currentAccessDatabase.Name, _currentAccessDatabase.DatabasePath, accessTable.TableName, Environment.NewLine, error ) );
			}

			if ( !bSuccessed )
			{
				UpdateTableInfo( accessTable.TableName, true );
				return false;
			}

			// For ACCUME, AUDIT and LOGGING targets, only the table structure is created; rows are
			// copied only for the other database types.
			if ( _currentAccessDatabase.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_ACCUME ||
			     _currentAccessDatabase.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_AUDIT ||
			     _currentAccessDatabase.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_LOGGING )
			{
				UpdateTableInfo( accessTable.TableName, true );
				System.Threading.Thread.Sleep( 1 );
				return bSuccessed;
			}

			// update table
			SqlServerCommandTable sqlTable = new SqlServerCommandTable( accessTable );
			// Each record event from the table command advances the row counter through
			// SqlTable_OnIncreaseCurrentRecord. The handler is detached once the copy ends.
			sqlTable.OnIncreaseCurrentRecord += SqlTable_OnIncreaseCurrentRecord;

			int recordCount = 0;
			bSuccessed = sqlTable.GetRecordCount( accessConnection, out recordCount, out error );

			// A failed count or an empty table skips both the key check and the insert, and an
			// empty table still counts as success. Each later step runs only if the one before it
			// succeeded.
			if ( bSuccessed && recordCount > 0 )
			{
				_dataCount = recordCount;
				bSuccessed = bSuccessed && sqlTable.CheckUniqueKeys( accessConnection, out error );
				bSuccessed = bSuccessed && sqlTable.InsertRecords( accessConnection, sqlConnection, tableNameSqlServer, out error );
			}

			sqlTable.OnIncreaseCurrentRecord -= SqlTable_OnIncreaseCurrentRecord;
			sqlTable = null;

			if ( !bSuccessed && OnError != null )
			{
				if ( String.IsNullOrWhiteSpace( error ) )
				{
					error = String.Format( "Error:{0}An error occurs", Environment.NewLine );
				}

				OnError( String.Format( "{0}: {1}, table {2}{3}{4}", _currentAccessDatabase.Name, _currentAccessDatabase.DatabasePath, accessTable.TableName, Environment.NewLine, error ) );
			}

			UpdateTableInfo( accessTable.TableName, true );
			return bSuccessed;
		}

		private void SqlTable_OnIncreaseCurrentRecord( )
		{
			UpdateDataInfo( true );
		}

		private bool UpdateConfigDatabase( )
		{
			// The commands run in list order, and the order matters. SOURCES is first copied to
			// SOURCES_ACCESS, then emptied and refilled with one row per SQL Server database.
			// Every TABLES row is set to the DATA source before the rows owned by LOGGING, AUDIT
			// and ACCUME are moved to their own source. Last, each source gets its connection
			// string.
			List<ProcessConfigCommand> commands = new List<ProcessConfigCommand>();

			// The first four commands have IgnoreError true, so a failure in any of them is
			// neither reported nor counted.
			commands.Add( new ProcessConfigCommand( true, "Drop SOURCES_ACCESS", "DROP TABLE [SOURCES_ACCESS];" ) );
			commands.Add( new ProcessConfigCommand( true, "Create SOURCES_ACCESS", "SELECT * INTO [SOURCES_ACCESS] FROM [SOURCES];" ) );
			commands.Add( new ProcessConfigCommand( true, "Create primary key SOURCES_ACCESS", "ALTER TABLE [SOURCES_ACCESS] ADD PRIMARY KEY (ID);" ) );
			commands.Add( new ProcessConfigCommand( true, "Check unique key SOURCES_ACCESS", "ALTER TABLE [SOURCES_ACCESS] ALTER COLUMN [NAME] varchar(50) UNIQUE not null;" ) );
			commands.Add( new ProcessConfigCommand( false, "Delete records from SOURCES", "DELETE * FROM [SOURCES];" ) );
			AddCommandInsertSource( commands, SqlDatabaseType.DB_SOLNOVAN_DATA, true, false );
			AddCommandInsertSource( commands, SqlDatabaseType.DB_SOLNOVAN_ACCUME, false, false );
			AddCommandInsertSource( commands, SqlDatabaseType.DB_SOLNOVAN_AUDIT, false, false );
			AddCommandInsertSource( commands, SqlDatabaseType.DB_SOLNOVAN_LOGGING, false, false );
			commands.Add( new ProcessConfigCommand( false, "Change SOURCE_ID in TABLES (DB_SOLNOVAN_DATA)", String.Format( "UPDATE [TABLES] SET [SOURCE_ID]={0};", ( int )SqlDatabaseType.DB_SOLNOVAN_DATA ) ) );
			AddCommandUpdateConfigSourceID( commands, SqlDatabaseType.DB_SOLNOVAN_LOGGING );
			AddCommandUpdateConfigSourceID( commands, SqlDatabaseType.DB_SOLNOVAN_AUDIT );
			AddCommandUpdateConfigSourceID( commands, SqlDatabaseType.DB_SOLNOVAN_ACCUME );
			AddCommandUpdateConfigConnectionString( commands, SqlDatabaseType.DB_SOLNOVAN_DATA );
			AddCommandUpdateConfigConnectionString( commands, SqlDatabaseType.DB_SOLNOVAN_LOGGING );
			AddCommandUpdateConfigConnectionString( commands, SqlDatabaseType.DB_SOLNOVAN_AUDIT );
			AddCommandUpdateConfigConnectionString( commands, SqlDatabaseType.DB_SOLNOVAN_ACCUME );

			return UpdateConfigDatabase( commands );
		}

		private void AddCommandInsertSource( List<ProcessConfigCommand> commands, SqlDatabaseType type, bool bCheck, bool bUpdate )
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine( "INSERT INTO [SOURCES]" );
			sb.AppendLine( "(" );
			sb.AppendLine( "\t[ID]" );
			sb.AppendLine( "\t,[NAME]" );
			sb.AppendLine( "\t,[CHECK]" );
			sb.AppendLine( "\t,[UPDATE]" );
			sb.AppendLine( ")" );
			sb.AppendLine( "VALUES" );
			sb.AppendLine( "(" );
			// ID is the enum's integer value and NAME its enum name. A true flag is written as -1
			// and false as NULL, so DB_SOLNOVAN_DATA with bCheck true gives CHECK -1 and UPDATE
			// NULL.
			sb.AppendLine( String.Format( "\t{0}", ( int )type ) );
			sb.AppendLine( String.Format( "\t,'{0}'", type.ToString() ) );
			sb.AppendLine( String.Format( "\t,{0}", ( bCheck ) ? "-1" : "NULL" ) );
			sb.AppendLine( String.Format( "\t,{0}", ( bUpdate ) ? "-1" : "NULL" ) );
			sb.AppendLine( ");" );
			commands.Add( new ProcessConfigCommand( false, String.Format( "Insert record with ID={0} to SOURCES", ( int )type ), sb.ToString() ) );
			sb = null;
		}

		private void AddCommandUpdateConfigSourceID(List<ProcessConfigCommand> commands, SqlDatabaseType type )
		{
			// A null list adds no command at all.
			List<string> ids = GlobalData.GetAccessTableIDs( type );

			if ( ids == null )
			{
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.AppendLine( String.Format( "UPDATE [TABLES] SET [SOURCE_ID]={0}", ( int )type ) );
			sb.Append( "WHERE [ID] IN (" );
			string inString = String.Empty;

			foreach ( string ID in ids )
			{
				// inString is empty before the first ID and a comma after it, and single quotes
				// are doubled. IDs A and O'B therefore give IN ('A','O''B').
				sb.Append( String.Format( "{0}'{1}'", inString, ( ID == null ) ? ID : ID.Replace( "'", "''" ) ) );
				inString = ",";
			}

			sb.Append( ");" );
			ProcessConfigCommand command = new ProcessConfigCommand( false, String.Format( "Change SOURCE_ID in TABLES ({0})", type.ToString() ), sb.ToString() );
			sb = null;
			ids = null;
			commands.Add( command );
		}

		private void AddCommandUpdateConfigConnectionString( List<ProcessConfigCommand> commands, SqlDatabaseType type )
		{
			SqlConnectionStringBuilder connectionStringBuilder = null;
			string originConnectionString = GlobalData.SqlServer_ConnectionString( type.ToString() );

			// The stored SQL Server connection string is parsed only to read its DataSource. If it
			// can't be parsed, no command is added and no error is reported.
			try
			{
				connectionStringBuilder = new SqlConnectionStringBuilder( originConnectionString );
			}
			catch( Exception )
			{
				return;
			}

			// Builds an OLE DB connection string for the same server that signs in with the
			// Solnovan login and opens the database named after the type.
			string commandConnectionString = String.Format( "Provider=SQLNCLI11.1;Persist Security Info=False;User ID={0};Password={1};Initial Catalog={2};Data Source={3};Use Procedure for Prepare=1;Auto Translate=True;Packet Size=4096;Workstation ID=WORKSTATION01;Initial File Name=\"\";Use Encryption for Data=False;Tag with column collation when possible=False;MARS Connection=True;DataTypeCompatibility=0;Trust Server Certificate=False;Application Intent=READWRITE",
																										GlobalData.SqlServer_Solnovan_Login,
																										GlobalData.SqlServer_Solnovan_Password,
																										type.ToString(),
																										connectionStringBuilder.DataSource );
			string description = String.Format( "Update connection string in SOURCES ({0})", type.ToString() );
			string query = String.Format( "UPDATE [SOURCES] SET [ConnectionString]=@P1 WHERE [ID]={0};", ( int )type );
			// The connection string travels as a parameter value rather than in the query text,
			// and SOURCE_ID lets a failure message name the SOURCES row.
			ProcessConfigCommand command = new ProcessConfigCommand( false, description, query, ( int )type, commandConnectionString );
			commands.Add( command );

		}

		private bool UpdateConfigDatabase( List<ProcessConfigCommand> commands )
		{
			bool bSucessed = false;
			bool bConnected = false;
			// Created only to obtain DatabasePath for the error messages.
			AccessDatabase cfgDatabase = new AccessDatabase( String.Empty, GlobalData.ConfigDatabaseConnectionString );
			string databasePath = cfgDatabase.DatabasePath;
			
			using ( OleDbConnection accessConnection = new OleDbConnection( GlobalData.ConfigDatabaseConnectionString ) )
			{
				try
				{
					accessConnection.Open();
					bConnected = true;
					bSucessed = true;

					// Every command is attempted even after a failure. The result is false if any
					// command that is not ignored fails, or if the connection couldn't be opened.
					foreach ( ProcessConfigCommand command in commands )
					{
						if ( !UpdateConfigDatabase( databasePath, command, accessConnection ) )
						{
							bSucessed = false;
						}
					}
				}
				catch ( Exception ex )
				{
					if ( OnError != null )
					{
						OnError( String.Format( "Can't connect to {0}{1}{2}", databasePath, Environment.NewLine, ex.Message ) );
					}
				}

				if ( bConnected )
				{
					try
					{
						// Errors from closing are swallowed, so they can't change the result.
						accessConnection.Close();
					}
					catch
					{
					}
				}
			}

			return bSucessed;
		}

		private bool UpdateConfigDatabase( string databasePath, ProcessConfigCommand command, OleDbConnection accessConection )
		{
			bool bSuccessed = false;

			using ( OleDbCommand accessCommand = new OleDbCommand( command.Command, accessConection ) )
			{
				if ( !String.IsNullOrWhiteSpace( command.ConnectionString ) )
				{
					// OLE DB binds parameters by position, so this single parameter fills @P1,
					// carrying the connection string as binary data produced by Tool.Encrypt.
					// Commands without a connection string get no parameter.
					accessCommand.Parameters.Add( "@P1", OleDbType.LongVarBinary ).Value = Tool.Encrypt( command.ConnectionString );
				}

				try
				{
					accessCommand.ExecuteNonQuery();
					bSuccessed = true;
				}
				catch ( Exception ex )
				{
					string errorMessage = String.Empty;

					// Commands with a SOURCE_ID name the SOURCES row in the message; the others
					// use their description.
					if ( command.SOURCE_ID > 0 )
					{
						errorMessage = String.Format( "Can't update table SOURCES (ID={0}) in {1}{2}{3}", 
																				 command.SOURCE_ID, databasePath, Environment.NewLine, ex.Message );
					}
					else
					{
						errorMessage = String.Format( "{0} in {1}{2}{3}", command.Description, databasePath, 
																			       Environment.NewLine, ex.Message );
					}

					if ( !command.IgnoreError && OnError != null )
					{
						OnError( errorMessage );
					}
				}
			}

			// An ignored command counts as success even when it threw, and its error is not
			// reported.
			return ( bSuccessed || command.IgnoreError );
		}
	}
}
