/*
 * Reads and writes .xlsx workbooks through the Open XML SDK, and also sends a stored .eml message
 * over SMTP. All state is static. Open loads one workbook and, when it is writable, Init copies
 * its fonts, fills, borders, number formats and cell formats into keyed dictionaries, most of
 * which use their positions as style ids. Value and style calls buffer cells in StyleDataList and
 * borders in KeisenList for the current sheet. CloseSheet, run before each sheet switch and on
 * Close, merges them into the worksheet. When anything was written, Close rebuilds the stylesheet
 * from the dictionaries, saves, selects the first sheet used again and resets the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using MimeKit;
using MailKit.Net.Smtp;
using System.Diagnostics;
using System.Windows;
using System.Text.RegularExpressions;

namespace ExcelLib
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients get no generated class interface. They reach the
    /// class only through IExcelLib, whose explicit implementations at the end of the class forward
    /// to the static methods.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class ExcelLib : IExcelLib
    {
        /// <summary>
        /// Excel-style alignment codes. SetValueEx compares its Vertical argument with xlTop and
        /// xlBottom, and any other value becomes center. xlLeft, xlCenter and xlRight carry the
        /// same integers as the matching hrz members, so a Horizontal argument of 1, 2 or 3 casts
        /// straight to left, center or right.
        /// </summary>
        enum Constants { xlCenter = +2, xlLeft = +1, xlRight = +3, xlTop = +10, xlBottom = +11 };
        /// <summary>
        /// Lists the integer each horizontal alignment receives when SetHorizontal or SetValueEx
        /// casts the caller's int into HorizontalAlignmentValues; for example, 2 gives Center.
        /// </summary>
        enum hrz
        {
            HorizontalGeneral = 0x0,
            HorizontalLeft = 0x1,
            HorizontalCenter = 0x2,
            HorizontalRight = 0x3,
            HorizontalFill = 0x4,
            HorizontalJustify = 0x5,
            HorizontalCenterContinuous = 0x6,
            HorizontalDistributed = 0x7
        }
        /// <summary>
        /// The same listing for vertical alignment. SetVertical casts its argument unchanged, so
        /// there 1 means center, whereas SetValueEx first maps xlTop and xlBottom onto 0 and 2.
        /// </summary>
        enum vtl
        {
            VerticalTop = 0x0,
            VerticalCenter = 0x1,
            VerticalBottom = 0x2,
            VerticalJustify = 0x3,
            VerticalDistributed = 0x4
        }

        /// <summary>
        /// Describes one cell format as CreateStylesheet will write it into CellFormats. The ids
        /// index the font, fill, border and number-format lists, and Number is the format's
        /// position in CellFormats, which becomes a cell's StyleIndex. The def* fields keep the
        /// font attributes last chosen, so SetTextColor, SetBold and SetFontSize can change one
        /// attribute and rebuild the font from the rest.
        /// </summary>
        public class StyleNumberIndex
        {
            public int Number { get; set; }
            public int FontID { get; set; }
            /// <summary>
            /// Position in StyleBkColorList. CreateStylesheet writes a value of -2 as 1.
            /// </summary>
            public int FillId { get; set; }
            /// <summary>
            /// Position in StyleBorderList. A value of -1 is written as border 0 with ApplyBorder
            /// false.
            /// </summary>
            public int BorderId { get; set; }
            /// <summary>
            /// Holds the NumberFormatId of the chosen format, not a position in
            /// StyleNumberingFormat.
            /// </summary>
            public int NumberingID { get; set; }
            public DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues Horizontal { get; set; }
            public DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues Vertical { get; set; } = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues.Center;
            public bool ShrinkToFit { get; set; }
            public bool WrapText { get; set; }
            public string defFontName { get; set; } = "ＭＳ Ｐゴシック";
            public int defFontSize { get; set; } = 11;
            public int defFontColor { get; set; }
            public bool defFontBold { get; set; }
            public DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues defHorizontal { get; set; }
            public DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues defVertical { get; set; } = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues.Center;

            /// <summary>
            /// Builds the dedupe key for StyleNumberList from the number format, font, fill and
            /// border ids, the alignment and the two flags. Number and the def* fields are not part
            /// of the key, so two entries that differ only there share a key. For example,
            /// NumberingID 0, FontID 0, FillId 1 and BorderId 0 produce a key that starts with
            /// 0_0_1_0_.
            /// </summary>
            public string Code()
            {
                return NumberingID.ToString() + "_" + FontID.ToString() + "_" + FillId.ToString() + "_" + BorderId.ToString() + "_"
                    + Horizontal.ToString() + "_" + Vertical.ToString() + "_" + Horizontal.ToString() + "_" + Vertical.ToString() + "_"
                    + ShrinkToFit.ToString() + "_" + WrapText.ToString();
            }

            /// <summary>
            /// A shallow copy is enough because every field is a value type or a string. StylePush,
            /// StylePop and the per-cell style edits rely on this, so changing a copy never alters
            /// the original.
            /// </summary>
            public StyleNumberIndex Clone()
            {
                return (StyleNumberIndex)MemberwiseClone();
            }

            /// <summary>
            /// Restores the starting values. After CloseSheet, the next sheet therefore begins with
            /// font, fill, border and format id 0, General and Center alignment, no shrink or wrap,
            /// the default font name, size 11, color 0 and not bold.
            /// </summary>
            public void Clear()
            {
                Number = 0;
                FontID = 0;
                FillId = 0;
                BorderId = 0;
                NumberingID = 0;
                Horizontal = DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues.General;
                Vertical = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues.Center;
                ShrinkToFit = false;
                WrapText = false;
                defFontName = "ＭＳ Ｐゴシック";
                defFontSize = 11;
                defFontColor = 0;
                defFontBold = false;
                defHorizontal = DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues.General;
                defVertical = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues.Center;
            }
        }

        /// <summary>
        /// One border request queued by Keisen and applied by KeisenCreate when the sheet is
        /// flushed. It holds the cell rectangle as column names and row numbers, a
        /// BorderStyleValues integer in _style, and in _waku the side code: 0 for all four sides,
        /// or one of the xlEdge values.
        /// </summary>
        public class KeisenStyle
        {
            public string _columnStart;
            public Int16 _rowStart;

            public string _columnEnd;
            public Int16 _rowEnd;
            public int _style;
            public Int16 _waku;
        };

        /// <summary>
        /// The open package and the worksheet currently targeted. Every call and every COM instance
        /// shares them, so only one workbook can be open at a time. Methods that touch a worksheet
        /// need OpenSheet, OpenSheetName or CreateSheet to have set wspart first.
        /// </summary>
        static SpreadsheetDocument document = null;
        static WorkbookPart wbpart = null;
        static WorksheetPart wspart = null;
        static Sheets sheets = null;
        static DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = null;

        /// <summary>
        /// Name and SheetId of the first sheet created or opened after a writable Open. Close
        /// selects this sheet again after saving. Only Init resets them, so a read-only Open leaves
        /// the earlier values in place.
        /// </summary>
        static String startSheetName = "";
        static UInt32Value startSheetID = 0;

        /// <summary>
        ///  線コード
        /// </summary>
        static int xlEdgeBottom = 9;
        /// <summary>
        /// Side codes accepted in Keisen's waku argument, where 0 means all four sides.
        /// SetBorderStyle compares only against these four values and 0; any other code leaves the
        /// border as it was.
        /// </summary>
        static int xlEdgeLeft = 7;
        static int xlEdgeRight = 10;
        static int xlEdgeTop = 8;

        /// <summary>
        /// 独自定義書式用
        /// </summary>
        static int USER_NUMBERING = 60;

        /// <summary>
        /// 変更チェック用
        /// </summary>
        static bool writeFlag = false;

        /// <summary>
        /// 現在のスタイル
        /// </summary>
        public static StyleNumberIndex thisStyleNumberIndex = new StyleNumberIndex();
        /// <summary>
        /// Stack used by StylePush and StylePop to change the current style for a moment, for
        /// instance to add a date format for one cell, and then restore it. CloseSheet's reset of
        /// the current style does not touch this stack; Close empties it.
        /// </summary>
        public static List<StyleNumberIndex> thisStyleNumberIndexStok = new List<StyleNumberIndex>();

        /// <summary>
        /// 罫線リスト
        /// </summary>
        public static List<KeisenStyle> KeisenList = new List<KeisenStyle>();

        /// <summary>
        /// Every cell format in CellFormats order, keyed by StyleNumberIndex.Code so that
        /// GetStyleIndex can reuse an identical format. Each entry's Number equals the count at the
        /// time it was added, which is also its position when CreateStylesheet writes the list.
        /// Formats loaded by Init that share a key are kept under the key plus "_" plus Number, so
        /// positions still match the file.
        /// </summary>
        static Dictionary<String, StyleNumberIndex> StyleNumberList = new Dictionary<String, StyleNumberIndex>();
        /// <summary>
        /// Fills, fonts and borders are each keyed so that repeats are reused. The id a cell format
        /// stores is the entry's position, found by counting while enumerating the dictionary, and
        /// CreateStylesheet writes the entries in that same enumeration. Fill keys are "-1" for no
        /// pattern, "-2" for gray125 and otherwise the color as hex text.
        /// </summary>
        static Dictionary<String, Fill> StyleBkColorList = new Dictionary<string, Fill>();
        static Dictionary<String, Font> StyleFontList = new Dictionary<string, Font>();
        static Dictionary<String, Border> StyleBorderList = new Dictionary<string, Border>();
        /// <summary>
        /// Number formats are keyed by their format code and referenced by NumberFormatId, not by
        /// position. Two codes can share an id; for example, d-mmm-yy and d-MMM-yy both use 15 in
        /// the defaults.
        /// </summary>
        static Dictionary<String, DocumentFormat.OpenXml.Spreadsheet.NumberingFormat> StyleNumberingFormat = new Dictionary<String, DocumentFormat.OpenXml.Spreadsheet.NumberingFormat>();

        /// <summary>
        /// Cells written for the current sheet, held outside the worksheet until CreateSheetData
        /// merges them in by row and column. Value and style calls get their cell here through
        /// CreateCell, and the buffer is emptied after each merge.
        /// </summary>
        static DictionaryEx<String, Int16, Cell> StyleDataList = new DictionaryEx<string, Int16, Cell>();
        /// <summary>
        /// Row heights from SetLineHeight. CreateSheetData applies them only to rows that receive
        /// buffered cells in the same merge, and then discards them.
        /// </summary>
        static Dictionary<Int16, Int32> StyleLineHeightList = new Dictionary<Int16, Int32>();
        /// <summary>
        /// Uri参照ディレクトリ
        /// </summary>
        static Dictionary<string, OpenXmlPart> UriPartDictionary = new Dictionary<string, OpenXmlPart>();

        /// <summary>
        /// Saves a copy of the current style on the stack. Each push is paired with a StylePop in
        /// the same method, so the caller's style is back unchanged when that method returns.
        /// </summary>
        private static void StylePush()
        {
            StyleNumberIndex c = thisStyleNumberIndex.Clone();
            thisStyleNumberIndexStok.Add(c);
        }
        /// <summary>
        /// Restores the most recently saved style and drops it from the stack. With an empty stack
        /// the current style stays as it is.
        /// </summary>
        private static void StylePop()
        {
            if (thisStyleNumberIndexStok.Count > 0)
            {
                thisStyleNumberIndex = thisStyleNumberIndexStok[thisStyleNumberIndexStok.Count - 1].Clone();
                thisStyleNumberIndexStok.RemoveAt(thisStyleNumberIndexStok.Count - 1);
            }
        }

        /// <summary>
        /// Runs after a writable Open. It copies the existing stylesheet into the style
        /// dictionaries in file order, so ids already used by cells stay valid when
        /// CreateStylesheet rewrites the stylesheet at Close. Lists still empty afterwards, as in a
        /// newly created workbook, are seeded with defaults: two cell formats, the none and gray125
        /// fills, a set of number formats, one empty border and one font.
        /// </summary>
        private static void Init()
        {
            startSheetName = "";
            startSheetID = 0;
            WorkbookStylesPart wsp = wbpart.WorkbookStylesPart;
            if (wsp != null)
            {
                if (wsp.Stylesheet.Fills != null)
                {
                    foreach (Fill oFill in wsp.Stylesheet.Fills.OfType<Fill>())
                    {
                        Fill copy = (Fill)oFill.CloneNode(true);
                        string bkColor;

                        // The fill key follows the scheme SetFillStyle uses, where "-1" stands for
                        // no fill, so SetBkColor(-1) reuses this entry. A patterned fill is keyed
                        // by its stored background RGB text, or by "-1" when it has none.
                        if (copy.PatternFill.PatternType == PatternValues.None)
                        {
                            bkColor = "-1";
                        }
                        else if (copy.PatternFill.PatternType == PatternValues.Gray125)
                        {
                            bkColor = "-2";
                        }
                        else
                        {
                            bkColor = copy.PatternFill.BackgroundColor == null ? "-1" : copy.PatternFill.BackgroundColor.Rgb == null ? "-1" : copy.PatternFill.BackgroundColor.Rgb.ToString();
                        }
                        if (!StyleBkColorList.ContainsKey(bkColor))
                        {
                            StyleBkColorList.Add(bkColor, copy);
                        }
                        else
                        {
                            // 重複も番号（位置）を保つため別キーで残す
                            StyleBkColorList.Add(bkColor + "_" + StyleBkColorList.Count(), copy);
                        }
                    }
                }
                // Each loaded custom format is kept under its code, and USER_NUMBERING is raised
                // to the highest id seen. The increment after the loop gives the next new format
                // an unused id; for example, existing ids 176 and 177 lead to 178. The counter is
                // static, is not reset by Close and never decreases.
                if (wsp.Stylesheet.NumberingFormats != null)
                {
                    foreach (DocumentFormat.OpenXml.Spreadsheet.NumberingFormat oNumbering in wsp.Stylesheet.NumberingFormats.OfType<DocumentFormat.OpenXml.Spreadsheet.NumberingFormat>())
                    {
                        DocumentFormat.OpenXml.Spreadsheet.NumberingFormat copy = (DocumentFormat.OpenXml.Spreadsheet.NumberingFormat)oNumbering.CloneNode(true);
                        if (!StyleNumberingFormat.ContainsKey(copy.FormatCode))
                        {
                            StyleNumberingFormat.Add(copy.FormatCode, copy);
                        }
                        USER_NUMBERING = Math.Max(USER_NUMBERING, (int)copy.NumberFormatId.Value);
                    }
                    USER_NUMBERING++;
                }
                if (wsp.Stylesheet.Fonts != null)
                {
                    foreach (Font oFont in wsp.Stylesheet.Fonts.OfType<Font>())
                    {
                        Font copy = (Font)oFont.CloneNode(true);
                        // Builds the font key from the file's own values: the RGB text or "0",
                        // True or False for bold, the size and the name, with 11 and the default
                        // name when absent. New fonts from SetFontStyle use the hex of an int
                        // color instead. A loaded font stored as FF000000 therefore does not match
                        // SetTextColor(0), whose key starts with 0_, and a separate font is added.
                        string color = oFont.Color != null ? oFont.Color.Rgb == null ? "0" : oFont.Color.Rgb.Value : "0";
                        string bold = oFont.Bold != null ? "True" : "False";
                        string size = oFont.FontSize != null ? oFont.FontSize.Val.ToString() : "11";
                        string name = oFont.FontName != null ? oFont.FontName.Val.ToString() : "ＭＳ Ｐゴシック";
                        string key = color + "_" + bold + "_" + size + "_" + name;
                        if (!StyleFontList.ContainsKey(key))
                        {
                            StyleFontList.Add(key, copy);
                        }
                        else
                        {
                            // Duplicates are kept under a suffixed key, so every font keeps its
                            // position and the FontId values in existing cell formats still point
                            // to the same font.
                            StyleFontList.Add(key + "_" + StyleFontList.Count(), copy);
                        }
                    }
                }
                if (wsp.Stylesheet.Borders != null)
                {
                    foreach (Border oBorder in wsp.Stylesheet.Borders.OfType<Border>())
                    {
                        Border copy = (Border)oBorder.CloneNode(true);
                        // Borders use the same key as SetBorderStyle. A duplicate is again stored
                        // under a suffixed key to keep positions matching the file.
                        string key = GetBorderKey(copy);
                        if (!StyleBorderList.ContainsKey(key))
                        {
                            StyleBorderList.Add(key, copy);
                        }
                        else
                        {
                            StyleBorderList.Add(key + "_" + StyleBorderList.Count(), copy);
                        }
                    }
                }
                // Each CellFormat becomes a StyleNumberIndex whose Number is its position, which
                // is the StyleIndex that cells in the file use. Attributes absent from the file
                // keep the class defaults, so a missing vertical alignment reads as Center.
                if (wsp.Stylesheet.CellFormats != null)
                {
                    IEnumerable<CellFormat> oCellFormats = wsp.Stylesheet.CellFormats.OfType<CellFormat>();
                    int idx = 0;
                    foreach (var oCellFormat in oCellFormats)
                    {
                        StyleNumberIndex sni = new StyleNumberIndex();
                        sni.Number = idx++;
                        sni.FontID = (int)(oCellFormat.FontId == null ? 0 : oCellFormat.FontId.Value);
                        sni.FillId = (int)(oCellFormat.FillId == null ? 0 : oCellFormat.FillId.Value);
                        sni.BorderId = (int)(oCellFormat.BorderId == null ? 0 : oCellFormat.BorderId.Value);
                        sni.NumberingID = (int)(oCellFormat.NumberFormatId == null ? 0 : oCellFormat.NumberFormatId.Value);
                        if (oCellFormat.Alignment != null)
                        {
                            if (oCellFormat.Alignment.Horizontal != null)
                            {
                                sni.Horizontal = oCellFormat.Alignment.Horizontal;
                            }
                            if (oCellFormat.Alignment.Vertical != null)
                            {
                                sni.Vertical = oCellFormat.Alignment.Vertical;
                            }
                            if (oCellFormat.Alignment.ShrinkToFit != null)
                            {
                                sni.ShrinkToFit = oCellFormat.Alignment.ShrinkToFit;
                            }
                            if (oCellFormat.Alignment.WrapText != null)
                            {
                                sni.WrapText = oCellFormat.Alignment.WrapText;
                            }
                        }
                        string key = sni.Code();
                        if (!StyleNumberList.ContainsKey(key))
                        {
                            StyleNumberList.Add(key, sni);
                        }
                        else
                        {
                            // A duplicate format is added under its key plus its position, so
                            // StyleNumberList.Count keeps matching the number of formats and
                            // GetStyleIndex numbers the next new format correctly. Lookups by key
                            // still return the first entry.
                            StyleNumberList.Add(key + "_" + sni.Number, sni);
                        }
                    }
                }
            }
            // A workbook without cell formats gets two: number 0 with fill 0 and number 1 with
            // fill 1.
            if (StyleNumberList.Count() == 0)
            {
                StyleNumberIndex sni = new StyleNumberIndex() { Number = StyleNumberList.Count(), FillId = 0, FontID = 0, BorderId = 0 };
                StyleNumberList.Add(sni.Code(), sni);
                sni = new StyleNumberIndex() { Number = StyleNumberList.Count(), FillId = 1, FontID = 0, BorderId = 0 };
                StyleNumberList.Add(sni.Code(), sni);
            }
            if (StyleBkColorList.Count() == 0)
            {
                StyleBkColorList.Add("-1", new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.None } });
                StyleBkColorList.Add("-2", new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.Gray125 } });
            }
            // Number formats preset with fixed ids, so that SetNumberingStyle finds these codes
            // instead of giving them new ids from USER_NUMBERING. They are added only when the
            // file had no number formats, and CreateStylesheet writes them out like any other
            // entry.
            if (StyleNumberingFormat.Count() == 0)
            {
                StyleNumberingFormat.Add("0", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 1, FormatCode = "0" });
                StyleNumberingFormat.Add("0.00", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 2, FormatCode = "0.00" });
                StyleNumberingFormat.Add("#,##0", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 3, FormatCode = "#,##0" });
                StyleNumberingFormat.Add("#,##0.00", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 4, FormatCode = "#,##0.00" });
                StyleNumberingFormat.Add("yyyy/m/d", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 14, FormatCode = "yyyy/m/d" });
                StyleNumberingFormat.Add("d-mmm-yy", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 15, FormatCode = "d-mmm-yy" });
                StyleNumberingFormat.Add("d-MMM-yy", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 15, FormatCode = "d-MMM-yy" });
                StyleNumberingFormat.Add("d-MMM", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 16, FormatCode = "d-MMM" });
                StyleNumberingFormat.Add("MMM-yy", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 17, FormatCode = "MMM-yy" });
                StyleNumberingFormat.Add("h:mm tt", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 18, FormatCode = "h:mm tt" });
                StyleNumberingFormat.Add("h:mm:ss tt", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 19, FormatCode = "h:mm:ss tt" });
                StyleNumberingFormat.Add("H:mm", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 20, FormatCode = "H:mm" });
                StyleNumberingFormat.Add("H:mm:ss", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 21, FormatCode = "H:mm:ss" });
                StyleNumberingFormat.Add("yyyy/m/d h:mm", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 22, FormatCode = "yyyy/m/d h:mm" });
                StyleNumberingFormat.Add("[$-ja-JP]ge.m.d", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 27, FormatCode = "[$-ja-JP]ge.m.d" });
                StyleNumberingFormat.Add("[$-ja-JP]ggge\"年\"m\"月\"d\"日\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 28, FormatCode = "[$-ja-JP]ggge\"年\"m\"月\"d\"日\"" });
                StyleNumberingFormat.Add("m/d/yy", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 30, FormatCode = "m/d/yy" });
                StyleNumberingFormat.Add("yyyy\"年\"m\"月\"d\"日\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 31, FormatCode = "yyyy\"年\"m\"月\"d\"日\"" });
                StyleNumberingFormat.Add("h\"時\"mm\"分\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 32, FormatCode = "h\"時\"mm\"分\"" });
                StyleNumberingFormat.Add("h\"時\"mm\"分\"ss\"秒\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 33, FormatCode = "h\"時\"mm\"分\"ss\"秒\"" });
                StyleNumberingFormat.Add("yyyy\"年\"m\"月\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 34, FormatCode = "yyyy\"年\"m\"月\"" });
                StyleNumberingFormat.Add("m\"月\"d\"日\"", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 35, FormatCode = "m\"月\"d\"日\"" });
                StyleNumberingFormat.Add("mm:ss", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 45, FormatCode = "mm:ss" });
                StyleNumberingFormat.Add("[h]:mm:ss", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 46, FormatCode = "[h]:mm:ss" });
                StyleNumberingFormat.Add("mm:ss.0", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 47, FormatCode = "mm:ss.0" });
                StyleNumberingFormat.Add("@", new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = 49, FormatCode = "@" });
            }
            if (StyleBorderList.Count() == 0)
            {
                Border border = new Border();
                StyleBorderList.Add(GetBorderKey(border), border);
            }
            // SetFontStyle adds the default font and points the current style's FontID at it. It
            // also sets writeFlag, so a workbook that starts with no fonts is saved at Close even
            // if nothing else is written.
            if (StyleFontList.Count() == 0)
            {
                SetFontStyle(0, false, 11, "ＭＳ Ｐゴシック");
            }
        }

        /// <summary>
        /// Opens the file editable when readOnly is false. If opening fails with an IOException
        /// other than a sharing error and the call is writable, a new workbook with an empty Sheets
        /// list is created instead. Returns false after a message box for sharing, access, format
        /// and create errors, and when no document is available. writeFlag is cleared here, and
        /// Init runs only for writable opens, so style calls need a writable Open.
        /// </summary>
        public static bool Open(string fileName, bool readOnly)
        {
            string TARGET_FILE = "02手続内帳票対応表";
            // Only writes the file name to the console when it contains this text; opening is
            // otherwise unaffected.
            if (fileName.IndexOf(TARGET_FILE) > -1)
            {
                Console.WriteLine(fileName);
            }
            writeFlag = false;

            Boolean fileNotFound = false;

            try
            {
                document = SpreadsheetDocument.Open(fileName, !readOnly);
                wbpart = document.WorkbookPart;
                sheets = wbpart.Workbook.Sheets;
            }
            catch (System.IO.IOException ex)
            {
                // The low 16 bits of HResult carry the Windows error code. Any other IOException,
                // such as a missing file, is treated as file not found.
                short errorCode = (short)(ex.HResult & 0XFFFF);
                if (errorCode == 32 || errorCode == 33)  // ファイルが使用中
                {
                    MessageBox.Show(ex.Message, "Excel");
                    return false;
                }
                fileNotFound = true;
            }
            catch (UnauthorizedAccessException ex3)
            {
                MessageBox.Show(ex3.Message, "Excel");
                return false;
            }
            catch (FileFormatException ex2)
            {
                MessageBox.Show(ex2.Message, "Excel");
                return false;
            }
            // A read-only open of a missing file creates nothing, so document keeps its previous
            // value. After a Close that value is null, and the check below returns false.
            if (readOnly == false)
            {
                if (fileNotFound == true)
                {
                    try
                    {
                        document = SpreadsheetDocument.Create(fileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook, false);
                    }
                    catch (System.IO.IOException ex)
                    {
                        MessageBox.Show(ex.Message, "Excel");
                        return false;
                    }
                    // The new package has a workbook part and an empty Sheets list but no styles
                    // part; CreateStylesheet adds one at Close.
                    wbpart = document.AddWorkbookPart();
                    wbpart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                    sheets = wbpart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
                }
            }

            if (document == null)
            {
                return false;
            }

            if (readOnly == false)
            {
                Init();
            }
            return true;
        }
        /// <summary>
        /// Only when something was written does Close merge pending buffers through CloseSheet,
        /// rebuild the stylesheet from the dictionaries and save the package. SelectSheet runs
        /// after that save and writes its tab selection through its own part saves. All style
        /// dictionaries and sheet references are then reset for the next Open, while USER_NUMBERING
        /// and startSheetName keep their values.
        /// </summary>
        public static void Close()
        {
            if (document != null)
            {
                if (writeFlag == true)
                {
                    CloseSheet();
                    CreateStylesheet();
                    document.Save();
                    SelectSheet(startSheetName);
                }
                document.Close();
            }
            document = null;
            wspart = null;
            wbpart = null;
            sheets = null;
            sheet = null;
            thisStyleNumberIndexStok.Clear();
            thisStyleNumberIndex.Clear();
            StyleNumberList.Clear();
            StyleBkColorList.Clear();
            StyleFontList.Clear();
            StyleBorderList.Clear();
            StyleNumberingFormat.Clear();
            StyleLineHeightList.Clear();
            UriPartDictionary.Clear();
        }

        /// <summary>
        /// Counts every entry in the workbook's Sheets list, including sheets that were not created
        /// in this session.
        /// </summary>
        public static Int16 GetSheetCount()
        {
            return (Int16)sheets.Count();
        }
        /// <summary>
        /// Flushes the previous sheet first, because buffered cells are written into whatever
        /// wspart points to at flush time. nPage only forms the name, so 3 gives Sheet3. SheetId is
        /// one more than the highest existing id: with ids 1 and 3, the new sheet gets 4, or 1 in
        /// an empty workbook.
        /// </summary>
        public static Boolean CreateSheet(Int16 nPage)
        {
            CloseSheet();

            String SheetID = "Sheet" + nPage.ToString();
            wspart = wbpart.AddNewPart<WorksheetPart>();
            wspart.Worksheet = new Worksheet(new SheetData());
            UInt32 MaxID = 1;
            if (sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Count() > 0)
            {
                MaxID = sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Select(s => s.SheetId.Value).Max() + 1;
            }
            sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
            {
                Id = wbpart.GetIdOfPart(wspart),
                SheetId = MaxID,
                Name = SheetID
            };
            sheets.Append(sheet);
            Trace.WriteLine("ID=" + sheet.Id + " SheetID=" + sheet.SheetId);

            // The first sheet created or opened in a session becomes the one Close selects again.
            if (startSheetName.Length == 0)
            {
                startSheetName = SheetID;
                startSheetID = MaxID;
            }

            writeFlag = true;
            return true;
         }

        /// <summary>
        /// Finds the sheet by its SheetId, not by its position in the tab order. A missing id
        /// returns false; the current sheet reference is then cleared but wspart still points at
        /// the previous worksheet.
        /// </summary>
        public static Boolean OpenSheet(Int16 nPage)
        {
            CloseSheet();
            Boolean ret = true;
            DocumentFormat.OpenXml.Spreadsheet.Sheet foundSheet = wbpart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Where(s => s.SheetId == nPage).FirstOrDefault();
            if (foundSheet == null)
            {
                ret = false;
            }
            else
            {
                wspart = (WorksheetPart)wbpart.GetPartById(foundSheet.Id);
                sheets = wbpart.Workbook.Sheets;
                sheet = foundSheet;
            }

            if (foundSheet != null && startSheetName.Length == 0)
            {
                startSheetName = foundSheet.Name;
                startSheetID = foundSheet.SheetId;
            }
            return ret;
        }

        /// <summary>
        /// Works like OpenSheet but matches the sheet name exactly.
        /// </summary>
        public static Boolean OpenSheetName(String sheetName)
        {
            CloseSheet();
            Boolean ret = true;
            DocumentFormat.OpenXml.Spreadsheet.Sheet foundSheet = wbpart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Where(s => s.Name == sheetName).FirstOrDefault();
            if (foundSheet == null)
            {
                ret = false;
            }
            else
            {
                wspart = (WorksheetPart)wbpart.GetPartById(foundSheet.Id);
                sheets = wbpart.Workbook.Sheets;
                sheet = foundSheet;
            }
            if (foundSheet != null && startSheetName.Length == 0)
            {
                startSheetName = foundSheet.Name;
                startSheetID = foundSheet.SheetId;
            }
            return ret;
        }

        /// <summary>
        /// Merges buffered cells and queued borders into the current worksheet, but only when
        /// something was written since Open. The current style is reset afterwards, so formatting
        /// does not carry over to the next sheet. wspart stays set, so later value calls still
        /// buffer for the same worksheet.
        /// </summary>
        public static void CloseSheet()
        {
            if ((StyleDataList.Data.Count() != 0 || KeisenList.Count() != 0) && writeFlag == true)
            {
                CreateSheetData();
            }
            sheet = null;
            thisStyleNumberIndex.Clear();
        }

        /// <summary>
        /// Picks the first free name among nName, nName(2), nName(3) and so on up to nName(500).
        /// The search includes the current sheet, so renaming a sheet to its own name gives it the
        /// (2) suffix. If all 500 names are taken, nName(500) is used anyway. Returns false when no
        /// sheet is selected.
        /// </summary>
        public static Boolean SetSheetName(String nName)
        {
            Boolean ret = false;
            if (sheet != null)
            {
                string name = nName;
                int nCount = 1;
                DocumentFormat.OpenXml.Spreadsheet.Sheet foundSheet = null;
                do
                {
                    if (nCount != 1)
                    {
                        name = nName + "(" + nCount.ToString() + ")";
                    }
                    foundSheet = wbpart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Where(s => s.Name == name).FirstOrDefault();
                    nCount++;
                } while(nCount <= 500 && foundSheet != null);
                
                sheet.Name = name;
                // Keeps the name Close will select in step when the starting sheet is renamed.
                if (startSheetID == sheet.SheetId)
                {
                    startSheetName = sheet.Name;
                }
                writeFlag = true;
                ret = true;
            }

            return ret;
        }
        public static String GetSheetName()
        {
            String ret = "";
            if (sheet != null)
            {
                ret = sheet.Name;
            }
            return ret;
        }

        /// <summary>
        /// Returns the SheetId the next CreateSheet would assign: one above the highest existing
        /// id, or 1 for an empty workbook. With ids 1 and 3 it returns 4.
        /// </summary>
        public static Int16 GetLastSheet()
        {
            UInt32 MaxID = 1;
            if (sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Count() > 0)
            {
                MaxID = sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Select(s => s.SheetId.Value).Max() + 1;
            }
            return (Int16)MaxID;
        }

        /// <summary>
        /// Text that begins with '=' becomes a formula with the '=' removed and no cached value,
        /// and the cell's style is not touched. Any other text goes through SetValueAtCell with the
        /// current style and automatic number formats for dates, times and thousands separators.
        /// </summary>
        public static void SetValue(String columnName, Int16 rowIndex, String text)
        {
            Cell theCell = StyleDataList.CreateCell(columnName, rowIndex);
            if (text.Length > 0 && text[0] == '=')
            {
                CellFormula theCellFormula = new CellFormula();
                theCellFormula.Text = text.Substring(1);
                theCell.Append(theCellFormula);
            }
            else
            {
                SetValueAtCell(theCell, text, GetStyleIndex(), true);
            }
        }
        /// <summary>
        /// Writes one cell with its own alignment and number format on top of the current style.
        /// The push here and the pop at the end undo those changes, so the current style is the
        /// same afterwards. SetValueAtCell is called with stylewrite false, so the automatic date,
        /// time and comma formats are skipped and the given format is kept.
        /// </summary>
        public static void SetValueEx(String columnName, Int16 rowIndex, String text, int Horizontal, int Vertical, String formating)
        {
            Cell theCell = StyleDataList.CreateCell(columnName, rowIndex);
            // Only xlTop (10) and xlBottom (11) are recognised. Every other value, including 0,
            // which SetVertical treats as top, becomes center.
            if (Vertical == (int)Constants.xlTop)
            {
                Vertical = (int)ExcelLib.vtl.VerticalTop;
            }
            else if (Vertical == (int)Constants.xlBottom)
            {
                Vertical = (int)ExcelLib.vtl.VerticalBottom;
            }
            else
            {
                Vertical = (int)ExcelLib.vtl.VerticalCenter;
            }

            StylePush();
            thisStyleNumberIndex.Horizontal = (DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues)Horizontal;
            thisStyleNumberIndex.Vertical = (DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues)Vertical;
            // A format code not registered yet is added as a custom format under the next
            // USER_NUMBERING id.
            SetNumberingStyle(formating);
            if (text.Length > 0 && text[0] == '=')
            {
                CellFormula theCellFormula = new CellFormula();
                theCellFormula.Text = text.Substring(1);
                theCell.Append(theCellFormula);
                StylePush();
                SetNumberingStyle(formating);
                theCell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                StylePop();
            }
            else
            {
                SetValueAtCell(theCell, text, GetStyleIndex(), false);
            }
            StylePop();
        }

        /// <summary>
        /// Chooses the cell type from the text: an int first, then any double, then a date when the
        /// text contains '/', and a string otherwise. The parsing follows the current culture's
        /// rules. When stylewrite is true, some cases also add a number format to the current style
        /// for this cell only; otherwise styleIndex is used as given.
        /// </summary>
        public static void SetValueAtCell(Cell cell, String text, Int32 styleIndex, Boolean stylewrite)
        {
            Int32 iNum = 0;
            Double dNum = 0;
            if (int.TryParse(text, out iNum))
            {
                cell.DataType = CellValues.Number;
                cell.CellValue = new CellValue(iNum);
            }
            else if (Double.TryParse(text, out dNum))
            {
                cell.DataType = CellValues.Number;
                cell.CellValue = new CellValue(dNum);
            }
            else if ((text.Length > 0 && Regex.IsMatch(text,
                @"^((?<year>[0-9]{4}|[0-9]{2})(?<datesep>\/|-|\.)(?<month>0?[1-9]|1[012])\k<datesep>(?<day>0?[1-9]|[12][0-9]|3[01])( |$))?")) && text.IndexOf("/") != -1 && text.IndexOf(":") != -1
                    || text.IndexOf("/") != -1)
            {
                Boolean Err = false;
                DateTime dw1 = new DateTime();
                try
                {
                    dw1 = DateTime.Parse(text);
                }
                catch
                {
                    Err = true;
                }
                if (Err == false)
                {
                    cell.DataType = CellValues.Date;
                    cell.CellValue = new CellValue(dw1);
                }
                else
                {
                    cell.DataType = CellValues.String;
                    cell.CellValue = new CellValue(text);
                    cell.CellValue.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
                }
            }
            else
            {
                cell.DataType = CellValues.String;
                cell.CellValue = new CellValue(text);
                cell.CellValue.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
            }
            // Text made only of digits and '/' gets yyyy/m/d. Text that also has a time part made
            // of digits, '/', ':' and spaces gets yyyy/m/d h:mm. A date with any other characters
            // keeps styleIndex as passed.
            if (stylewrite == true && cell.DataType == CellValues.Date && Regex.IsMatch(text, "^[0-9/]+$"))
            {
                StylePush();
                SetNumberingStyle("yyyy/m/d");
                cell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                StylePop();
            }
            else if (stylewrite == true && cell.DataType == CellValues.Date && Regex.IsMatch(text, "^[0-9/: ]+$"))
            {
                StylePush();
                SetNumberingStyle("yyyy/m/d h:mm");
                cell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                StylePop();
            }
            else if (stylewrite == true && cell.DataType == CellValues.String && Regex.IsMatch(text, "^[0-9:,]+$"))
            {
                StylePush();

                try
                {
                    string[] hms = text.Replace(",", "").Split(':');
                    int h = hms.Length > 0 ? Int16.Parse(hms[0]) : 0;
                    int m = hms.Length > 1 ? Int16.Parse(hms[1]) : 0;
                    int s = hms.Length > 2 ? Int16.Parse(hms[2]) : 0;
                    TimeSpan ts = new TimeSpan(h, m, s);
                    // The base parsed here is the OLE Automation zero point, so ToOADate returns
                    // the span alone, as a fraction of days.
                    double time = (DateTime.Parse("1899/12/30 0:0:0") + ts).ToOADate();
                    if (hms.Length > 2)
                    {
                        SetNumberingStyle("[h]:mm:ss");
                    }
                    else
                    {
                        SetNumberingStyle("[h]:mm");
                    }
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(time);
                    cell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                }
                catch
                {
                    SetNumberingStyle("h:mm");
                    cell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                }
                StylePop();
            }
            else if (stylewrite==true && cell.DataType == CellValues.Number && text.IndexOf(",") >= 0)
            {
                StylePush();
                SetNumberingStyle("#,##0");
                cell.StyleIndex = new UInt32Value((UInt32)GetStyleIndex());
                StylePop();
            }
            else
            {
                cell.StyleIndex = new UInt32Value((UInt32)styleIndex);
            }
            writeFlag = true;
        }

        /// <summary>
        /// Index goes directly into Min and Max, so it is the 1-based column number used by the
        /// Columns element. Each call appends another Column element, even for a column already
        /// set. A missing Columns element is inserted before SheetData, which follows the worksheet
        /// schema's element order.
        /// </summary>
        public static void SetColumnWidth(Int16 Index, Int32 Width)
        {
            Columns cols = wspart.Worksheet.GetFirstChild<Columns>();
            if (cols == null)
            {
                cols = new Columns();
                wspart.Worksheet.InsertBefore(cols, wspart.Worksheet.GetFirstChild<SheetData>());
            }
            Column col = new Column();
            col.Min = UInt32Value.FromUInt32((UInt32)Index);
            col.Max = UInt32Value.FromUInt32((UInt32)Index);
            col.Width = Width;
            col.CustomWidth = true;
            cols.Append(col);
            writeFlag = true;
        }

        /// <summary>
        /// Stores the height for the row, replacing an earlier value. It takes effect only when
        /// CreateSheetData writes buffered cells into that row.
        /// </summary>
        public static void SetLineHeight(Int16 rowIndex, Int32 Height)
        {
            if (StyleLineHeightList.ContainsKey(rowIndex))
            {
                StyleLineHeightList.Remove(rowIndex);
            }
            StyleLineHeightList.Add(rowIndex, Height);
            writeFlag = true;
        }

        /// <summary>
        /// Only queues the request. Borders are computed when the sheet is flushed, so they combine
        /// with whatever style the cells have by then.
        /// </summary>
        public static void Keisen(String columnStart, Int16 rowStart, String columnEnd, Int16 rowEnd, Int32 style, Int16 waku)
        {
            KeisenList.Add(new KeisenStyle() {
                _columnStart = columnStart,
                _columnEnd = columnEnd,
                _rowStart = rowStart,
                _rowEnd = rowEnd,
                _style = style,
                _waku = waku
            });
            writeFlag = true;
        }
        /// <summary>
        /// Applies each queued border to every cell of its rectangle separately. waku 0 frames each
        /// cell on all four sides, which gives a full grid. A side code such as xlEdgeTop sets that
        /// side on every cell in the range, not only on the edge row. Each cell starts from its own
        /// format, so only the border id changes. The queue is cleared afterwards.
        /// </summary>
        public static void KeisenCreate()
        {
            foreach(var keisen in KeisenList)
            {
                Int16 iColStart = GetColumnIndexByName(keisen._columnStart);
                Int16 iColEnd = GetColumnIndexByName(keisen._columnEnd);
                for (Int16 row = keisen._rowStart; row <= keisen._rowEnd; row++)
                {
                    for (Int16 col = iColStart; col <= iColEnd; col++)
                    {
                        Cell theCell = StyleDataList.CreateCell(GetColumnNameByIndex(col), row);
                        int styleIdx = 0;
                        if (theCell.StyleIndex == null)
                        {
                            // A cell with no StyleIndex yet starts from the current style, which
                            // GetStyleIndex finds or registers.
                            styleIdx = GetStyleIndex(null);
                        }
                        else
                        {
                            styleIdx = (Int32)theCell.StyleIndex.Value;
                        }
                        // When no registered format has that number, the current style is copied
                        // instead.
                        StyleNumberIndex sni = GetStyleNumber(styleIdx);
                        StyleNumberIndex sniNew;
                        if (sni == null)
                        {
                            sniNew = thisStyleNumberIndex.Clone();
                        }
                        else
                        {
                            sniNew = sni.Clone();
                        }
                        sniNew.BorderId = SetBorderStyle(keisen._style, keisen._waku, sniNew.BorderId);
                        theCell.StyleIndex = (UInt32)GetStyleIndex(sniNew);
                        writeFlag = true;
                    }
                }
            }
            KeisenList.Clear();
        }

        /// <summary>
        /// Changes the font color of the current style and keeps bold, size and name from the def*
        /// fields. Like the other font setters, it affects cells written afterwards, not cells
        /// already set.
        /// </summary>
        public static void SetTextColor(Int32 rgb)
        {
            SetFontStyle(rgb, thisStyleNumberIndex.defFontBold, thisStyleNumberIndex.defFontSize, thisStyleNumberIndex.defFontName);
        }

        public static void SetBold(Boolean flag)
        {
            SetFontStyle(thisStyleNumberIndex.defFontColor, flag, thisStyleNumberIndex.defFontSize, thisStyleNumberIndex.defFontName);
        }

        public static void SetFontSize(Int32 fontnsize)
        {
            SetFontStyle(thisStyleNumberIndex.defFontColor, thisStyleNumberIndex.defFontBold, fontnsize, thisStyleNumberIndex.defFontName);
        }

        /// <summary>
        /// Sets name, size and bold together and keeps the current color.
        /// </summary>
        public static void SetFont(String fontName, Int32 fontnsize, Boolean bold)
        {
            SetFontStyle(thisStyleNumberIndex.defFontColor, bold, fontnsize, fontName);
        }
        /// <summary>
        /// Unlike the other range methods, columns here are 1-based numbers: columnStart 1 is
        /// column A, because the loop subtracts one before calling GetColumnNameByIndex.
        /// SetFontStyle works by changing the current style, so that style is saved first and
        /// restored after the loop. Each cell keeps its own color and other attributes and gets the
        /// new font's id.
        /// </summary>
        public static void SetFontEx(Int16 columnStart, Int16 rowStart, Int16 columnEnd, Int16 rowEnd, String fontName, Int16 fontSize, Boolean bold)
        {
            StyleNumberIndex sniBak = thisStyleNumberIndex.Clone();
            for (Int16 row = rowStart; row <= rowEnd; row++)
            {
                for (Int16 col = (Int16)(columnStart - 1); col <= columnEnd-1; col++)
                {
                    Cell theCell = StyleDataList.CreateCell(GetColumnNameByIndex(col), row);
                    int styleIdx = 0;
                    if (theCell.StyleIndex == null)
                    {
                        styleIdx = GetStyleIndex(null);
                    }
                    else
                    {
                        styleIdx = (Int32)theCell.StyleIndex.Value;
                    }
                    StyleNumberIndex sni = GetStyleNumber(styleIdx);
                    StyleNumberIndex sniNew;
                    if (sni == null)
                    {
                        sniNew = thisStyleNumberIndex.Clone();
                    }
                    else
                    {
                        sniNew = sni.Clone();
                    }
                    // SetFontStyle finds or adds the font and leaves its id in
                    // thisStyleNumberIndex.FontID, from where it is copied into the cell's format.
                    SetFontStyle(sniNew.defFontColor, bold, fontSize, fontName);
                    sniNew.FontID = thisStyleNumberIndex.FontID;
                    theCell.StyleIndex = (UInt32)GetStyleIndex(sniNew);
                }
            }

            thisStyleNumberIndex = sniBak;
        }

        /// <summary>
        /// Affects only cells written afterwards. -1 selects the unfilled entry, and any other
        /// value a solid fill of that color.
        /// </summary>
        public static void SetBkColor(Int32 rgb)
        {
            thisStyleNumberIndex.FillId = SetFillStyle(rgb);
        }
        /// <summary>
        /// Changes the fill of each cell in the rectangle, given as column names, and keeps every
        /// other attribute of each cell's format. The current style is not changed.
        /// </summary>
        public static void SetBkColorEx(String columnStart, Int16 rowStart, String columnEnd, Int16 rowEnd, Int32 rgb)
        {
            Int32 FillId = SetFillStyle(rgb);
            Int16 iColStart = GetColumnIndexByName(columnStart);
            Int16 iColEnd = GetColumnIndexByName(columnEnd);
            for (Int16 row = rowStart; row <= rowEnd; row++)
            {
                for (Int16 col = iColStart; col <= iColEnd; col++)
                {
                    Cell theCell = StyleDataList.CreateCell(GetColumnNameByIndex(col), row);
                    int styleIdx = 0;
                    if (theCell.StyleIndex == null)
                    {
                        styleIdx = GetStyleIndex(null);
                    }
                    else
                    {
                        styleIdx = (Int32)theCell.StyleIndex.Value;
                    }
                    StyleNumberIndex sni = GetStyleNumber(styleIdx);
                    StyleNumberIndex sniNew;
                    if (sni == null)
                    {
                        sniNew = thisStyleNumberIndex.Clone();
                    }
                    else
                    {
                        sniNew = sni.Clone();
                    }
                    sniNew.FillId = FillId;
                    theCell.StyleIndex = (UInt32)GetStyleIndex(sniNew);
                    writeFlag = true;
                }
            }
        }
        /// <summary>
        /// The integer is cast straight into the SDK enum, with the values listed in hrz.
        /// </summary>
        public static void SetHorizontal(Int32 Horizontal)
        {
            thisStyleNumberIndex.Horizontal = (DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues)Horizontal;
            writeFlag = true;
        }
        /// <summary>
        /// Also cast directly, so 0 is top, 1 center and 2 bottom, as in vtl. The xlTop and
        /// xlBottom codes accepted by SetValueEx are not recognised here.
        /// </summary>
        public static void SetVertical(Int32 Vertical)
        {
            thisStyleNumberIndex.Vertical = (DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues)Vertical;
            writeFlag = true;
        }

        /// <summary>
        /// Merges a rectangle given by column names and rows. Suppose an existing merge shares the
        /// start or end column, and also the start or end row, with the request. That merge is
        /// widened to cover both, and any other merge lying entirely inside the result is removed.
        /// Otherwise a new merge is appended. For example, with A1:C1 already merged, a request for
        /// A1:A2 turns it into A1:C2.
        /// </summary>
        public static void SetMerge(String columnStart, Int16 rowStart, String columnEnd, Int16 rowEnd)
        {
            MergeCells mergeCells;
            writeFlag = true;
            if (wspart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.MergeCells>().Count() > 0)
            {
                mergeCells = wspart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.MergeCells>().First();
            }
            else
            {
                mergeCells = new DocumentFormat.OpenXml.Spreadsheet.MergeCells();

                // Append a MergeCells object to the worksheet.
                wspart.Worksheet.Append(mergeCells);
            }
            Int16 iColStart = GetColumnIndexByName(columnStart);
            Int16 iColEnd = GetColumnIndexByName(columnEnd);
            Int16 iRowStart = rowStart;
            Int16 iRowEnd = rowEnd;
            // The method returns right after widening the first matching merge. At most one
            // existing merge grows per call, and this enumeration does not continue after the
            // removals below.
            foreach (var e in mergeCells)
            {
                var cell = (DocumentFormat.OpenXml.Spreadsheet.MergeCell)e;
                string org1 = cell.Reference.ToString().Split(':')[0];
                string org2 = cell.Reference.ToString().Split(':')[1];
                int[] colIndex = { GetColumnIndexByName(org1), GetColumnIndexByName(org2) };
                int[] rowIndex = { GetRowIndex(org1), GetRowIndex(org2) };

                // Each pair of comparisons is an equality test. An existing merge matches when its
                // first column equals the requested first column or its last column equals the
                // requested last column.
                if ((colIndex[0] >= iColStart && colIndex[0] <= iColStart) || (colIndex[1] >= iColEnd && colIndex[1] <= iColEnd))
                {
                    if ((rowIndex[0] >= iRowStart && rowIndex[0] <= iRowStart) || (rowIndex[1] >= iRowEnd && rowIndex[1] <= iRowEnd))
                    {
                        iColStart = Math.Min(iColStart, (Int16)colIndex[0]);
                        iColEnd = Math.Max(iColEnd, (Int16)colIndex[1]);
                        iRowStart = Math.Min(iRowStart, (Int16)rowIndex[0]);
                        iRowEnd = Math.Max(iRowEnd, (Int16)rowIndex[1]);

                        string newRegion = GetColumnNameByIndex(iColStart) + iRowStart + ":" + GetColumnNameByIndex(iColEnd) + iRowEnd;
                        cell.Reference = new StringValue(newRegion);
                        // Walking backwards by index lets merges be removed without shifting the
                        // ones still to be checked.
                        for(int i = mergeCells.Count() - 1; i >= 0; i--)
                        {
                            DocumentFormat.OpenXml.Spreadsheet.MergeCell cellD = (DocumentFormat.OpenXml.Spreadsheet.MergeCell)mergeCells.ChildElements[i];
                            if (cellD != cell)
                            {
                                org1 = cellD.Reference.ToString().Split(':')[0];
                                org2 = cellD.Reference.ToString().Split(':')[1];
                                int[] colIndexD = { GetColumnIndexByName(org1), GetColumnIndexByName(org2) };
                                int[] rowIndexD = { GetRowIndex(org1), GetRowIndex(org2) };

                                if (colIndexD[0] >= iColStart && colIndexD[1] <= iColEnd
                                    && rowIndexD[0] >= iRowStart && rowIndexD[1] <= iRowEnd)
                                {
                                    mergeCells.RemoveChild(cellD);
                                }
                            }
                        }
                        return;
                    }
                }
            }
            {
                // No matching merge was found, so the request is stored as given; "A", 1, "C" and
                // 2 produce A1:C2.
                string strFm = columnStart + rowStart + ":" + columnEnd + rowEnd;
                // Create the merged cell and append it to the MergeCells collection.
                DocumentFormat.OpenXml.Spreadsheet.MergeCell mergeCell = new DocumentFormat.OpenXml.Spreadsheet.MergeCell();
                mergeCell.Reference = new StringValue(strFm);
                mergeCells.Append(mergeCell);
            }
        }

        /// <summary>
        /// Freezes the columns left of columnName and the rows above rowIndex. For "C" and 3 the
        /// split is two columns and two rows, scrolling starts at C3, and the three selections
        /// point at C1, A3 and C3. The pane goes first in the SheetView and the selections after
        /// it; calling this on a view that already has a pane adds a second one.
        /// </summary>
        public static void FreezePanes(String columnName, Int16 rowIndex)
        {
            SheetViews sheetViewS;
            if (wspart.Worksheet.Elements<SheetViews>().Count() > 0)
            {
                sheetViewS = wspart.Worksheet.GetFirstChild<SheetViews>();
            }
            else
            {
                sheetViewS = new SheetViews();
                wspart.Worksheet.InsertAt(sheetViewS, 0);
            }
            SheetView sheetView;
            if (sheetViewS.Elements<SheetView>().Count() > 0)
            {
                sheetView = sheetViewS.GetFirstChild<SheetView>();
            }
            else
            {
                sheetView = new SheetView() { TabSelected = false, WorkbookViewId = 0 };
                sheetViewS.Append(sheetView);
            }

            string topLeftCell = columnName + rowIndex.ToString();
            Int16 nWidth = GetColumnIndexByName(columnName);

            string topRightPaneCell = columnName + "1";
            string bottomLeftPaneCell = "A" + rowIndex.ToString();
            sheetView.InsertAt(new Pane() { HorizontalSplit = nWidth, VerticalSplit = rowIndex - 1, TopLeftCell = topLeftCell, ActivePane = PaneValues.BottomRight, State = PaneStateValues.Frozen }, 0);
            sheetView.Append(new Selection() { Pane = PaneValues.TopRight, ActiveCell = topRightPaneCell, SequenceOfReferences =new ListValue<StringValue>() { InnerText = topRightPaneCell } });
            sheetView.Append(new Selection() { Pane = PaneValues.BottomLeft, ActiveCell = bottomLeftPaneCell, SequenceOfReferences = new ListValue<StringValue>() { InnerText = bottomLeftPaneCell } });
            sheetView.Append(new Selection() { Pane = PaneValues.BottomRight, ActiveCell = topLeftCell, SequenceOfReferences = new ListValue<StringValue>() { InnerText = topLeftCell } });

            writeFlag = true;
        }
        /// <summary>
        /// Changes only the shrink flag of one cell's format and keeps its other attributes. The
        /// current style is not changed.
        /// </summary>
        public static void ShrinkToFit(String columnName, Int16 rowIndex, Boolean flag)
        {
            Cell theCell = StyleDataList.CreateCell(columnName, rowIndex);
            int styleIdx = 0;
            if (theCell.StyleIndex == null)
            {
                styleIdx = GetStyleIndex(null);
            }
            else
            {
                styleIdx = (Int32)theCell.StyleIndex.Value;
            }
            StyleNumberIndex sni = GetStyleNumber(styleIdx);
            StyleNumberIndex sniNew;
            if (sni == null)
            {
                sniNew = thisStyleNumberIndex.Clone();
            }
            else
            {
                sniNew = sni.Clone();
            }
            sniNew.ShrinkToFit = flag;
            theCell.StyleIndex = (UInt32)GetStyleIndex(sniNew);
            writeFlag = true;
        }

        /// <summary>
        /// Applies ShrinkToFit cell by cell across the rectangle given by column names.
        /// </summary>
        public static void ShrinkToFitEx(String columnStart, Int16 rowStart, String columnEnd, Int16 rowEnd, Boolean flag)
        {
            Int16 iColStart = GetColumnIndexByName(columnStart);
            Int16 iColEnd = GetColumnIndexByName(columnEnd);
            for (Int16 row = rowStart; row <= rowEnd; row++)
            {
                for (Int16 col = iColStart; col <= iColEnd; col++)
                {
                    ShrinkToFit(GetColumnNameByIndex(col), row, flag);
                }
            }
        }

        /// <summary>
        /// Changes only the wrap flag of one cell's format and keeps its other attributes. The
        /// current style is not changed.
        /// </summary>
        public static void WrapText(String columnName, Int16 rowIndex, Boolean flag)
        {
            Cell theCell = StyleDataList.CreateCell(columnName, rowIndex);
            int styleIdx = 0;
            if (theCell.StyleIndex == null)
            {
                styleIdx = GetStyleIndex(null);
            }
            else
            {
                styleIdx = (Int32)theCell.StyleIndex.Value;
            }
            StyleNumberIndex sni = GetStyleNumber(styleIdx);
            StyleNumberIndex sniNew;
            if (sni == null)
            {
                sniNew = thisStyleNumberIndex.Clone();
            }
            else
            {
                sniNew = sni.Clone();
            }
            sniNew.WrapText = flag;
            theCell.StyleIndex = (UInt32)GetStyleIndex(sniNew);
            writeFlag = true;
        }

        /// <summary>
        /// Applies WrapText cell by cell across the rectangle given by column names.
        /// </summary>
        public static void WrapTextEx(String columnStart, Int16 rowStart, String columnEnd, Int16 rowEnd, Boolean flag)
        {
            Int16 iColStart = GetColumnIndexByName(columnStart);
            Int16 iColEnd = GetColumnIndexByName(columnEnd);
            for (Int16 row = rowStart; row <= rowEnd; row++)
            {
                for (Int16 col = iColStart; col <= iColEnd; col++)
                {
                    WrapText(GetColumnNameByIndex(col), row, flag);
                }
            }
        }

        /// <summary>
        /// Returns the CellFormats position for the given format, or for the current style when
        /// null. A copy is added to StyleNumberList when its key is new, and the new entry's number
        /// is the dictionary's count. With the two default formats 0 and 1 present, the first new
        /// format becomes 2. Because a copy is stored, later edits to the caller's object do not
        /// reach the registered format.
        /// </summary>
        public static int GetStyleIndex(StyleNumberIndex styleNumberIndex = null)
        {
            int retIndex = -1;
            String key = styleNumberIndex == null ? thisStyleNumberIndex.Code() : styleNumberIndex.Code();
            if (StyleNumberList.ContainsKey(key))
            {
                StyleNumberIndex sni = null;
                StyleNumberList.TryGetValue(key, out sni);
                retIndex = sni.Number;
            }
            else
            {
                StyleNumberIndex sni;
                if(styleNumberIndex == null)
                {
                    sni = thisStyleNumberIndex.Clone();
                }
                else
                {
                    sni = styleNumberIndex.Clone();
                }
                sni.Number = StyleNumberList.Count();
                StyleNumberList.Add(key, sni);
                retIndex = sni.Number;
            }
            return retIndex;
        }
        /// <summary>
        /// Finds a format by its Number with a linear search. null means no format with that number
        /// was registered.
        /// </summary>
        public static StyleNumberIndex GetStyleNumber(int index)
        {
            StyleNumberIndex ret = null;
            foreach (var sni in StyleNumberList)
            {
                if (sni.Value.Number == index)
                {
                    ret = sni.Value;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns a border id for the border at orgBorderIndex with the requested side changed.
        /// The original border is found by position, and a missing one becomes an empty border. A
        /// copy is edited and looked up by key: an identical border is reused, and a new one is
        /// appended at the next position. For waku 0 all four sides are replaced; for a side code
        /// only that side's style is set.
        /// </summary>
        private static Int32 SetBorderStyle(Int32 style, Int16 waku, Int32 orgBorderIndex)
        {
            Border borderCopy = null;
            if (borderCopy == null)
            {
                Border border = null;
                if (orgBorderIndex < StyleBorderList.Count)
                {
                    int idx = 0;
                    foreach (var dic in StyleBorderList)
                    {
                        if (idx == orgBorderIndex)
                        {
                            border = dic.Value;
                            break;
                        }
                        idx++;
                    }
                }
                if(border == null)
                {
                    border = new Border();
                }
                borderCopy = (Border)border.CloneNode(true);
                if (waku == 0)
                {
                    borderCopy.TopBorder = new TopBorder() { Style = (BorderStyleValues)style };
                    borderCopy.LeftBorder = new LeftBorder() { Style = (BorderStyleValues)style };
                    borderCopy.BottomBorder = new BottomBorder() { Style = (BorderStyleValues)style };
                    borderCopy.RightBorder = new RightBorder() { Style = (BorderStyleValues)style };
                }

                if (waku == xlEdgeTop)
                {
                    if(borderCopy.TopBorder == null)
                    {
                        borderCopy.TopBorder = new TopBorder();
                    }
                    borderCopy.TopBorder.Style = (BorderStyleValues)style;
                }
                if (waku == xlEdgeBottom)
                {
                    if (borderCopy.BottomBorder == null)
                    {
                        borderCopy.BottomBorder = new BottomBorder();
                    }
                    borderCopy.BottomBorder.Style = (BorderStyleValues)style;
                }
                if (waku == xlEdgeLeft)
                {
                    if (borderCopy.LeftBorder == null)
                    {
                        borderCopy.LeftBorder = new LeftBorder();
                    }
                    borderCopy.LeftBorder.Style = (BorderStyleValues)style;
                }
                if (waku == xlEdgeRight)
                {
                    if (borderCopy.RightBorder == null)
                    {
                        borderCopy.RightBorder = new RightBorder();
                    }
                    borderCopy.RightBorder.Style = (BorderStyleValues)style;
                }
            }
            if (borderCopy == null)
            {
                return (-1);
            }
            String borderKey = GetBorderKey(borderCopy);
            Int32 iRet = 0;
            if (StyleBorderList.ContainsKey(borderKey))
            {
                int idx = 0;
                foreach (var dic in StyleBorderList)
                {
                    if(dic.Key == borderKey)
                    {
                        iRet = idx;
                        break;
                    }
                    idx++;
                }
            }
            else
            {
                 iRet = StyleBorderList.Count();
                StyleBorderList.Add(borderKey, borderCopy);
            }
            writeFlag = true;
            return iRet;
        }
        /// <summary>
        /// Builds a key from each side's element and its style, with False standing in for a
        /// missing side or a side without a style. Borders with the same sides and styles therefore
        /// share one entry.
        /// </summary>
        private static string GetBorderKey(Border border)
        {
            string key = "";
            if (border != null)
            {
                key += border.TopBorder != null ? border.TopBorder.ToString() : "False";
                key += border.BottomBorder != null ? border.BottomBorder.ToString() : "False";
                key += border.LeftBorder != null ? border.LeftBorder.ToString() : "False";
                key += border.RightBorder != null ? border.RightBorder.ToString() : "False";

                key += (border.TopBorder != null && border.TopBorder.Style != null ? border.TopBorder.Style.ToString() : "False");
                key += (border.BottomBorder != null && border.BottomBorder.Style != null ? border.BottomBorder.Style.ToString() : "False");
                key += (border.LeftBorder != null && border.LeftBorder.Style != null ? border.LeftBorder.Style.ToString() : "False");
                key += (border.RightBorder != null && border.RightBorder.Style != null ? border.RightBorder.Style.ToString() : "False");
            }
            return key;
        }

        /// <summary>
        /// Records the four font attributes in the current style, then points its FontID at the
        /// matching font, adding a font when the key is new. A new font's id is StyleFontList.Count
        /// before adding, the position where CreateStylesheet will place it. The color is stored as
        /// uppercase hex without leading zeros, so 255 gives FF.
        /// </summary>
        private static void SetFontStyle(Int32 color, Boolean bold, Int32 fontsize, String fontName)
        {
            String key = GetFontKey(color, bold, fontsize, fontName);
            thisStyleNumberIndex.defFontColor = color;
            thisStyleNumberIndex.defFontBold = bold;
            thisStyleNumberIndex.defFontSize = fontsize;
            thisStyleNumberIndex.defFontName = fontName;

            if (StyleFontList.ContainsKey(key))
            {
                int idx = 0;
                foreach (var dic in StyleFontList)
                {
                    if (dic.Key == key)
                    {
                        thisStyleNumberIndex.FontID = idx;
                        break;
                    }
                    idx++;
                }
            }
            else
            {
                Font font = new Font()
                {
                    Color = new Color() { Rgb = color.ToString("X") },
                    FontSize = new FontSize() { Val = thisStyleNumberIndex.defFontSize },
                    FontName = new FontName() { Val = thisStyleNumberIndex.defFontName },
                    FontFamilyNumbering = new FontFamilyNumbering() { Val = 3 },
                    FontCharSet = new FontCharSet() { Val = 128 }
                };
                if (bold)
                {
                    font.Bold = new Bold();
                }
                thisStyleNumberIndex.FontID = StyleFontList.Count();
                StyleFontList.Add(key, font);
            }
            writeFlag = true;
        }
        /// <summary>
        /// The key is hex color, True or False, size and name. For example, color 0, not bold, size
        /// 11 and the default name give 0_False_11_ＭＳ Ｐゴシック.
        /// </summary>
        private static String GetFontKey(Int32 color, Boolean bold, Int32 fontsize, String fontName)
        {
            return color.ToString("X") + "_" + bold.ToString() + "_" + fontsize.ToString("") + "_" + fontName;
        }

        /// <summary>
        /// Sets the current style's NumberingID to the id of a known format code, or registers the
        /// code under the next USER_NUMBERING id. The match is exact and case-sensitive, so
        /// d-mmm-yy and d-MMM-yy are separate entries. Callers that want the format for one cell
        /// only wrap this call in StylePush and StylePop.
        /// </summary>
        public static void SetNumberingStyle( String numbering)
        {
            if (StyleNumberingFormat.ContainsKey(numbering))
            {
                foreach (var dic in StyleNumberingFormat)
                {
                    if (dic.Key == numbering)
                    {
                        thisStyleNumberIndex.NumberingID = (Int32)dic.Value.NumberFormatId.Value;
                        break;
                    }
                }
            }
            else
            {
                StyleNumberingFormat.Add(numbering,new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat() { NumberFormatId = (UInt32)USER_NUMBERING, FormatCode = numbering });
                thisStyleNumberIndex.NumberingID = USER_NUMBERING;
                USER_NUMBERING++;
            }
            writeFlag = true;
        }

        /// <summary>
        /// Returns the fill's position in StyleBkColorList and adds a solid fill when the key is
        /// new. The key is "-1" for -1 and uppercase hex otherwise, so 0xFFFF00 gives FFFF00, and
        /// the same text is used for both foreground and background color. Fills loaded from a file
        /// are keyed by their stored RGB text, so one is reused only when that text equals this
        /// hex.
        /// </summary>
        private static Int32 SetFillStyle(Int32 rgb)
        {
            String hex = rgb == -1 ? rgb.ToString() : rgb.ToString("X");
            String key = hex;
            Int32 iRet = 0;
            if (StyleBkColorList.ContainsKey(key))
            {
                int idx = 0;
                foreach (var dic in StyleBkColorList)
                {
                    if (dic.Key == key)
                    {
                        iRet = idx;
                        break;
                    }
                    idx++;
                }
            }
            else
            {
                Fill fill = new Fill()
                {
                    PatternFill = new PatternFill()
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor()
                        {
                            Rgb = hex
                        },
                        BackgroundColor = new BackgroundColor()
                        {
                            Rgb = hex
                        }
                    },
                };
                iRet = StyleBkColorList.Count();
                StyleBkColorList.Add(key, fill);
            }
            writeFlag = true;
            return iRet;
        }
        /// <summary>
        /// セル名よりセルのColIndexを取得
        /// </summary>
        /// <param name="cellAddress"></param>
        /// <returns></returns>
        public static Int16 GetColumnIndexByName(String cellAddress)
        {
            // Keeps only capital letters and underscores, so the address AB12 yields AB; lowercase
            // letters are dropped.
            string columnName = System.Text.RegularExpressions.Regex.Replace(cellAddress, @"[^A-Z_]", "");
            Int16 dividend = 0;
            short i = 1;

            if (columnName != "")
            {
                // Reads the letters as bijective base 26 and then subtracts one for a zero-based
                // index: AB gives 1×26 + 2 = 28 and returns 27. Text without capitals returns -1.
                for (Int32 j = columnName.Length - 1; j >= 0; j--)
                {
                    dividend += (short)((columnName[j] - 'A' + 1) * i);
                    i *= 26;
                }
            }
            return (Int16)(dividend - 1);
        }
        public static Int16 GetRowIndex(string cellAddress)
        {
            // Keeps digits and underscores and parses the result, so AB12 gives 12. A reference
            // without digits makes Int32.Parse throw.
            return (Int16)(Int32.Parse(System.Text.RegularExpressions.Regex.Replace(cellAddress, @"[^0-9_]", "")));
        }
        /// <summary>
        /// ColIndexからセル名を作成
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static String GetColumnNameByIndex(Int16 n)
        {
            // Reverses GetColumnIndexByName for zero-based indexes. For 27, the loop starts from
            // 28, subtracts one, takes 27 % 26 = 1 for B and divides down to 1, then subtracts one
            // again and takes 0 for A, giving AB. Negative input returns an empty string.
            string ret = "";
            for(n++ ; n > 0; n /= 26)
            {
                n--;
                ret = (Char)('A' + n % 26) + ret;
            }
            return ret;
        }

        /// <summary>
        /// Merges the buffer into the worksheet. Borders are applied first because KeisenCreate
        /// works on the buffered cells. Rows and cells are then placed in ascending order, so
        /// existing content stays sorted: new ones go before the first larger index, and matching
        /// ones are reused or replaced. The buffer and the row heights are cleared at the end.
        /// </summary>
        private static void CreateSheetData()
        {
            KeisenCreate();

            Worksheet worksheet = wspart.Worksheet;
            SheetData sheetData = worksheet.GetFirstChild<SheetData>();
            // A worksheet without SheetData is replaced by a new one that holds only SheetData,
            // SheetViews and Columns.
            if (sheetData == null)
            {
                sheetData = new SheetData();
                wspart.Worksheet = new Worksheet(sheetData);

                SheetViews sheetViewS;
                sheetViewS = wspart.Worksheet.GetFirstChild<SheetViews>();
                if (sheetViewS == null)
                {
                    sheetViewS = new SheetViews();
                    wspart.Worksheet.InsertAt(sheetViewS, 0);
                }

                Columns cols;
                cols = wspart.Worksheet.GetFirstChild<Columns>();
                if (cols == null)
                {
                    cols = new Columns();
                    wspart.Worksheet.InsertAt(cols, 1);
                }
            }

            foreach (var rowDic in StyleDataList.Data.OrderBy(c => c.Key))
            {
                Int16 rowIndex = rowDic.Key;
                Row row = null;
                Boolean rowExists = false;
                foreach (var cellDic in rowDic.Value.OrderBy(e => e.Key))
                {
                    Cell theCell = (Cell)cellDic.Value.CloneNode(true);
                    if (row == null)
                    {
                        // When the sheet's last row lies above the target row, the new row is
                        // appended. Otherwise the first row at or after the target is used: with
                        // rows 2 and 5 present, row 3 is inserted before 5 and row 5 is reused.
                        Row lastRow = sheetData.LastChild as Row;
                        if (lastRow != null && lastRow.RowIndex.Value >= (UInt32)rowIndex)
                        {
                            // 既存の行があればそこへ書き、無ければ行番号順に挿入する
                            row = sheetData.Elements<Row>().First(r => r.RowIndex.Value >= (UInt32)rowIndex);
                            rowExists = row.RowIndex.Value == (UInt32)rowIndex;
                            if (!rowExists)
                            {
                                row = row.InsertBeforeSelf(new Row() { RowIndex = (UInt32)rowIndex });
                            }
                        }
                        else
                        {
                            row = new Row() { RowIndex = (UInt32)rowIndex };
                            sheetData.Append(row);
                        }
                        // A height is applied only when the row is first reached in this merge,
                        // and only for rows that have buffered cells.
                        if (StyleLineHeightList.ContainsKey(rowIndex))
                        {
                            Int32 height = 0;
                            StyleLineHeightList.TryGetValue(rowIndex, out height);
                            row.Height = height;
                            row.CustomHeight = true;
                        }
                    }
                    // Only a row that existed before can already hold cells, so a new row always
                    // takes the append branch. A cell that lies right of an existing row's last
                    // cell is appended as well.
                    Cell lastCell = rowExists ? row.LastChild as Cell : null;
                    if (lastCell != null && GetColumnIndexByName(lastCell.CellReference) >= GetColumnIndexByName(theCell.CellReference))
                    {
                        Int16 colIndex = GetColumnIndexByName(theCell.CellReference);
                        // 既存のセルは置き換え（書式だけなら値を残す）、無ければ列順に挿入する
                        Cell oldCell = row.Elements<Cell>().First(c => GetColumnIndexByName(c.CellReference) >= colIndex);
                        if (GetColumnIndexByName(oldCell.CellReference) != colIndex)
                        {
                            oldCell.InsertBeforeSelf(theCell);
                        }
                        else if (theCell.CellValue == null && theCell.CellFormula == null)
                        {
                            oldCell.StyleIndex = theCell.StyleIndex;
                        }
                        else
                        {
                            row.ReplaceChild(theCell, oldCell);
                        }
                    }
                    else
                    {
                        row.Append(theCell);
                    }
                }
            }
            StyleDataList.Data.Clear();
            StyleLineHeightList.Clear();
        }
        /// <summary>
        /// Rewrites fonts, fills, borders, number formats and cell formats from the dictionaries in
        /// the same enumeration the ids were counted from, and sets each Count. One empty cell
        /// style format is added, and each cell format refers to it with FormatId 0. A fill id of
        /// -2 is written as 1, and a border id of -1 as 0 with ApplyBorder false.
        /// </summary>
        private static void CreateStylesheet()
        {
            WorkbookStylesPart wsp = wbpart.WorkbookStylesPart;
            if (wsp == null)
            {
                wsp = wbpart.AddNewPart<WorkbookStylesPart>();
                wsp.Stylesheet = new DocumentFormat.OpenXml.Spreadsheet.Stylesheet();
            }

            //フォント
            wsp.Stylesheet.Fonts = new Fonts();
            wsp.Stylesheet.Fonts.Count = 0;
            foreach (var d in StyleFontList)
            {
                wsp.Stylesheet.Fonts.AppendChild(d.Value);
                wsp.Stylesheet.Fonts.Count++;
            }
            //つめ
            wsp.Stylesheet.Fills = new Fills();
            wsp.Stylesheet.Fills.Count = 0;
            foreach (var f in StyleBkColorList)
            {
                wsp.Stylesheet.Fills.AppendChild(f.Value);
                wsp.Stylesheet.Fills.Count++;
            }

            //線
            wsp.Stylesheet.Borders = new Borders();
            wsp.Stylesheet.Borders.Count = 0;
            foreach (var b in StyleBorderList)
            {
                wsp.Stylesheet.Borders.AppendChild(b.Value);
                wsp.Stylesheet.Borders.Count++;
            }

            wsp.Stylesheet.CellStyleFormats = new CellStyleFormats();
            wsp.Stylesheet.CellStyleFormats.AppendChild(new CellFormat());

            wsp.Stylesheet.NumberingFormats = new NumberingFormats();
            wsp.Stylesheet.NumberingFormats.Count = 0;
            foreach (var n in StyleNumberingFormat)
            {
                wsp.Stylesheet.NumberingFormats.AppendChild(n.Value);
                wsp.Stylesheet.NumberingFormats.Count++;
            }

            wsp.Stylesheet.CellFormats = new CellFormats();
            wsp.Stylesheet.CellFormats.Count = 0;
            foreach (var style in StyleNumberList)
            {
                StyleNumberIndex sni = style.Value;
                CellFormat cellFormat = new CellFormat()
                {
                    FontId = (UInt32)sni.FontID,
                    FillId = (UInt32)(sni.FillId == -2 ? 1 : sni.FillId),
                    BorderId = (UInt32)(sni.BorderId == -1 ? 0 : sni.BorderId),
                    NumberFormatId = (UInt32)sni.NumberingID,
                    FormatId = 0,
                    Alignment = new Alignment()
                    {
                        Horizontal = sni.Horizontal,
                        Vertical = sni.Vertical,
                        ShrinkToFit = sni.ShrinkToFit,
                        WrapText = sni.WrapText
                    },
                    ApplyFont = true,
                    ApplyFill = true,
                    ApplyBorder = sni.BorderId != -1,
                    ApplyNumberFormat = true,
                    ApplyProtection = false,
                    ApplyAlignment = true
                };
                wsp.Stylesheet.CellFormats.AppendChild(cellFormat);
                wsp.Stylesheet.CellFormats.Count++;
            }
            wsp.Stylesheet.Save();
        }
        /// <summary>
        /// Makes the named sheet the active tab. Its zero-based position among the Sheet elements
        /// becomes the workbook view's ActiveTab. TabSelected is cleared on the worksheet parts and
        /// set on the part whose URI number is that position plus one, so position 0 selects
        /// /xl/worksheets/sheet1.xml. The workbook view also gets a WindowWidth of 800.
        /// </summary>
        private static void SelectSheet(string sheetName)
        {
            BuildUriPartDictionary();
            uint nIdx = GetSheetID(document.WorkbookPart, sheetName);
            ChangeActiveTab(document.WorkbookPart, nIdx);

            foreach (var key in UriPartDictionary)
            {
                if (key.Key.Contains("/xl/worksheets/sheet"))
                {
                    ChangeTabSelected((WorksheetPart)UriPartDictionary[key.Key], false);
                    if (key.Key == string.Format("/xl/worksheets/sheet{0}.xml", nIdx + 1))
                    {
                        ChangeTabSelected((WorksheetPart)UriPartDictionary[key.Key], true);
                    }
                }
            }
            wbpart.Workbook.Save();
        }
        /// <summary>
        /// 名のよりシートIDを検索
        /// </summary>
        /// <param name="wbPart"></param>
        /// <param name="sheetName"></param>
        /// <returns></returns>
        private static uint GetSheetID(WorkbookPart wbPart, string sheetName)
        {
            // Returns the zero-based position of the named sheet among the Sheet elements. It
            // returns 0 when no sheet has that name, so an unknown name selects the first tab.
            int nTarget = 0;
            var sheet = wbPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == sheetName);
            if (sheet != null)
            {
                nTarget = wbPart.Workbook.Descendants<Sheet>().ToList().IndexOf(sheet);
                if (nTarget < 0)
                {
                    nTarget = 0;
                }
            }
            return Convert.ToUInt32(nTarget);
        }

        /// <summary>
        /// Populates the URI part dictionary.
        /// </summary>
        private static void BuildUriPartDictionary()
        {
            // Walks the package's part tree breadth-first and records each part once by URI. A
            // part reachable through several relationships is queued only the first time, which
            // also ends the walk on cycles. Entries from earlier calls remain until Close clears
            // the dictionary.
            Queue<OpenXmlPartContainer> queue = new Queue<OpenXmlPartContainer>();
            queue.Enqueue(document);
            while (queue.Count > 0)
            {
                OpenXmlPartContainer container = queue.Dequeue();
                foreach (IdPartPair part in container.Parts)
                {
                    if (!UriPartDictionary.Keys.Contains(part.OpenXmlPart.Uri.ToString()))
                    {
                        UriPartDictionary.Add(part.OpenXmlPart.Uri.ToString(), part.OpenXmlPart);
                        queue.Enqueue(part.OpenXmlPart);
                    }
                }
            }
        }
        /// <summary>
        /// Change the new active tab to the specified index.
        /// </summary>
        /// <param name="workbookPart">WorkbookPart to update.</param>
        /// <param name="tabNumber">Index of tab to select.</param>
        private static void ChangeActiveTab(WorkbookPart workbookPart, uint tabNumber)
        {
            // Adds a BookViews element with one WorkbookView when the workbook has none, then sets
            // ActiveTab on the first view.
            Workbook wb = workbookPart.Workbook;

            if (wb.BookViews == null)
            {
                wb.BookViews = new BookViews();
                wb.BookViews.Append(new WorkbookView());
            }

            // Access its ActiveTab property.
            WorkbookView view = wb.BookViews.GetFirstChild<WorkbookView>();
            if (view.ActiveTab == null)
            {
                view.ActiveTab = new UInt32Value();
            }
            view.ActiveTab.Value = tabNumber;
            view.WindowWidth = 800;
        }
        /// <summary>
        /// Sets the flag on the first SheetView and saves that worksheet part. A worksheet without
        /// SheetViews is left as it is.
        /// </summary>
        private static void ChangeTabSelected(WorksheetPart worksheetPart, bool tabSelected)
        {
            var sheetViews = worksheetPart.Worksheet.GetFirstChild<SheetViews>();
            if (sheetViews != null)
            {
                var sheetView = sheetViews.GetFirstChild<SheetView>();
                if (sheetView != null)
                {
                    sheetView.TabSelected = tabSelected;
                    worksheetPart.Worksheet.Save();
                }
            }
        }

        /// <summary>
        /// Reads from the saved worksheet, not from the buffer, so values set with SetValue since
        /// the last flush are not seen. Returns an empty string for a missing cell and the cached
        /// result for a formula. Booleans come back as true or false, shared strings as their text,
        /// and other cells as their stored text, so numbers and dates appear as stored rather than
        /// as displayed.
        /// </summary>
        public static string GetValue(string columnName, Int16 rowIndex)
        {
            // セルを特定
            string cellReference = columnName + rowIndex;
            var foundCell = wspart.Worksheet.Descendants<Cell>().Where(c => c.CellReference == cellReference).FirstOrDefault();

            if (foundCell == null)
            {
                return "";
            }
            if (foundCell.CellFormula != null)
            {
                return foundCell.CellValue == null ? "" : foundCell.CellValue.Text;
            }

            // セルの値として保存されている文字列情報を取得する
            string retText = foundCell.InnerText;

            // セルの保存形式を判定して値を取得する
            if (foundCell.DataType != null)
            {
                switch (foundCell.DataType.Value)
                {
                    case CellValues.Boolean:
                        {
                            retText = (retText != "0").ToString().ToLower();
                        }
                        break;

                    case CellValues.SharedString:
                        {
                            // シェアードストリングテーブルを参照する
                            var sstPart = wbpart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                            if (sstPart != null && retText != "")
                            {
                                // The cell holds an index into the shared string table. The text
                                // of all runs is joined, and phonetic runs are left out so
                                // furigana readings do not appear.
                                retText = string.Concat(sstPart.SharedStringTable.ElementAt(int.Parse(retText)).Descendants<Text>().Where(t => !(t.Parent is PhoneticRun)).Select(t => t.Text));
                            }
                        }
                        break;


                }
            }
            return retText;
        }

        /// <summary>
        /// Excelのデータカウント取得
        /// </summary>
        /// <returns></returns>
        public static Int16 GetDataCount()
        {
            // Returns the RowIndex of the last Row element, which is the last row number rather
            // than a count: with rows 1, 2 and 5 present it returns 5. A sheet without rows gives
            // 0.
            Int16 ret = 0;
            Row lastRow = wspart.Worksheet.Descendants<Row>().LastOrDefault();
            if(lastRow != null)
            {
                ret = (Int16)lastRow.RowIndex.Value;
            }
            return ret;
        }
        /// <summary>
        /// Excel CSV出力
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static Boolean ToCsv(String fileName)
        {
            // Writes every cell of the current worksheet as Shift_JIS CSV, one line per row,
            // quoting every value and doubling inner quotes; values are resolved the same way as
            // in GetValue. Skipped columns become empty fields, but rows with no cells produce no
            // line, so line numbers need not match row numbers. Returns true once writing
            // completes; file errors surface as exceptions.
            Boolean ret = false;
            Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
            using (StreamWriter sw = new StreamWriter(fileName, false,enc))
            {
                Int16 PrevRowIndex = -1;
                Int16 PrevColIndex = 0;
                foreach (var cell in wspart.Worksheet.Descendants<Cell>())
                {
                    string retText = cell.InnerText;
                    if (cell.CellFormula != null)
                    {
                        retText = cell.CellValue == null ? "" : cell.CellValue.Text;
                    }
                    else if (cell.DataType != null)
                    {
                        switch (cell.DataType.Value)
                        {
                            case CellValues.Boolean:
                                {
                                    retText = (retText != "0").ToString().ToLower();
                                }
                                break;

                            case CellValues.SharedString:
                                {
                                    // シェアードストリングテーブルを参照する
                                    var sstPart = wbpart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                                    if (sstPart != null && retText != "")
                                    {
                                        retText = string.Concat(sstPart.SharedStringTable.ElementAt(int.Parse(retText)).Descendants<Text>().Where(t => !(t.Parent is PhoneticRun)).Select(t => t.Text));
                                    }
                                }
                                break;
                        }
                    }
                    Int16 rowInx = GetRowIndex(cell.CellReference.ToString());
                    Int16 ColInx = GetColumnIndexByName(cell.CellReference.ToString());
                    // PrevColIndex counts the separators already written in the row. Cells A1, C1
                    // and B2 therefore produce "a",,"c" and then ,"b": reaching column C (index 2)
                    // after A writes two commas.
                    if (rowInx != PrevRowIndex)
                    {
                        if (PrevRowIndex != -1)
                        {
                            sw.WriteLine("");
                        }
                        PrevRowIndex = rowInx;
                        PrevColIndex = 0;
                    }
                    // 空きセルの分も区切りを出す
                    for (; PrevColIndex < ColInx; PrevColIndex++)
                    {
                        sw.Write(",");
                    }
                    sw.Write("\"" + retText.Replace("\"", "\"\"") + "\"");
                }
                sw.WriteLine("");

                sw.Close();
            }
            ret = true;

            return ret;
        }
		
        /// <summary>
        /// SMTPサーバを使用してメール送信する
        /// SSLを使用する
        /// </summary>
        /// <param name="strFromAddress">送信元アドレス</param>
        /// <param name="strToAddress">送信先アドレス</param>
        /// <param name="strBCCAddress">BCCアドレス</param>
        /// <param name="strSMTPServerName">SMTPサーバ名</param>
        /// <param name="strSMTPUserID">SMTPユーザID</param>
        /// <param name="strSMTPUserPW">SMTPユーザパスワード</param>
        /// <param name="nSMTPPort">SMTPポート番号</param>
        /// <param name="nTLS">0以外: STARTTLS、0: SSL接続</param>
        /// <param name="strMailPath">添付ファイルパス</param>
        public static String SendMailSMTPforSSL(string strFromAddress, string strToAddress, string strBCCAddress,  string strSMTPServerName, string strSMTPUserID, string strSMTPUserPW, int nSMTPPort, int nTLS, string strMailPath)
        {
            //送信結果
            string strRet = "";

            // Connects with STARTTLS when nTLS is non-zero and with SSL from the start when it is
            // 0. It authenticates before the message file is checked, so a bad path is reported
            // only after a successful login. The sent message is rebuilt from the .eml file, and
            // only its subject and body are copied. Sender and recipient come from the arguments
            // or, when those are empty, from the file's first From and To.
            try
            {
                //SMTPサーバを使用するためのインスタンスを作成
                using (var client = new SmtpClient())
                {
                    //eml を送信する
                    client.Connect(strSMTPServerName, nSMTPPort, nTLS != 0 ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.SslOnConnect);
                    client.Authenticate(strSMTPUserID, strSMTPUserPW);
                    if (strMailPath != null && strMailPath != "" && System.IO.File.Exists(strMailPath))
                    {
                        MimeMessage emlMessage = MimeMessage.Load(strMailPath);

                        var message = new MimeMessage();
                        // 送信元・送信先は引数を優先し、空ならメールファイルのものを使う
                        message.From.Add(strFromAddress != null && strFromAddress != "" ? new MailboxAddress("", strFromAddress) : new MailboxAddress(emlMessage.From[0].Name, ((MailboxAddress)emlMessage.From[0]).Address));
                        message.To.Add(strToAddress != null && strToAddress != "" ? new MailboxAddress("", strToAddress) : new MailboxAddress(emlMessage.To[0].Name, ((MailboxAddress)emlMessage.To[0]).Address));
                        if (strBCCAddress != null && strBCCAddress != "")
                        {
                            message.Bcc.Add(new MailboxAddress("", strBCCAddress));
                        }

                        message.Subject = emlMessage.Subject;
                        message.Body = emlMessage.Body;

                        // A success returns "ok" followed by the server's reply. Failures return
                        // text that starts with "error", and an exception's message is appended to
                        // whatever result text was already set.
                        string strResponse = client.Send(message);
                        strRet = "ok " + strResponse;
                    }
                    else
                    {
                        strRet = "error mail file not found: " + strMailPath;
                    }
                    client.Disconnect(true);
                }
            }
            catch (System.Exception error)
            {
                strRet += "error " + error.Message;
            }
            return strRet;
        }

        // COM クライアント向け IExcelLib の実装（static メソッドを呼ぶ）
        bool IExcelLib.Open(string fileName, bool readOnly) { return Open(fileName, readOnly); }
        /// <summary>
        /// These members forward to static methods, so every COM instance works on the same open
        /// workbook and the same style state.
        /// </summary>
        void IExcelLib.Close() { Close(); }
        short IExcelLib.GetSheetCount() { return GetSheetCount(); }
        bool IExcelLib.CreateSheet(short nPage) { return CreateSheet(nPage); }
        bool IExcelLib.OpenSheet(short nPage) { return OpenSheet(nPage); }
        void IExcelLib.CloseSheet() { CloseSheet(); }
        bool IExcelLib.SetSheetName(string nName) { return SetSheetName(nName); }
        string IExcelLib.GetSheetName() { return GetSheetName(); }
        void IExcelLib.SetValue(string columnName, short rowIndex, string text) { SetValue(columnName, rowIndex, text); }
        void IExcelLib.SetValueEx(string columnName, short rowIndex, string text, int Horizontal, int Vertical, string formating) { SetValueEx(columnName, rowIndex, text, Horizontal, Vertical, formating); }
        void IExcelLib.SetBkColor(int rgb) { SetBkColor(rgb); }
        void IExcelLib.SetBkColorEx(string columnStart, short rowStart, string columnEnd, short rowEnd, int rgb) { SetBkColorEx(columnStart, rowStart, columnEnd, rowEnd, rgb); }
        void IExcelLib.SetTextColor(int rgb) { SetTextColor(rgb); }
        void IExcelLib.SetBold(bool flag) { SetBold(flag); }
        void IExcelLib.SetFontSize(int rgb) { SetFontSize(rgb); }
        void IExcelLib.SetFont(string fontName, int fontnsize, bool bold) { SetFont(fontName, fontnsize, bold); }
        void IExcelLib.SetFontEx(short columnStart, short rowStart, short columnEnd, short rowEnd, string fontName, short fontSize, bool bold) { SetFontEx(columnStart, rowStart, columnEnd, rowEnd, fontName, fontSize, bold); }
        void IExcelLib.SetHorizontal(int Horizontal) { SetHorizontal(Horizontal); }
        void IExcelLib.SetVertical(int Vertical) { SetVertical(Vertical); }
        void IExcelLib.SetColumnWidth(short Index, int Width) { SetColumnWidth(Index, Width); }
        void IExcelLib.SetLineHeight(short Index, int nHeight) { SetLineHeight(Index, nHeight); }
        void IExcelLib.SetMerge(string columnStart, short rowStart, string columnEnd, short rowEnd) { SetMerge(columnStart, rowStart, columnEnd, rowEnd); }
        void IExcelLib.Keisen(string columnStart, short rowStart, string columnEnd, short rowEnd, int style, short waku) { Keisen(columnStart, rowStart, columnEnd, rowEnd, style, waku); }
        void IExcelLib.FreezePanes(string columnName, short rowIndex) { FreezePanes(columnName, rowIndex); }
        void IExcelLib.ShrinkToFit(string columnName, short rowIndex, bool flag) { ShrinkToFit(columnName, rowIndex, flag); }
        void IExcelLib.ShrinkToFitEx(string columnStart, short rowStart, string columnEnd, short rowEnd, bool flag) { ShrinkToFitEx(columnStart, rowStart, columnEnd, rowEnd, flag); }
        void IExcelLib.WrapText(string columnName, short rowIndex, bool flag) { WrapText(columnName, rowIndex, flag); }
        void IExcelLib.WrapTextEx(string columnStart, short rowStart, string columnEnd, short rowEnd, bool flag) { WrapTextEx(columnStart, rowStart, columnEnd, rowEnd, flag); }
        short IExcelLib.GetLastSheet() { return GetLastSheet(); }
        string IExcelLib.GetValue(string columnName, short rowIndex) { return GetValue(columnName, rowIndex); }
        bool IExcelLib.OpenSheetName(string sheetName) { return OpenSheetName(sheetName); }
        short IExcelLib.GetDataCount() { return GetDataCount(); }
        bool IExcelLib.ToCsv(string columnName) { return ToCsv(columnName); }
        string IExcelLib.SendMailSMTPforSSL(string strFromAddress, string strToAddress, string strBCCAddress, string strSMTPServerName, string strSMTPUserID, string strSMTPUserPW, int nSMTPPort, int nTLS, string strMail)
        {
            return SendMailSMTPforSSL(strFromAddress, strToAddress, strBCCAddress, strSMTPServerName, strSMTPUserID, strSMTPUserPW, nSMTPPort, nTLS, strMail);
        }
    }
}
