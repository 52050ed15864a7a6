/*
 * Keeps OpenXml spreadsheet cells in a two-level dictionary, row number first and then column
 * letters. CreateCell looks a cell up through GetValue and, on a miss, builds one and stores it
 * through SetValue. print writes every stored cell to Trace.
 */
using System;   // Console, etc.
using System.Collections.Generic;   // Dictionary
using System.Net;   // IPAddress
using System.Linq;  // OrderBy
using System.Diagnostics;   // Trace

using System.IO;    // Directory, FileOps
using System.Text;  // StringBuilder

using System.Security.Cryptography; // HashAlgorithm
using System.Runtime.InteropServices; // DLL

using System.Collections.ObjectModel;  // ObservableCollection
using System.ComponentModel;   // INotifyPropertyChanged

using System.Windows.Threading; // DispatcherTimer


using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;

using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using DocumentFormat.OpenXml.Office2010.Excel;

using MimeKit;
using System.Text.RegularExpressions;   // Regex

#pragma warning disable CS1591

namespace ExcelLib
{
    public class DictionaryEx<TKey1, TKey2, TValue>
    {
        /// <summary>
        /// The outer key is the row and the inner key is the column letters left-padded with spaces
        /// to five characters. Every accessor applies the same padding before a lookup.
        /// </summary>
        public Dictionary<short, Dictionary<string, Cell>> Data = new Dictionary<short, Dictionary<string, Cell>>();

        public void print()
        {
            // Rows are sorted first and then the padded column keys, so cells come out grouped row
            // by row.
            foreach (KeyValuePair<short, Dictionary<string, Cell>> mykeyValuePair in Data.OrderBy(c => c.Key))
            {
                short key = mykeyValuePair.Key;
                foreach (KeyValuePair<string, Cell> keyValuePair in mykeyValuePair.Value.OrderBy(e => e.Key))
                {
                    string keyx = keyValuePair.Key;

                    Trace.WriteLine("[" + keyx + "," + key + "]" + keyValuePair.Value);
                }
            }
        }

        /// <summary>
        /// Adds or replaces the cell at the padded column key and creates the row's dictionary on
        /// first use. The result is always default(TValue).
        /// </summary>
        public TValue SetValue(string key1, short key2, Cell value)
        {
            TValue ret = default(TValue);
            if (Data.ContainsKey(key2))
            {
                Data[key2][key1.PadLeft(5)] = value;
            }
            else
            {
                Data.Add(key2, new Dictionary<string, Cell> { { key1.PadLeft(5), value } });
            }

            return ret;
        }

        /// <summary>
        /// Returns null when either the row or the column is absent.
        /// </summary>
        public Cell GetValue(string key1, short key2)
        {
            Cell ret = null;

            if (Data.ContainsKey(key2) && Data[key2].ContainsKey(key1.PadLeft(5)))
            {
                ret = Data[key2][key1.PadLeft(5)];
            }

            return ret;
        }

        public Cell CreateCell(string key1, short key2)
        {
            Cell cell = GetValue(key1, key2);

            if( cell == null )
            {
                // The reference uses the unpadded column, so "B" and 3 give "B3".
                string key_name = key1 + key2;

                cell = new Cell() { CellReference = key_name };
                SetValue(key1, key2, cell);
            }

            return cell;
        }
    }
}
