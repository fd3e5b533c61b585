/*
 * Maps the columns of a CSV or Excel file onto a fixed list of EF5 field names and builds a table
 * laid out by those fields. LoadFile reads the file into a working table, then ResetMappings
 * builds one ImportMapping per field name, each offering the file's column names after a leading
 * "None" entry; setting Ef5FieldNames rebuilds the mappings the same way. ApplyMappingData then
 * fills each output column, position by position, from the file column that the mapping at that
 * position selects. Mappings can be saved to and loaded from a tab-separated template file, one
 * line per mapping.
 */
using EARfit5.ExcelManager;
using System;
using System.Collections.Generic;
using System.Linq;
using EF5.DataTables;
using System.Text;
using System.IO;

namespace EARfit5.ImportManager
{
    /// <summary>
    /// Holds the loaded file, the target field names and the current mappings; mappings are
    /// rebuilt, and earlier selections lost, whenever the field names change or a file loads
    /// successfully.
    /// </summary>
    public class FileImportManager
    {
        /// <summary>
        /// entry used for a field that has no file column mapped to it
        /// </summary>
        static readonly string NoneSelected = "None";

        /// <summary>
        /// Rows and columns of the last loaded file; null before any load and after a failed one.
        /// </summary>
        EF5DataTable _workingTable;

        public FileImportManager()
        {
            // Must be set before ResetMappings runs, because ResetMappings iterates the field
            // names.
            _ef5FieldNames = new string[] { };
            ResetMappings(CreateMappingFields());
        }

        string[] _ef5FieldNames;
        public string[] Ef5FieldNames
        {
            get
            {
                return _ef5FieldNames;
            }
            set 
            {
                // Assigning new names discards every selection made so far, including one loaded
                // from a template.
                _ef5FieldNames = value;

                ResetMappings(CreateMappingFields());
            }
        }

        List<ImportMapping> _mapping = new List<ImportMapping>();
        public List<ImportMapping> Mapping
        {
            get { return _mapping; }
        }

        public bool LoadFile(string fileName, char csvSplittingChar)
        {
            if(!File.Exists(fileName))
                return false;

            // Cleared first so that a failed read leaves no stale table behind, even though the
            // mappings are then left as they were.
            _workingTable = null;

            // Upper-casing makes ".xlsx" and ".XLSX" match alike; any other extension, or none, is
            // read as CSV.
            string fileExtension = Path.GetExtension(fileName).ToUpper();

            if(fileExtension == ".XLS" || fileExtension == ".XLSX")
            {
                // When Excel is unavailable the table stays null and the method returns false.
                if(ExcelFileManager.IsExcelAvailable)
                    _workingTable = ExcelFileManager.ReadFileIntoDataTable(fileName);
            }
            else 
            {
                _workingTable = ReadCSVFile(fileName, csvSplittingChar);
            }

            bool results = false;
            if(_workingTable != null)
            {
                ResetMappings(CreateMappingFields());
                results = true;
            }

            return results;
        }

        public EF5DataTable ApplyMappingData()
        {
            EF5DataTable results = new EF5DataTable(_workingTable?.TableName);
            HashSet<string> columnNamesCheck = new HashSet<string>();

            // The output always has one column per field name, even when no file is loaded, in
            // which case it has columns but no rows.
            int count = _ef5FieldNames.Length;
            for(int i = 0; i < count; i++)
            {
                EF5DataColumn col = new EF5DataColumn(_workingTable != null && _workingTable.Columns.Count > i ? _workingTable.Columns[i] : new EF5DataColumn());
                // Duplicate field names get a placeholder name so that column names stay unique:
                // fields ["A","A"] give columns "A" and "InvalidCol1".
                col.ColumnName = i < count && columnNamesCheck.Add(_ef5FieldNames[i]) ? _ef5FieldNames[i] : "InvalidCol" + i;
                results.Columns.Add(col);
            }

            if(_workingTable != null)
            {
                for(int i = 0; i < _workingTable.Rows.Count; i++)
                {
                    object[] objRowData = new object[count];

                    EF5DataRow row = _workingTable.Rows[i];

                    for(int m = 0; m < count; m++)
                    {
                        // Mapping m is taken to belong to field m, which holds after
                        // ResetMappings; a loaded template with fewer lines leaves the extra
                        // fields unmapped.
                        string fileData = m < _mapping.Count ? _mapping[m].SelectedFileData : NoneSelected;
                        object val = null;
                        // A selection that names no column of the current file, for example one
                        // from a template made for another file, yields null.
                        if(fileData != NoneSelected && _workingTable.Columns.Exists(c => c.ColumnName == fileData))
                        {
                            val = row[fileData];
                        }
                        objRowData[m] = val;
                    }

                    EF5DataRow newRow = results.NewRow();
                    newRow.ItemArray = objRowData;
                    results.Rows.Add(newRow);
                }
            }

            return results;
        }

