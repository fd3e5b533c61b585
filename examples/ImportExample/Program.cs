/*
 * Command-line driver that loads a data file, maps it onto the field names given as the third
 * argument, optionally checks an existing mapping template or saves the current mapping as a new
 * one, then prints the mapping and the resulting table as tab-separated lines. It exits with 0 on
 * success and with 1 on a usage error, a failed load or an invalid template.
 */
using System;
using System.IO;
using EARfit5.ImportManager;
using EF5.DataTables;

namespace EARfit5.ImportExample
{
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length < 3)
            {
                Console.WriteLine("usage: ImportExample <data file> <separator> <field names, comma-separated> [template file]");
                return 1;
            }

            FileImportManager manager = new FileImportManager();
            manager.Ef5FieldNames = args[2].Split(',');
            // Only the first character of the separator argument is used, so ";x" splits on ';'.
            if(!manager.LoadFile(args[0], args[1][0]))
            {
                Console.WriteLine("The file " + args[0] + " could not be loaded.");
                return 1;
            }

            if(args.Length > 3)
            {
                if(File.Exists(args[3]))
                {
                    bool isValid = manager.LoadTemplate(args[3]);
                    Console.WriteLine("Template " + args[3] + (isValid ? " is valid." : " is not valid."));
                    if(!isValid)
                        return 1;
                }
                else
                {
                    // A template path that does not exist yet is written with the mapping as it
                    // stands, so a later run with the same path loads it back.
                    manager.SaveTemplate(args[3]);
                    Console.WriteLine("Template saved to " + args[3]);
                }
            }

            foreach(ImportMapping mapping in manager.Mapping)
            {
                Console.WriteLine(mapping.EF5Data + " <- " + mapping.SelectedFileData);
            }

            EF5DataTable table = manager.ApplyMappingData();
            Console.WriteLine();
            Console.WriteLine(table.TableName);
            Console.WriteLine(string.Join("\t", table.Columns.ConvertAll(c => c.ColumnName)));
            foreach(EF5DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }

            return 0;
        }
    }
}
