/*
 * Minimal in-memory table: a named table holds ordered column and row lists, and each row keeps
 * its table so it can look up a value by column name. NewRow only creates a row bound to the
 * table; callers set ItemArray and add the row to Rows themselves.
 */
using System;
using System.Collections.Generic;

namespace EF5.DataTables
{
    public class EF5DataTable
    {
        public EF5DataTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }

        List<EF5DataColumn> _columns = new List<EF5DataColumn>();
        public List<EF5DataColumn> Columns
        {
            get { return _columns; }
        }

        List<EF5DataRow> _rows = new List<EF5DataRow>();
        public List<EF5DataRow> Rows
        {
            get { return _rows; }
        }

        /// <summary>
        /// a row of this table, not yet added to Rows
        /// </summary>
        public EF5DataRow NewRow()
        {
            return new EF5DataRow(this);
        }
    }

    public class EF5DataColumn
    {
        public EF5DataColumn()
        {
        }

        public EF5DataColumn(string columnName)
        {
            ColumnName = columnName;
        }

        /// <summary>
        /// a copy of the given column
        /// </summary>
        public EF5DataColumn(EF5DataColumn column)
        {
            ColumnName = column.ColumnName;
            DataType = column.DataType;
        }

        public string ColumnName { get; set; }
        public Type DataType { get; set; }
    }

    public class EF5DataRow
    {
        readonly EF5DataTable _table;

        /// <summary>
        /// Internal, so outside this assembly rows come only from NewRow.
        /// </summary>
        internal EF5DataRow(EF5DataTable table)
        {
            _table = table;
        }

        /// <summary>
        /// the row's values in the order of its table's columns
        /// </summary>
        public object[] ItemArray { get; set; }

        public object this[string columnName]
        {
            // Name matching is exact and case-sensitive and picks the first matching column; an
            // unknown name gives index -1 and so an IndexOutOfRangeException.
            get { return ItemArray[_table.Columns.FindIndex(c => c.ColumnName == columnName)]; }
        }
    }
}
