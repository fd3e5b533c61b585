/*
 * xUnit tests for FileImportManager that write a fresh semicolon-separated CSV to the temp folder
 * and load it. They check the offered column choices, the default and edited mappings, the table
 * built by ApplyMappingData, and a template save-and-load round trip, including rejected
 * templates. Excel workbooks are read from a data folder beside the test binaries.
 */
using System;
using System.IO;
using EARfit5.ImportManager;
using EF5.DataTables;
using Xunit;

namespace EARfit5.ImportManager.Tests
{
    public class FileImportManagerTests
    {
        /// <summary>
        /// Each call writes a new file under a Guid name, so tests never share one. The rows hold a
        /// quoted name containing the separator, a quoted value with doubled quotes, and an empty
        /// middle field.
        /// </summary>
        static string WriteCsv()
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllLines(fileName, new[]
            {
                "Name;Comment;Age",
                "\"Smith; John\";\"said \"\"hi\"\"\";42",
                "Jones;;7",
            });
            return fileName;
        }

        static FileImportManager LoadCsv(params string[] fieldNames)
        {
            FileImportManager manager = new FileImportManager();
            manager.Ef5FieldNames = fieldNames;
            Assert.True(manager.LoadFile(WriteCsv(), ';'));
            return manager;
        }

        [Fact]
        public void CsvLoadsQuotedFieldsAndOffersItsColumns()
        {
            FileImportManager manager = LoadCsv("Name", "Comment", "Age");

            // The choices offered for a field start with "None", then list the file's header names
            // in order.
            Assert.Equal(new[] { "None", "Name", "Comment", "Age" }, manager.Mapping[0].FileData);
            EF5DataTable table = manager.ApplyMappingData();
            // Quotes are stripped, a doubled quote becomes one, and CSV values stay strings, so
            // the age is "42" and not a number.
            Assert.Equal(new object[] { "Smith; John", "said \"hi\"", "42" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Jones", "", "7" }, table.Rows[1].ItemArray);

            // A path that does not exist makes LoadFile return false.
            Assert.False(new FileImportManager().LoadFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"), ';'));
        }

        [Theory]
        [InlineData("people.xlsx")]
        [InlineData("people.xls")]
        public void ExcelWorkbookLoads(string fileName)
        {
            FileImportManager manager = new FileImportManager();
            manager.Ef5FieldNames = new[] { "Name", "Age" };
            Assert.True(manager.LoadFile(Path.Combine(AppContext.BaseDirectory, "data", fileName), ','));

            manager.Mapping[1].SelectedFileData = "Age";
            EF5DataTable table = manager.ApplyMappingData();
            Assert.Equal("people", table.TableName);
            Assert.Equal(2, table.Rows.Count);
            // Workbook numbers arrive as doubles, so 42 is compared as 42.0; the table is named
            // after the file without its extension.
            Assert.Equal(new object[] { "Smith", 42.0 }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Jones", 7.0 }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void MappingIsAppliedIntoNewTable()
        {
            FileImportManager manager = LoadCsv("Name", "Age", "Name", "Extra");

            // field i defaults to file column i, the last column where the file has fewer
            Assert.Equal(new[] { "Name", "Comment", "Age", "Age" }, manager.Mapping.ConvertAll(m => m.SelectedFileData));
            manager.Mapping[1].SelectedFileData = "Age";
            manager.Mapping[3].SelectedFileData = "None";

            EF5DataTable table = manager.ApplyMappingData();
            // The second field named "Name" gets the column name InvalidCol2, which carries its
            // field index 2.
            Assert.Equal(new[] { "Name", "Age", "InvalidCol2", "Extra" }, table.Columns.ConvertAll(c => c.ColumnName));
            // One file column can feed several fields, here Age twice, and a field mapped to
            // "None" gets null.
            Assert.Equal(new object[] { "Smith; John", "42", "42", null }, table.Rows[0].ItemArray);

            // no file loaded: the fields' columns and no rows
            table = new FileImportManager { Ef5FieldNames = new[] { "Name" } }.ApplyMappingData();
            Assert.Equal(new[] { "Name" }, table.Columns.ConvertAll(c => c.ColumnName));
            Assert.Empty(table.Rows);
        }

        [Fact]
        public void TemplateSavesAndLoadsTheMapping()
        {
            FileImportManager manager = LoadCsv("Name", "Age");
            manager.Mapping[0].SelectedFileData = "Comment";
            manager.Mapping[1].SelectedFileData = "None";
            string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            Assert.True(manager.SaveTemplate(template));

            // A second manager over a file of the same shape takes on the saved mapping, so the
            // template does not depend on the manager that wrote it.
            FileImportManager loaded = LoadCsv("Name", "Age");
            Assert.True(loaded.LoadTemplate(template));
            for(int i = 0; i < 2; i++)
            {
                Assert.Equal(manager.Mapping[i].EF5Data, loaded.Mapping[i].EF5Data);
                Assert.Equal(manager.Mapping[i].FileData, loaded.Mapping[i].FileData);
                Assert.Equal(manager.Mapping[i].SelectedFileData, loaded.Mapping[i].SelectedFileData);
            }
            Assert.Equal(new object[] { "said \"hi\"", null }, loaded.ApplyMappingData().Rows[0].ItemArray);

            // a line short, and a column the file lacks: no values for them
            File.WriteAllText(template, "1\t1\tName\t1\tNone\tGone");
            Assert.True(loaded.LoadTemplate(template));
            Assert.Equal(new object[] { null, null }, loaded.ApplyMappingData().Rows[0].ItemArray);

            // These contents, an empty file and a missing path must each make LoadTemplate return
            // false.
            File.WriteAllText(template, "1\t1\tName\t0\tName");
            Assert.False(loaded.LoadTemplate(template));
            File.WriteAllText(template, "");
            Assert.False(loaded.LoadTemplate(template));
            Assert.False(loaded.LoadTemplate(template + ".missing"));
        }
    }
}
