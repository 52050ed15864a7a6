/*
 * Tests ExcelLib's static workbook API by writing files through it and inspecting them with the
 * Open XML SDK, or by building workbooks with the SDK and reading them through ExcelLib. Each test
 * gets a fresh temporary directory, removed with its contents in Dispose. The helpers follow a
 * cell's style chain: the cell's StyleIndex picks a CellFormat, whose ids pick a Font, Fill,
 * Border or NumberingFormat. Calls follow the order Open, CreateSheet or OpenSheet, setters,
 * CloseSheet, Close, and several tests reopen a file to check that existing content and styles
 * survive.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using Xunit;

// ExcelLib は状態を static に持つので、テストは並列に走らせない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelLib.Tests
{
    public class WorkbookTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ExcelLibTests", Guid.NewGuid().ToString("N"));

        public WorkbookTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Closing first releases the workbook file before its directory is deleted, and the
            // next test starts with no book open even after a failure.
            ExcelLib.Close();
            Directory.Delete(dir, true);
        }

        string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        static Cell CellAt(SpreadsheetDocument doc, string reference)
        {
            // Looks only in the first worksheet; Single throws when the reference is missing or
            // repeated.
            return FirstWorksheet(doc).Descendants<Cell>().Single(c => c.CellReference == reference);
        }

        static CellFormat FormatOf(SpreadsheetDocument doc, string reference)
        {
            Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
            // StyleIndex is a zero-based position in CellFormats, so a cell without one throws
            // here.
            return styles.CellFormats.Elements<CellFormat>().ElementAt((int)CellAt(doc, reference).StyleIndex.Value);
        }

        static Font FontOf(SpreadsheetDocument doc, string reference)
        {
            Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
            return styles.Fonts.Elements<Font>().ElementAt((int)FormatOf(doc, reference).FontId.Value);
        }

        static string FillColorOf(SpreadsheetDocument doc, string reference)
        {
            Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
            // Reads the RGB foreground of the cell's pattern fill; a fill without one throws.
            return styles.Fills.Elements<Fill>().ElementAt((int)FormatOf(doc, reference).FillId.Value).PatternFill.ForegroundColor.Rgb;
        }

        static string FormatCodeOf(SpreadsheetDocument doc, string reference)
        {
            uint id = FormatOf(doc, reference).NumberFormatId.Value;
            Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
            // Only custom formats listed in NumberingFormats are found; a built-in format id makes
            // First throw.
            return styles.NumberingFormats.Elements<NumberingFormat>().First(n => n.NumberFormatId.Value == id).FormatCode;
        }

        static Worksheet FirstWorksheet(SpreadsheetDocument doc)
        {
            Sheet first = doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().First();
            // The sheet is resolved through its relationship id, and "first" means first in
            // workbook order, not lowest SheetId.
            return ((WorksheetPart)doc.WorkbookPart.GetPartById(first.Id)).Worksheet;
        }

        [Fact]
        public void CreatesWorkbookWithNamedSheets()
        {
            string path = PathOf("book.xlsx");
            // With false the file need not exist yet; the new book can be read back after Close.
            Assert.True(ExcelLib.Open(path, false));
            Assert.True(ExcelLib.CreateSheet(1));
            Assert.True(ExcelLib.SetSheetName("Data"));
            Assert.True(ExcelLib.CreateSheet(2));
            // Naming the second sheet "Data" again yields "Data(2)" because the name is already
            // taken.
            Assert.True(ExcelLib.SetSheetName("Data"));
            Assert.Equal("Data(2)", ExcelLib.GetSheetName());
            ExcelLib.CloseSheet();
            // After CloseSheet no sheet is current, so renaming fails.
            Assert.False(ExcelLib.SetSheetName("NoSheet"));
            ExcelLib.Close();

            Assert.True(ExcelLib.Open(path, true));
            Assert.Equal(2, ExcelLib.GetSheetCount());
            // For this two-sheet book GetLastSheet is expected to return 3, one more than
            // GetSheetCount.
            Assert.Equal(3, ExcelLib.GetLastSheet());
            Assert.True(ExcelLib.OpenSheet(1));
            Assert.Equal("Data", ExcelLib.GetSheetName());
            Assert.True(ExcelLib.OpenSheet(2));
            Assert.Equal("Data(2)", ExcelLib.GetSheetName());
        }

        [Fact]
        public void WritesValuesWithTheirTypesAndFormats()
        {
            string path = PathOf("values.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            // SetValue picks the cell type from the text: "abc" becomes a string, "123" and "1.5"
            // numbers, "1,234" the number 1234 with format #,##0, "2026/12/10" a Date cell with
            // ISO text and yyyy/m/d, "12:30" a day fraction with [h]:mm, and a leading "=" a
            // formula stored without it.
            ExcelLib.SetValue("A", 1, "abc");
            ExcelLib.SetValue("B", 1, "123");
            ExcelLib.SetValue("C", 1, "1.5");
            ExcelLib.SetValue("D", 1, "1,234");
            ExcelLib.SetValue("E", 1, "2026/12/10");
            ExcelLib.SetValue("F", 1, "12:30");
            ExcelLib.SetValue("G", 1, "=B1+1");
            // The numeric arguments 3 and 10 give right and top alignment, and "0.000" becomes a
            // custom number format.
            ExcelLib.SetValueEx("H", 1, "2.5", 3, 10, "0.000");
            // SetValueEx still treats "=" text as a formula while applying its format.
            ExcelLib.SetValueEx("I", 1, "=B1*2", 0, 0, "0.0");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Assert.Equal(CellValues.String, CellAt(doc, "A1").DataType.Value);
                Assert.Equal("abc", CellAt(doc, "A1").CellValue.Text);
                Assert.Equal(CellValues.Number, CellAt(doc, "B1").DataType.Value);
                Assert.Equal("123", CellAt(doc, "B1").CellValue.Text);
                // The invariant culture keeps "." as the decimal separator whatever the machine's
                // culture.
                Assert.Equal(1.5, double.Parse(CellAt(doc, "C1").CellValue.Text, System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal("1234", CellAt(doc, "D1").CellValue.Text);
                Assert.Equal("#,##0", FormatCodeOf(doc, "D1"));
                Assert.Equal(CellValues.Date, CellAt(doc, "E1").DataType.Value);
                Assert.StartsWith("2026-12-10", CellAt(doc, "E1").CellValue.Text);
                Assert.Equal("yyyy/m/d", FormatCodeOf(doc, "E1"));
                Assert.Equal(CellValues.Number, CellAt(doc, "F1").DataType.Value);
                // 12:30 is 12.5 hours, so 12.5 / 24 ≈ 0.520833333 of a day, compared to 9 decimal
                // places.
                Assert.Equal(12.5 / 24, double.Parse(CellAt(doc, "F1").CellValue.Text, System.Globalization.CultureInfo.InvariantCulture), 9);
                Assert.Equal("[h]:mm", FormatCodeOf(doc, "F1"));
                Assert.Equal("B1+1", CellAt(doc, "G1").CellFormula.Text);
                Assert.Equal("B1*2", CellAt(doc, "I1").CellFormula.Text);
                Assert.Equal("0.000", FormatCodeOf(doc, "H1"));
                Assert.Equal(HorizontalAlignmentValues.Right, FormatOf(doc, "H1").Alignment.Horizontal.Value);
                Assert.Equal(VerticalAlignmentValues.Top, FormatOf(doc, "H1").Alignment.Vertical.Value);
            }
        }

        [Fact]
        public void StylesCells()
        {
            string path = PathOf("styles.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            // Bold, color and size set here apply to each later SetValue until they are changed.
            ExcelLib.SetBold(true);
            // The color is given as 0xRRGGBB and stored as six hex digits, here "FF0000".
            ExcelLib.SetTextColor(0xFF0000);
            ExcelLib.SetFontSize(14);
            ExcelLib.SetValue("A", 1, "header");
            // SetFont sets name, size and bold together, so A2 is not bold although A1 was.
            ExcelLib.SetFont("Arial", 12, false);
            ExcelLib.SetValue("A", 2, "arial");
            // The range 2,1 to 2,1 is cell B1, which gets the Meiryo font though no value is ever
            // written there.
            ExcelLib.SetFontEx(2, 1, 2, 1, "Meiryo", 9, true);
            ExcelLib.SetBkColor(0xCCFFCC);
            ExcelLib.SetHorizontal(2);
            // SetHorizontal(2) gives center and SetVertical(0) top alignment on cells written
            // afterwards, here C1.
            ExcelLib.SetVertical(0);
            ExcelLib.SetValue("C", 1, "green");
            // The Ex variants act on a rectangle given by two corners, both inclusive, so D1 to E2
            // covers four cells.
            ExcelLib.SetBkColorEx("D", 1, "E", 2, 0xFFFF00);
            ExcelLib.ShrinkToFit("A", 3, true);
            ExcelLib.ShrinkToFitEx("B", 3, "C", 3, true);
            ExcelLib.WrapText("A", 4, true);
            ExcelLib.WrapTextEx("B", 4, "C", 4, true);
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Font header = FontOf(doc, "A1");
                Assert.NotNull(header.Bold);
                Assert.Equal("FF0000", header.Color.Rgb.Value);
                Assert.Equal(14, header.FontSize.Val.Value);
                Font arial = FontOf(doc, "A2");
                Assert.Equal("Arial", arial.FontName.Val.Value);
                Assert.Equal(12, arial.FontSize.Val.Value);
                Assert.Null(arial.Bold);
                Font meiryo = FontOf(doc, "B1");
                Assert.Equal("Meiryo", meiryo.FontName.Val.Value);
                Assert.Equal(9, meiryo.FontSize.Val.Value);
                Assert.NotNull(meiryo.Bold);
                Assert.Equal("CCFFCC", FillColorOf(doc, "C1"));
                Assert.Equal(HorizontalAlignmentValues.Center, FormatOf(doc, "C1").Alignment.Horizontal.Value);
                Assert.Equal(VerticalAlignmentValues.Top, FormatOf(doc, "C1").Alignment.Vertical.Value);
                Assert.All(new[] { "D1", "E1", "D2", "E2" }, r => Assert.Equal("FFFF00", FillColorOf(doc, r)));
                Assert.All(new[] { "A3", "B3", "C3" }, r => Assert.True(FormatOf(doc, r).Alignment.ShrinkToFit.Value));
                Assert.All(new[] { "A4", "B4", "C4" }, r => Assert.True(FormatOf(doc, r).Alignment.WrapText.Value));
                // A1 was written before any wrap call, so its alignment keeps WrapText false.
                Assert.False(FormatOf(doc, "A1").Alignment.WrapText.Value);
            }
        }

        [Fact]
        public void LaysOutSheet()
        {
            string path = PathOf("layout.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            ExcelLib.SetValue("A", 1, "x");
            // Column 2 is B, giving one Column element with Min and Max both 2.
            ExcelLib.SetColumnWidth(2, 20);
            // The row height also sets CustomHeight, as the assertions check.
            ExcelLib.SetLineHeight(1, 30);
            // The overlapping merges A3:B4 and A3:C3 end up as the single merged range A3:C4.
            ExcelLib.SetMerge("A", 3, "B", 4);
            ExcelLib.SetMerge("A", 3, "C", 3);
            // Freezing at B2 splits off one column and one row, giving a frozen pane whose
            // top-left cell is B2.
            ExcelLib.FreezePanes("B", 2);
            ExcelLib.CloseSheet();
            ExcelLib.CreateSheet(2);
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            // Opened editable, the SDK saves the inserted SheetViews when the document is
            // disposed.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
            {
                // Close は最初のシートを選択状態にする
                Assert.True(FirstWorksheet(doc).Descendants<SheetView>().Single().TabSelected.Value);
                // Excel で保存したシートのように選択範囲だけのビューを持たせる
                Sheet second = doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Last();
                ((WorksheetPart)doc.WorkbookPart.GetPartById(second.Id)).Worksheet.InsertAt(new SheetViews(new SheetView(new Selection() { ActiveCell = "A1" }) { WorkbookViewId = 0 }), 0);
            }
            // The reopened second sheet already starts with a SheetViews element, so the pane and
            // column width are added to a sheet that has existing content.
            ExcelLib.Open(path, false);
            ExcelLib.OpenSheet(2);
            ExcelLib.FreezePanes("A", 2);
            ExcelLib.SetColumnWidth(1, 10);
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                // Only the first sheet's layout is inspected here; the second sheet is covered by
                // validation alone.
                Worksheet ws = FirstWorksheet(doc);
                Column col = ws.Descendants<Column>().Single();
                Assert.Equal(2u, col.Min.Value);
                Assert.Equal(2u, col.Max.Value);
                Assert.Equal(20, col.Width.Value);
                Row row = ws.Descendants<Row>().Single(r => r.RowIndex.Value == 1);
                Assert.Equal(30, row.Height.Value);
                Assert.True(row.CustomHeight.Value);
                Assert.Equal("A3:C4", ws.Descendants<MergeCell>().Single().Reference.Value);
                Pane pane = ws.Descendants<Pane>().Single();
                Assert.Equal(1, pane.HorizontalSplit.Value);
                Assert.Equal(1, pane.VerticalSplit.Value);
                Assert.Equal("B2", pane.TopLeftCell.Value);
                Assert.Equal(PaneStateValues.Frozen, pane.State.Value);
                // 開いたシートに枠固定と列幅を設定しても要素の順序は正しい
                Assert.DoesNotContain(new OpenXmlValidator().Validate(doc), e => e.Part is WorksheetPart);
            }
        }

        [Fact]
        public void DrawsBorders()
        {
            string path = PathOf("borders.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            ExcelLib.SetValue("A", 1, "x");
            // Style 1 with 0 draws thin lines on all four sides of every cell in A1:B2.
            ExcelLib.Keisen("A", 1, "B", 2, 1, 0);
            // Each call on D1 sets one side and keeps the earlier ones: 2 with 7 gives medium
            // left, 5 with 8 thick top, 3 with 9 dashed bottom and 4 with 10 dotted right.
            ExcelLib.Keisen("D", 1, "D", 1, 2, 7);
            ExcelLib.Keisen("D", 1, "D", 1, 5, 8);
            ExcelLib.Keisen("D", 1, "D", 1, 3, 9);
            ExcelLib.Keisen("D", 1, "D", 1, 4, 10);
            ExcelLib.CloseSheet();
            ExcelLib.CreateSheet(2);
            // A border on a sheet without values still creates cell F1 to carry the style.
            ExcelLib.Keisen("F", 1, "F", 1, 1, 0);
            ExcelLib.CloseSheet();
            ExcelLib.CreateSheet(3);
            ExcelLib.SetValue("A", 1, "x");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            // 開いたシートに罫線だけを引いても保存される
            ExcelLib.Open(path, false);
            ExcelLib.OpenSheet(3);
            // B2 is added after the existing A1, and the saved cells appear as A1 then B2.
            ExcelLib.Keisen("B", 2, "B", 2, 1, 0);
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                // The border list belongs to the workbook, so border ids from every sheet resolve
                // against this one array.
                Border[] borders = doc.WorkbookPart.WorkbookStylesPart.Stylesheet.Borders.Elements<Border>().ToArray();
                Assert.All(new[] { "A1", "B1", "A2", "B2" }, r =>
                {
                    Border b = borders[FormatOf(doc, r).BorderId.Value];
                    Assert.Equal(BorderStyleValues.Thin, b.TopBorder.Style.Value);
                    Assert.Equal(BorderStyleValues.Thin, b.BottomBorder.Style.Value);
                    Assert.Equal(BorderStyleValues.Thin, b.LeftBorder.Style.Value);
                    Assert.Equal(BorderStyleValues.Thin, b.RightBorder.Style.Value);
                });
                Border d1 = borders[FormatOf(doc, "D1").BorderId.Value];
                Assert.Equal(BorderStyleValues.Medium, d1.LeftBorder.Style.Value);
                Assert.Equal(BorderStyleValues.Thick, d1.TopBorder.Style.Value);
                Assert.Equal(BorderStyleValues.Dashed, d1.BottomBorder.Style.Value);
                Assert.Equal(BorderStyleValues.Dotted, d1.RightBorder.Style.Value);
                Sheet[] all = doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().ToArray();
                Cell f1 = ((WorksheetPart)doc.WorkbookPart.GetPartById(all[1].Id)).Worksheet.Descendants<Cell>().Single();
                Border f1Border = borders[doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats.Elements<CellFormat>().ElementAt((int)f1.StyleIndex.Value).BorderId.Value];
                Assert.Equal(BorderStyleValues.Thin, f1Border.TopBorder.Style.Value);
                Cell[] third = ((WorksheetPart)doc.WorkbookPart.GetPartById(all[2].Id)).Worksheet.Descendants<Cell>().ToArray();
                Assert.Equal(new[] { "A1", "B2" }, third.Select(c => c.CellReference.Value));
                Border b2Border = borders[doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats.Elements<CellFormat>().ElementAt((int)third[1].StyleIndex.Value).BorderId.Value];
                Assert.Equal(BorderStyleValues.Thin, b2Border.TopBorder.Style.Value);
            }
        }
        [Fact]
        public void ReadsWorkbook()
        {
            string path = PathOf("read.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook(new Sheets());
                SharedStringTablePart sst = wb.AddNewPart<SharedStringTablePart>();
                // Two runs, "sha" and "red", plus phonetic text; GetValue is expected to join the
                // runs to "shared" and leave out the phonetic text.
                sst.SharedStringTable = new SharedStringTable(new SharedStringItem(new Run(new Text("sha")), new Run(new Text("red")),
                    new PhoneticRun(new Text("シェアード")) { BaseTextStartIndex = 0, EndingBaseIndex = 2 }));
                string[] names = { "First", "Second" };
                for (int i = 0; i < names.Length; i++)
                {
                    WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                    // A1 has no DataType, which the format treats as a number, and it reads back
                    // as "42".
                    ws.Worksheet = new Worksheet(new SheetData(
                        new Row(
                            new Cell { CellReference = "A1", CellValue = new CellValue("42") },
                            new Cell { CellReference = "B1", DataType = CellValues.String, CellValue = new CellValue("plain") }) { RowIndex = 1 },
                        new Row(
                            new Cell { CellReference = "A3", DataType = CellValues.SharedString, CellValue = new CellValue("0") }) { RowIndex = 3 }));
                    wb.Workbook.Sheets.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = (uint)(i + 1), Name = names[i] });
                }
            }

            Assert.True(ExcelLib.Open(path, true));
            Assert.True(ExcelLib.OpenSheet(1));
            Assert.Equal("First", ExcelLib.GetSheetName());
            Assert.Equal("42", ExcelLib.GetValue("A", 1));
            Assert.Equal("plain", ExcelLib.GetValue("B", 1));
            Assert.Equal("shared", ExcelLib.GetValue("A", 3));
            // A cell that does not exist reads as an empty string.
            Assert.Equal("", ExcelLib.GetValue("C", 1));
            // Three cells hold values: A1, B1 and A3.
            Assert.Equal(3, ExcelLib.GetDataCount());
            Assert.True(ExcelLib.ToCsv(PathOf("read.csv")));
            // The CSV is encoded as Shift_JIS, and its last row is the quoted A3 text followed by
            // Environment.NewLine.
            Assert.EndsWith("\"shared\"" + Environment.NewLine, File.ReadAllText(PathOf("read.csv"), Encoding.GetEncoding("Shift_JIS")));
            Assert.True(ExcelLib.OpenSheetName("Second"));
            Assert.Equal("Second", ExcelLib.GetSheetName());
            // Only two sheets exist, so sheet 3 and an unknown name both return false.
            Assert.False(ExcelLib.OpenSheet(3));
            Assert.False(ExcelLib.OpenSheetName("Third"));
            ExcelLib.Close();

            // Open returns false both for a missing file and for a file that is not a workbook.
            Assert.False(ExcelLib.Open(PathOf("missing.xlsx"), true));
            string text = PathOf("text.xlsx");
            File.WriteAllText(text, "not a workbook");
            Assert.False(ExcelLib.Open(text, true));
        }

        [Fact]
        public void ExportsSheetToShiftJisCsv()
        {
            string path = PathOf("csv.xlsx");
            string csv = PathOf("out.csv");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            ExcelLib.SetValue("A", 1, "名前");
            ExcelLib.SetValue("C", 1, "123");
            ExcelLib.SetValue("B", 2, "say \"hi\"");
            ExcelLib.SetValue("C", 2, "1.5");
            ExcelLib.SetValue("A", 3, "=C1*2");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            ExcelLib.Open(path, true);
            ExcelLib.OpenSheet(1);
            // The formula cell has no cached result, so it reads back as an empty string.
            Assert.Equal("", ExcelLib.GetValue("A", 3));
            Assert.True(ExcelLib.ToCsv(csv));
            ExcelLib.Close();

            string nl = Environment.NewLine;
            Encoding sjis = Encoding.GetEncoding("Shift_JIS");
            // Every written value is quoted, numbers included, with inner quotes doubled; absent
            // cells are empty fields; each row stops after its last cell, so row 3 is only "" for
            // the formula.
            Assert.Equal(sjis.GetBytes("\"名前\",,\"123\"" + nl + ",\"say \"\"hi\"\"\",\"1.5\"" + nl + "\"\"" + nl), File.ReadAllBytes(csv));
        }

        [Theory]
        [InlineData("A", 0)]
        [InlineData("Z", 25)]
        [InlineData("AA", 26)]
        [InlineData("ZZ", 701)]
        [InlineData("AAA", 702)]
        public void ConvertsColumnNamesAndIndexes(string name, short index)
        {
            // Column indexes are zero-based: the names A to ZZ number 26 + 26 × 26 = 702, so ZZ is
            // 701 and AAA is 702; the row number is parsed from the same reference.
            Assert.Equal(index, ExcelLib.GetColumnIndexByName(name + "12"));
            Assert.Equal(name, ExcelLib.GetColumnNameByIndex(index));
            Assert.Equal(12, ExcelLib.GetRowIndex(name + "12"));
        }

        [Fact]
        public void ReusesStylesAlsoAfterReopening()
        {
            string path = PathOf("reuse.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            ExcelLib.SetBold(true);
            ExcelLib.SetBkColor(0xFFCC00);
            ExcelLib.SetValue("A", 1, "a");
            ExcelLib.SetBold(false);
            ExcelLib.SetValue("B", 1, "b");
            ExcelLib.SetBold(true);
            ExcelLib.SetValue("C", 1, "c");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            int fonts, fills, formats;
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                // Equal style combinations share one CellFormat: A1 and C1 get the same index,
                // while B1, not bold, gets another.
                Assert.Equal(CellAt(doc, "A1").StyleIndex.Value, CellAt(doc, "C1").StyleIndex.Value);
                Assert.NotEqual(CellAt(doc, "A1").StyleIndex.Value, CellAt(doc, "B1").StyleIndex.Value);
                Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
                fonts = styles.Fonts.Elements<Font>().Count();
                fills = styles.Fills.Elements<Fill>().Count();
                formats = styles.CellFormats.Elements<CellFormat>().Count();
            }

            // After reopening, the same bold and fill must map to A1's existing CellFormat without
            // adding any font, fill or format.
            Assert.True(ExcelLib.Open(path, false));
            Assert.True(ExcelLib.OpenSheet(1));
            ExcelLib.SetBold(true);
            ExcelLib.SetBkColor(0xFFCC00);
            ExcelLib.SetValue("A", 2, "d");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Assert.Equal(CellAt(doc, "A1").StyleIndex.Value, CellAt(doc, "A2").StyleIndex.Value);
                Stylesheet styles = doc.WorkbookPart.WorkbookStylesPart.Stylesheet;
                Assert.Equal(fonts, styles.Fonts.Elements<Font>().Count());
                Assert.Equal(fills, styles.Fills.Elements<Fill>().Count());
                Assert.Equal(formats, styles.CellFormats.Elements<CellFormat>().Count());
            }
        }
        [Fact]
        public void WritesIntoExistingRowsOfReopenedSheet()
        {
            string path = PathOf("rows.xlsx");
            ExcelLib.Open(path, false);
            ExcelLib.CreateSheet(1);
            ExcelLib.SetValue("A", 1, "a");
            ExcelLib.SetValue("C", 1, "c");
            ExcelLib.SetValue("A", 3, "x");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            // CloseSheet を呼ばずに Close しても書いた値は残る
            Assert.True(ExcelLib.Open(path, false));
            Assert.True(ExcelLib.OpenSheet(1));
            // B1 goes between the existing A1 and C1, and row 2 between rows 1 and 3, so cells and
            // rows must stay in order.
            ExcelLib.SetValue("B", 1, "b");
            ExcelLib.SetValue("C", 1, "c2");
            ExcelLib.SetValue("A", 2, "y");
            // Styling A3 must keep its existing value "x".
            ExcelLib.ShrinkToFit("A", 3, true);
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Row[] rows = FirstWorksheet(doc).Descendants<Row>().ToArray();
                Assert.Equal(new uint[] { 1, 2, 3 }, rows.Select(r => r.RowIndex.Value));
                Assert.Equal(new[] { "A1", "B1", "C1" }, rows[0].Elements<Cell>().Select(c => c.CellReference.Value));
                Assert.Equal("c2", CellAt(doc, "C1").CellValue.Text);
                Assert.Equal("x", CellAt(doc, "A3").CellValue.Text);
                Assert.True(FormatOf(doc, "A3").Alignment.ShrinkToFit.Value);
            }
        }

        [Fact]
        public void KeepsDuplicateStylesOfExistingFile()
        {
            string path = PathOf("duplicates.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook(new Sheets());
                // Each list has three entries, with borders 0 and 1 alike and formats 0 and 1
                // alike; A1 uses format 2 with a bold font, a theme fill and a thin left border.
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                    new Fonts(new Font(new FontSize { Val = 11 }), new Font(new Italic(), new FontSize { Val = 11 }), new Font(new Bold(), new FontSize { Val = 11 })),
                    new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                        new Fill(new PatternFill(new ForegroundColor { Theme = 4 }) { PatternType = PatternValues.Solid })),
                    new Borders(new Border(), new Border(), new Border(new LeftBorder { Style = BorderStyleValues.Thin })),
                    new CellFormats(new CellFormat(), new CellFormat(), new CellFormat { FontId = 2, FillId = 2, BorderId = 2 }));
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(new SheetData(new Row(new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("bold"), StyleIndex = 2 }) { RowIndex = 1 }));
                wb.Workbook.Sheets.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "S" });
            }

            Assert.True(ExcelLib.Open(path, false));
            Assert.True(ExcelLib.OpenSheet(1));
            // Adding a red style must leave A1's format pointing at the same font, fill and
            // border, so existing entries are neither merged nor renumbered.
            ExcelLib.SetTextColor(0xFF0000);
            ExcelLib.SetValue("A", 2, "red");
            ExcelLib.CloseSheet();
            ExcelLib.Close();

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Assert.NotNull(FontOf(doc, "A1").Bold);
                Assert.Equal(4u, doc.WorkbookPart.WorkbookStylesPart.Stylesheet.Fills.Elements<Fill>().ElementAt((int)FormatOf(doc, "A1").FillId.Value).PatternFill.ForegroundColor.Theme.Value);
                Assert.Equal(BorderStyleValues.Thin, doc.WorkbookPart.WorkbookStylesPart.Stylesheet.Borders.Elements<Border>().ElementAt((int)FormatOf(doc, "A1").BorderId.Value).LeftBorder.Style.Value);
                Assert.Equal("FF0000", FontOf(doc, "A2").Color.Rgb.Value);
                Assert.NotEqual(CellAt(doc, "A1").StyleIndex.Value, CellAt(doc, "A2").StyleIndex.Value);
            }
        }

        [Fact]
        public void RoundTripsThroughComInterface()
        {
            // Runs the write and read path through the IExcelLib interface instead of the static
            // methods.
            IExcelLib excel = new ExcelLib();
            string path = PathOf("com.xlsx");
            Assert.True(excel.Open(path, false));
            Assert.True(excel.CreateSheet(1));
            Assert.True(excel.SetSheetName("COM"));
            excel.SetValue("A", 1, "com");
            excel.SetValue("B", 2, "7");
            excel.CloseSheet();
            excel.Close();

            Assert.True(excel.Open(path, true));
            Assert.True(excel.OpenSheetName("COM"));
            Assert.Equal("com", excel.GetValue("A", 1));
            Assert.Equal("7", excel.GetValue("B", 2));
            // Two cells hold values, A1 and B2.
            Assert.Equal(2, excel.GetDataCount());
        }
    }
}
