/*
 * Describes one column read from an OLE DB schema and converts its OLE DB type to a SQL Server
 * type once, in the constructor. The SQL type starts as Structured and serves as a marker. Any OLE
 * DB type that no case maps leaves it there, which makes IsSupported false, so AccessTable drops
 * the column.
 */
using System.Data;
using System.Data.OleDb;

namespace GalreVo.Migration
{
    public class AccessColumn
    {
        public string ColumnName { get; set; }

        public bool IsPrimary { get; set; }

        public bool IsUnique { get; set; }

        public SqlDbType SqlDbType { get; set; }

        public int Length { get; set; }

        public OleDbType OleDbType { get; set; }

        public bool IsSupported { get { return (SqlDbType != SqlDbType.Structured); } }

        /// <summary>
        /// MakeSqlType must run after OleDbType is assigned, because it switches on that property.
        /// </summary>
        public AccessColumn(string columnName, OleDbType type, int length )
        {
            this.SqlDbType = SqlDbType.Structured;

            this.ColumnName = columnName;
            this.IsPrimary = false;
            this.IsUnique = false;
            this.Length = length;
            this.OleDbType = type;

            this.MakeSqlType();
        }

        private void MakeSqlType()
        {
            // The five character types map to VarChar, the two binary types to Image, and the four
            // date or time types to DateTime. Boolean, for one, has no case and so stays
            // unsupported.
            switch (this.OleDbType)
            {
                case OleDbType.BigInt:
                    this.SqlDbType = SqlDbType.BigInt;
                    break;
                case OleDbType.Integer:
                    this.SqlDbType = SqlDbType.Int;
                    break;
                case OleDbType.BSTR:
                case OleDbType.Char:
                case OleDbType.VarChar:
                case OleDbType.VarWChar:
                case OleDbType.WChar:
                    this.SqlDbType = SqlDbType.VarChar;
                    break;
                case OleDbType.Binary:
                case OleDbType.VarBinary:
                    this.SqlDbType = SqlDbType.Image;
                    break;
                case OleDbType.Date:
                case OleDbType.DBDate:
                case OleDbType.DBTime:
                case OleDbType.DBTimeStamp:
                    this.SqlDbType = SqlDbType.DateTime;
                    break;
                // These cases break without assigning anything, so long text and numeric columns
                // keep Structured and are reported as unsupported.
                case OleDbType.LongVarChar:
                case OleDbType.LongVarWChar:
                case OleDbType.Numeric:
                    break;
            }
        }

        public void Dump( string spaces ) { }
    }
}
