/*
 * Converts between a workbook file on disk and a DataSet that has one DataTable per worksheet.
 * ParseData reads the sheet names from the workbook metadata and pulls each sheet's used range as
 * a 2D object array whose first row holds the headers. It then builds the table's columns from
 * that header row and its rows from the rest. SaveData does the reverse: it writes each table as a
 * header row plus data rows and records the table names as sheet names. Both methods work from the
 * one path given to the constructor, split into a directory for the repository and a file name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using LANNOLOR.Services.Provider.OpenXML;

using LANNOLOR.Services.Spreadsheets;


namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class SpreadsheetParser : IEngineDataParser
    {
        /// <summary>
        /// Full path to the workbook; its directory seeds the repository and its file name selects
        /// the workbook, both when reading and when writing.
        /// </summary>
        private string _filePath;

        public SpreadsheetParser(string excelFilePath)
        {
            _filePath = excelFilePath;
        }

        public System.Data.DataSet ParseData()
        {
            if (!File.Exists(this._filePath))
            {
                // A missing file yields null rather than an empty DataSet, so callers must check
                // for null.
                return null;
            }
            var dataSet = new DataSet();
            string directoryPath = Path.GetDirectoryName(this._filePath);
            string fileName = Path.GetFileName(this._filePath);
            try
            {
                // Get the spread sheet repository with the excel file
                SpreadsheetRepository spreadsheetRepository = new SpreadsheetRepository(directoryPath);
                // Get spread sheet, which is a dictionary <string, object[,]> with sheet name is the key. The data are saved in a object 2d array with the first row are header names.
                Spreadsheet<string> spreadsheet = spreadsheetRepository.Get(fileName).Single();
                // Get the spread sheet service to process the spread sheet. The command we used here is 'GetUsedRange' (Get a free select data set object 2d arry)
                SpreadsheetService<string>  spreadsheetService = new SpreadsheetService<string>(spreadsheetRepository);
                // If the metadata entry is absent or not enumerable, no tables are built and an
                // empty DataSet is returned.
                IEnumerable sheetNames = spreadsheet.Metadata["SheetNames"] as IEnumerable;
                if (sheetNames != null)
                {
                    foreach (object itemName in sheetNames)
                    {
                        string sheetName = itemName as string;
                        object[,] datas = spreadsheetService.GetUsedRange(fileName, sheetName);
                        // Dimension 0 counts rows, header row included, and dimension 1 counts
                        // columns.
                        int rowCnt = datas.GetLength(0);
                        int colCnt = datas.GetLength(1);
                        // A sheet with no rows is skipped, while a sheet with only a header row
                        // still yields a table with columns and no rows.
                        if (rowCnt > 0)
                        {
                            DataTable dt = new DataTable(sheetName);

                            // For some spreadsheet the first column not have header, ignore the first column will cause some wrong. So here we will detect the data and set the correct column type. It will work for dynamic header.
                            List<int> columnIndexList = new List<int>();
                            // columnIndexList maps each DataTable column back to its source
                            // column, because blank and repeated headers get no column; e.g.
                            // headers [null, "Name", "Name", "Qty (text)"] give columns Name
                            // (object) and "Qty (text)" (string), with columnIndexList [1, 3].
                            for (int j = 0; j < colCnt; j++)
                            {
                                string header = datas[0, j] != null ? datas[0, j].ToString() : null;
                                Type colType = null;
                                // A repeated header is treated as blank, so only the first column
                                // with that name is kept.
                                if (!string.IsNullOrEmpty(header) && dt.Columns.Contains(header))
                                {
                                    header = null;
                                }
                                if (header != null)
                                {
                                    // A header ending in "(string)" or "(text)", in any case,
                                    // makes a string column; every other header makes an object
                                    // column, so each cell keeps whatever type the reader
                                    // returned.
                                    if (header.Trim().EndsWith("(string)", true, System.Globalization.CultureInfo.CurrentUICulture) || header.Trim().EndsWith("(text)", true, System.Globalization.CultureInfo.CurrentUICulture))
                                    {
                                        colType = typeof(string);
                                    }
                                }
                                if (colType == null)
                                {
                                    colType = typeof(object);
                                }
                                if (!string.IsNullOrEmpty(header))
                                {
                                    DataColumn dc = new DataColumn(header, colType);
                                    dt.Columns.Add(dc);
                                    columnIndexList.Add(j);
                                }
                            }
                            // Data starts at row 1, below the header row.
                            for (int i = 1; i < rowCnt; i++)
                            {
                                DataRow dr = dt.NewRow();
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    // Translates table column j back to the array column it was
                                    // built from.
                                    int readIndex = columnIndexList[j];
                                    object objValue = datas[i, readIndex];
                                    if (objValue == null)
                                    {
                                        // Empty cells are stored as DBNull, the DataRow form of a
                                        // missing value.
                                        dr[j] = DBNull.Value;
                                    }
                                    else
                                    {
                                        dr[j] = objValue;
                                    }
                                }
                                dt.Rows.Add(dr);
                            }
                            dataSet.Tables.Add(dt);
                        }

                    }
                }

            }
            catch(Exception exc)
            {
                // An exception whose message contains "Expected type" is replaced by one about
                // mixed data types in a column; any other exception is rethrown unchanged with its
                // original stack.
                if (exc.Message.Contains("Expected type"))
                    throw new Exception("Spread sheet file is not valid. User should keep all the data in one column should have same data type with the first data row.");
                else
                    throw;
            }
            return dataSet;
        }

        public void SaveData(DataSet ds)
        {
            // Nothing is written when the path fails validation, and the method returns without
            // error.
            if (FunctionHelper.IsPathValid(_filePath))
            {
                string directoryPath = System.IO.Path.GetDirectoryName(this._filePath);
                // Get the spread sheet repository with the excel file
                SpreadsheetRepository spreadsheetRepository = new SpreadsheetRepository(directoryPath);
                string fileName = System.IO.Path.GetFileName(this._filePath);


                // The workbook is built new from the DataSet rather than read from disk; its sheet
                // names are filled in below.
                var spreadsheet = new Spreadsheet<string>(fileName, fileName, null); // xlsx file contains multiple spreadsheets (worksheets)
                List<string> names = new List<string>();
                foreach (DataTable dt in ds.Tables)
                {
                    // One extra row holds the column names; e.g. a table with 3 rows and 2 columns
                    // becomes a 4 x 2 array.
                    int rowCnt = dt.Rows.Count + 1;
                    int colCnt = dt.Columns.Count;
                    object[,] datas = new object[rowCnt, colCnt];
                    for (int i = 0; i < colCnt; i++)
                    {
                        datas[0, i] = dt.Columns[i].ColumnName;
                    }
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        for (int j = 0; j < colCnt; j++)
                        {
                            datas[i + 1, j] = dt.Rows[i][j];
                        }
                    }
                    // Arrays and names are appended in the same order, so the nth array pairs with
                    // the nth sheet name.
                    spreadsheet.Data.Add(datas);
                    names.Add(dt.TableName);
                }
                spreadsheet.Metadata["SheetNames"] = names;
                spreadsheetRepository.Update(spreadsheet);
            }
        }

    }
}
