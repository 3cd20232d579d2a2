/*
 * Queues the statements that give the Solnovan login owner, reader and writer rights in one
 * database, and runs them against that database. The login is created if the server doesn't have
 * it; otherwise it is re-enabled and given the current password. Any existing database user for
 * the login is removed first and then granted access again.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Windows.Forms;

using GalreVo.Tools;
using GalreVo.Migration;

namespace GalreVo.Work
{
	class SqlServerCommandCreateSolnovanLogin : SqlServerCommand
	{
		// PROPERTIES ===========================================================================================
		private string DatabaseName { get; set; }
		
		// CONSTRUCTORS =========================================================================================
		public SqlServerCommandCreateSolnovanLogin( string databaseName )
		{
			DatabaseName = databaseName;
			string solnovanLogin = GlobalData.SqlServer_Solnovan_Login;
			string solnovanPassword = GlobalData.SqlServer_Solnovan_Password;

			_commands.Add( new SqlServerCommandItem( false, String.Format( "USE [{0}]", DatabaseName ) ) );
			// Both removal steps run only when the server login exists. They clear the database
			// user mapped to it so the grant below can add it afresh.
			_commands.Add( new SqlServerCommandItem( true, String.Format( "IF SUSER_ID(N'{0}') IS NOT NULL EXEC sp_droprolemember 'db_owner','{0}';", solnovanLogin ) ) );
			_commands.Add( new SqlServerCommandItem( true, String.Format( "IF SUSER_ID(N'{0}') IS NOT NULL EXEC sp_revokedbaccess '{0}';", solnovanLogin ) ) );
			// This one batch either creates the login or changes the existing one.
			_commands.Add( new SqlServerCommandItem( false, GetQuery_CreateOrChangeLogin( solnovanLogin, solnovanPassword ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "EXEC sp_grantdbaccess '{0}','{0}';", solnovanLogin ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "EXEC sp_addrolemember 'db_owner','{0}';", solnovanLogin ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "EXEC sp_addrolemember 'db_datareader','{0}';", solnovanLogin ) ) );
			_commands.Add( new SqlServerCommandItem( false, String.Format( "EXEC sp_addrolemember 'db_datawriter','{0}';", solnovanLogin ) ) );
			// Makes dbo the user's default schema, so unqualified object names resolve there.
			_commands.Add( new SqlServerCommandItem( false, String.Format( "ALTER USER [{0}] WITH DEFAULT_SCHEMA=[dbo];", solnovanLogin ) ) );
		}

		// METHODS ==============================================================================================
		public bool Execute( out string error )
		{
			return SqlServer_Execute( DatabaseName, _commands, out error );
		}

		private string GetQuery_CreateOrChangeLogin( string login, string password )
		{
			// Single quotes in the password are doubled so it stays a single SQL string literal;
			// ab'c becomes ab''c.
			string passwordLiteral = ( password == null ) ? password : password.Replace( "'", "''" );
			StringBuilder sb = new StringBuilder();
			// The password policy and expiration checks are turned off in both branches.
			sb.AppendLine( String.Format( "IF SUSER_ID(N'{0}') IS NULL", login ) );
			sb.AppendLine( String.Format( "\tCREATE LOGIN [{0}] WITH PASSWORD='{1}', CHECK_POLICY=OFF, CHECK_EXPIRATION=OFF;", login, passwordLiteral ) );
			sb.AppendLine( "ELSE" );
			sb.AppendLine( "BEGIN" );
			sb.AppendLine( String.Format( "\tALTER LOGIN [{0}] ENABLE;",login ) );
			sb.AppendLine( String.Format( "\tALTER LOGIN [{0}] WITH PASSWORD='{1}';", login, passwordLiteral ) );
			sb.AppendLine( String.Format( "\tALTER LOGIN [{0}] WITH CHECK_POLICY=OFF;", login ) );
			sb.AppendLine( String.Format( "\tALTER LOGIN [{0}] WITH CHECK_EXPIRATION=OFF;", login ) );
			sb.Append( "END" );

			return sb.ToString();
		}
	}
}