        public bool SaveTemplate(string fileName)
        {
            bool results = true;
            // Opening with append false overwrites any existing template; write errors propagate
            // as exceptions.
            using(StreamWriter sw = new StreamWriter(fileName, false))
            {
                foreach(ImportMapping mapping in _mapping)
                {
                    // Mappings are written in list order, which LoadTemplate restores, so the
                    // position-to-field pairing survives a round trip.
                    sw.WriteLine(mapping.PackData());
                }
            }

            return results;
        }

        public bool LoadTemplate(string fileName)
        {
            // Cleared before the existence check, so a missing file leaves no mappings and the
            // method returns false.
            _mapping.Clear();

            if(File.Exists(fileName))
            {
                using(StreamReader sr = new StreamReader(fileName))
                {
                    string line;
                    while((line = sr.ReadLine()) != null)
                    {
                        ImportMapping map = ImportMapping.Parse(line);
                        _mapping.Add(map);
                    }
                }
            }

            // this checks ensures that even if the object is made, if the map is empty it doesn't actually create the template
            return _mapping.Count > 0 && !_mapping.Any(m => m.FileData == null || m.FileData.Count == 0);
        }


        List<string> CreateMappingFields()
        {
            List<string> results = new List<string>();

            if(_workingTable != null)
            {
                foreach(EF5DataColumn col in _workingTable.Columns)
                {
                    results.Add(col.ColumnName);
                }
            }

            // "None" always sits at index 0, so with no file loaded the only choice is "None".
            results.Insert(0, NoneSelected);

            return results;
        }
        void ResetMappings(List<string> columns)
        {
            // Every mapping shares the same columns list instance as its FileData.
            _mapping.Clear();
            foreach(string EF5DataColName in _ef5FieldNames)
            {
                // Field k defaults to file column k+1, capped at the last column: with columns
                // [None,A,B] and three fields the choices are A, B, B; with no file loaded the cap
                // is 0, giving "None".
                int index = Math.Min(_mapping.Count + 1, columns.Count - 1);
                ImportMapping map = new ImportMapping
                {
                    Index = index,
                    EF5Data = EF5DataColName,
                    SelectedFileData = columns[index],
                    FileData = columns
                };

                _mapping.Add(map);
            }
        }

