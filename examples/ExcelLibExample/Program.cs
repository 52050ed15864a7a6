// ExcelLib の使用例: COM クライアントと同じく IExcelLib だけを通して使う
using System;
using System.IO;
using ExcelLib;

namespace ExcelLibExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // The accepted counts follow the usage line: 1 for the workbook alone, 7 when mail
            // settings follow (host, port, user, password, tls, mail file), 8 when a bcc address
            // is added as well.
            if (args.Length != 1 && args.Length != 7 && args.Length != 8)
            {
                Console.Error.WriteLine("usage: ExcelLibExample.exe book.xlsx [host port user password tls mail.eml [bcc]]");
                return 1;
            }
            string path = args[0];
            IExcelLib excel = new ExcelLib.ExcelLib();

            // The write pass opens with false and the later read pass with true; if this first
            // open fails, the program exits with 1 and prints nothing itself.
            if (!excel.Open(path, false))
            {
                return 1;
            }
            excel.CreateSheet(1);
            excel.SetSheetName("売上");
            // Bold is switched on only around the three header writes and switched off before the
            // data rows.
            excel.SetBold(true);
            excel.SetValue("A", 1, "品名");
            excel.SetValue("B", 1, "数量");
            excel.SetValue("C", 1, "日付");
            excel.SetBold(false);
            excel.SetBkColorEx("A", 1, "C", 1, 0xCCE5FF);
            excel.SetValue("A", 2, "りんご");
            excel.SetValue("B", 2, "1,200");
            excel.SetValue("C", 2, "2026/12/10");
            excel.SetValue("A", 3, "みかん");
            excel.SetValue("B", 3, "350");
            excel.SetValue("C", 3, "2026/12/11");
            excel.Keisen("A", 1, "C", 3, 1, 0);
            // A5 is the top-left cell of the merged range A5:C5, so the text goes into that cell.
            excel.SetMerge("A", 5, "C", 5);
            excel.SetValue("A", 5, "ExcelLib example");
            // Each sheet is created, filled and closed in turn, and the book is closed before it
            // is reopened for reading.
            excel.CloseSheet();
            excel.CreateSheet(2);
            excel.SetSheetName("メモ");
            excel.SetValue("A", 1, "second sheet");
            excel.CloseSheet();
            excel.Close();

            excel.Open(path, true);
            excel.OpenSheet(1);
            Console.WriteLine(excel.GetSheetName() + ": " + excel.GetValue("A", 1) + "=" + excel.GetValue("A", 2) + ", "
                + excel.GetValue("B", 1) + "=" + excel.GetValue("B", 2) + ", " + excel.GetValue("A", 5));
            Console.WriteLine("data count: " + excel.GetDataCount());
            // For example, book.xlsx becomes book.csv in the same folder.
            string csv = Path.ChangeExtension(path, ".csv");
            Console.WriteLine("csv: " + csv + " " + excel.ToCsv(csv));
            excel.Close();

            if (args.Length > 1)
            {
                // With exactly 7 arguments there is no bcc, so an empty string is passed.
                string bcc = args.Length > 7 ? args[7] : "";
                // The port and tls values go through int.Parse, which throws FormatException on
                // non-numeric text; nothing here catches it.
                Console.WriteLine(excel.SendMailSMTPforSSL("", "", bcc, args[1], args[3], args[4], int.Parse(args[2]), int.Parse(args[5]), args[6]));
            }
            // Exit code 0 does not depend on the results of ToCsv or the mail send, which are only
            // printed.
            return 0;
        }
    }
}
