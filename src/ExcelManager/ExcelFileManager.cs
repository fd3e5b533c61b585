using System;
using System.IO;
using System.Text;
using EF5.DataTables;
using ExcelDataReader;

namespace EARfit5.ExcelManager
{
    /// <summary>
    /// reads .xls and .xlsx workbooks through the ExcelDataReader package, which needs no Excel installed
    /// </summary>
    public static class ExcelFileManager
    {
        static ExcelFileManager()
        {
            // .xls workbooks use code page 1252, which .NET only knows once this provider is registered
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Always true, whatever is installed on the machine.
        /// </summary>
        public static bool IsExcelAvailable
        {
            get { return true; }
        }

        /// <summary>
        /// the first worksheet: its first row names the columns, every later row is a row of the cells' values
        /// </summary>
        public static EF5DataTable ReadFileIntoDataTable(string fileName)
        {
            // The name is the file name without folder or extension: "data/people.xlsx" gives
            // "people".
            EF5DataTable results = new EF5DataTable(Path.GetFileNameWithoutExtension(fileName));
            using(FileStream stream = File.OpenRead(fileName))
            using(IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                bool isHeaderRead = false;
                // NextResult is never called, so sheets after the first are ignored.
                while(reader.Read())
                {
                    if(!isHeaderRead)
                    {
                        // The header fixes the column count. Convert.ToString turns an empty
                        // header cell into "", and repeated header names are kept as they are.
                        for(int i = 0; i < reader.FieldCount; i++)
                        {
                            results.Columns.Add(new EF5DataColumn(Convert.ToString(reader.GetValue(i))));
                        }
                        isHeaderRead = true;
                    }
                    else
                    {
                        // GetValues isn't supported by the reader, so each cell is read on its own
                        object[] objRowData = new object[results.Columns.Count];
                        for(int i = 0; i < objRowData.Length; i++)
                        {
                            // Values keep the reader's types: numbers come back as double (42
                            // reads as 42.0), and empty cells as null.
                            objRowData[i] = reader.GetValue(i);
                        }

                        EF5DataRow row = results.NewRow();
                        row.ItemArray = objRowData;
                        results.Rows.Add(row);
                    }
                }
            }

            return results;
        }
    }
}