        #region Loading
        /// <summary>
        /// The first line gives the column names, all typed as string; each later line becomes a
        /// row.
        /// </summary>
        public EF5DataTable ReadCSVFile(string fileName, char csvSplittingChar)
        {
            EF5DataTable results = new EF5DataTable(Path.GetFileNameWithoutExtension(fileName));
            if(File.Exists(fileName))
            {
                using(StreamReader sr = new StreamReader(fileName))
                {
                    bool isHeaderRead = false;
                    string line;
                    while((line = sr.ReadLine()) != null)
                    {
                        List<string> list = SplitSeeingQuotes(line, csvSplittingChar);
                        if(!isHeaderRead)
                        {
                            foreach(string val in list)
                            {
                                EF5DataColumn col = new EF5DataColumn(val) { DataType = typeof(string) };
                                results.Columns.Add(col);
                            }
                            isHeaderRead = true;
                        }
                        else
                        {
                            List<object> objList = new List<object>();
                            // Values beyond the header's column count are dropped and missing
                            // trailing values become null, so "a,b" under three headers gives [a,
                            // b, null].
                            for(int i = 0; i < results.Columns.Count; i++)
                            {
                                object obj = null;
                                if(i < list.Count)
                                {
                                    obj = list[i];
                                }
                                objList.Add(obj);
                            }

                            EF5DataRow row = results.NewRow();
                            row.ItemArray = objList.ToArray();
                            results.Rows.Add(row);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Splits one line on the splitting character while treating text between escape characters
        /// as a single field where splitting characters are kept: a,"b,c",d gives [a, b,c, d].
        /// </summary>
        List<string> SplitSeeingQuotes(string valToSplit, char splittingChar = ',', 
            char escapeChar = '"', bool strictEscapeToSplitEvaluation = true, bool captureEndingNull = false)
        {
            List<string> results = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool isEscaped = false;

            for(int i = 0; i < valToSplit.Length; i++)
            {
                if(!isEscaped)
                {
                    if(escapeChar == valToSplit[i])
                    {
                        // if it isn't strict, then we don't care what preceeds the first escape;
                        if (!strictEscapeToSplitEvaluation || i == 0 || i != 0 && splittingChar == valToSplit[i-1])
                        {
                            isEscaped = true;
                            continue;
                        }
                    }

                    if(splittingChar == valToSplit[i])
                    {
                        results.Add(sb.ToString());
                        sb = new StringBuilder();
                    }
                    else
                    {
                        sb.Append(valToSplit[i]);
                    }
                }
                else if(escapeChar == valToSplit[i])
                {
                    // strict doesn't care for subsequent escape characters!

                    // this is a double escape char
                    if(i + 1 < valToSplit.Length && escapeChar == valToSplit[i+1])
                    {
                        // A doubled escape character inside an escaped field stands for one
                        // literal character: "a""b" gives a"b.
                        i++;
                        sb.Append(escapeChar);
                    }
                    // this isn't a double escape char, and we don't need to have it match to the precedding escape
                    // So end it and continue
                    else if(!strictEscapeToSplitEvaluation)
                    {
                        isEscaped = false;
                    }
                    else if ('"' == escapeChar && i + 2 < valToSplit.Length && valToSplit[i+1] == ',' && valToSplit[i+2] == ' ')
                    {
                        // A quote followed by comma and space inside a quoted field is kept as
                        // text and the field stays open, so "x", y" gives the single value x", y.
                        i += 2;
                        sb.Append("\", ");
                    }
                    // this is checking if the escape char is the last char of the string OR if the escaped char is the termination character
                    else if (i+1 == valToSplit.Length || i + 1 < valToSplit.Length && valToSplit[i + 1] == splittingChar)
                    {
                        isEscaped = false;
                    }
                    // this is a potentially poor format file, but the data doesn't warrant ending
                    else
                    {
                        // An escape character followed by anything else is kept literally and the
                        // field stays open.
                        sb.Append(escapeChar);
                    }
                }
                else
                {
                    sb.Append(valToSplit[i]);
                }
            }

            // With the defaults only a non-empty final field is added, so "a,b," gives [a, b] and
            // an empty line gives an empty list.
            if(captureEndingNull && splittingChar == valToSplit[valToSplit.Length] || sb.Length > 0)
            {
                results.Add(sb.ToString());
            }

            return results;
        }
        #endregion
    }

    /// <summary>
    /// One field's mapping: the file column names offered, the one chosen, and the field name,
    /// serialisable to and from one tab-separated template line.
    /// </summary>
    public class ImportMapping
    {
        const int Version = 1;

        const char SEP = '\t';
        static readonly string SEPString = SEP.ToString();

        public int Index { get; set; }
        public string EF5Data { get; set; }
        public List<string> FileData { get; set; }
        public string SelectedFileData { get; set; }

        /// <summary>
        /// The line holds version, index, field name, option count, each option, then the
        /// selection: Index 1, "Name", options [None, A] with A chosen gives 1, 1, Name, 2, None,
        /// A, A separated by tabs.
        /// </summary>
        public string PackData()
        {
            List<string> list = new List<string>()
            {
                Version.ToString(),
                Index.ToString(),
                EF5Data,
                FileData.Count.ToString()
            };
            list.AddRange(FileData);
            list.Add(SelectedFileData);

            return string.Join(SEPString, list.ToArray());
        }

        public static ImportMapping Parse(string line)
        {
            ImportMapping results = new ImportMapping();

            int index = 0;

            // Fields are read in the order PackData writes them; the option count decides how many
            // tokens belong to the list before the selection.
            string[] strVals = line.Split(SEP);
            int fileVersion = 0;
            try //this file could possibly be empty an contain {null}
            {
                fileVersion = Convert.ToInt32(strVals[index++]);
            }
            catch {}

            // Each missing or unparsable scalar falls back to a default rather than failing the
            // whole line.
            try {results.Index = Convert.ToInt32(strVals[index++]);}
            catch { results.Index = 0;}

            try {results.EF5Data = strVals[index++];}
            catch { results.EF5Data = string.Empty;}

            int count = 0;
            try { count = Convert.ToInt32(strVals[index++]); }
            catch { count = 0; }

            results.FileData = new List<string>();
            for(int i = 0; i < count; i++)
            {
                results.FileData.Add(strVals[index++]);
            }

            // if the templates havne't been modified, this value could possibly not even exist
            try { results.SelectedFileData = strVals[index++]; }
            catch { results.SelectedFileData = string.Empty; }

            return results;
        }
    }
}
