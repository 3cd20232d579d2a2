/*
 * Holds one Access table's name, its ID and its supported columns, loaded from OLE DB schema
 * tables. Initialise first reads the column schema for this table and keeps columns whose type
 * converts to a SQL Server type. It then scans the index schema to mark primary-key and unique
 * columns, and succeeds only with at least one supported column.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using GalreVo.Tools;

namespace GalreVo.Migration
{
    public class AccessTable
    {
        public string TableID { get; private set; }

        public string TableName { get; private set; }

        public bool IsMigrating { get; set; }

        public List<AccessColumn> Columns { get; set; }

        public AccessTable( string tableID, string tableName)
        {
            Columns = new List<AccessColumn>();
            TableID = tableID;
            TableName = tableName;
            IsMigrating = true;
        }
        public bool Initialise(OleDbConnection connection, out string error)
        {
            error = string.Empty;

            Columns.Clear();

            try
            {
                // The third restriction is the table name, so only this table's columns are
                // returned.
                DataTable columnsSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, TableName, null });

                foreach (DataRow row in columnsSchema.Rows)
                {
                    string columnName = row["COLUMN_NAME"] as string;

                    // 11 = boolean, 7=datetime, 3=int, 130=text, 
                    object oaType = row["DATA_TYPE"];

                    object oaLen = row["CHARACTER_MAXIMUM_LENGTH"];
                    // A DATA_TYPE outside the OleDbType enum is skipped without creating a column.
                    if (Enum.IsDefined(typeof(OleDbType), oaType))
                    {
                        OleDbType dataType = (OleDbType)oaType;

                        AccessColumn dataColumn = new AccessColumn(columnName, dataType, Tool.ObToInt32( oaLen) );

                        if (dataColumn.IsSupported)
                        {
                            Columns.Add(dataColumn);
                        }
                        else
                            dataColumn = null;
                    }
                }

                // Details of the primary key for this table
                DataTable indexSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[4]);

                // Four null restrictions return the indexes of every table, hence the name filter;
                // each row pairs one index with one column.
                foreach (DataRow row in indexSchema.Rows)
                {
                    if (row["TABLE_NAME"].ToString().Equals(TableName, StringComparison.OrdinalIgnoreCase))
                    {
                        string colName = row["COLUMN_NAME"] as string;
                        foreach (AccessColumn c in Columns)
                        {
                            if (c.ColumnName.Equals(colName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Flags only move from false to true, so a column in several
                                // indexes stays primary or unique if any of them says so. The
                                // break stops the search at the first name match.
                                if (!c.IsPrimary)
                                    c.IsPrimary = (bool)row["PRIMARY_KEY"];
                                if (!c.IsUnique)
                                    c.IsUnique = (bool)row["UNIQUE"];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any schema failure gives false, and columns already added stay in the list.
                error = ex.Message;
                return false;
            }

            return (Columns.Count > 0);
        }

        public void Dump(bool bColumns, string spaces)
        {
            if (bColumns)
            {
                foreach (AccessColumn c in Columns)
                {
                    c.Dump("\t" + spaces);
                }
            }
        }
    }
}
