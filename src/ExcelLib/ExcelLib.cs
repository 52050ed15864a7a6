/*
 * Declares a dual COM interface for working with workbooks, sheets, cell values and formatting,
 * and for sending mail over SMTP. The explicit Guid fixes the interface identity instead of
 * letting one be generated.
 */
using System;
using MimeKit;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using System.Windows;

using System.Runtime.InteropServices;


namespace ExcelLib
{
	/// <summary>
	/// InterfaceIsDual exposes the members both through IDispatch, for late-bound script callers,
	/// and through a vtable, for early-bound callers.
	/// </summary>
	[Guid("C413C79D-BB72-4438-9806-E51F63D9A455")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[ComVisible(true)]
	public interface IExcelLib
	{
		bool Open(string fileName, bool readOnly);
		void Close();
		short GetSheetCount();
		bool CreateSheet(short nPage);
		bool OpenSheet(short nPage);
		void CloseSheet();
		bool SetSheetName(string nName);
		string GetSheetName();
		/// <summary>
		/// Cells are addressed by a column name string plus a short row index, so rows above 32767,
		/// the Int16 maximum, cannot be passed.
		/// </summary>
		void SetValue(string columnName, short rowIndex, string text);
		void SetValueEx(string columnName, short rowIndex, string text, int Horizontal, int Vertical, string formating);
		void SetBkColor(int rgb);
		void SetBkColorEx(string columnStart, short rowStart,string columnEnd, short rowEnd, int rgb);
		void SetTextColor(int rgb);
		void SetBold(bool flag);
		void SetFontSize(int rgb);
		void SetFont(string fontName, int fontnsize, bool bold);
		/// <summary>
		/// Unlike the other range methods, this one takes its column bounds as short numbers rather
		/// than column names.
		/// </summary>
		void SetFontEx(short columnStart, short rowStart, short columnEnd, short rowEnd,  string fontName, short fontSize, bool bold);
		void SetHorizontal(int Horizontal);
		void SetVertical(int Vertical);
		void SetColumnWidth(short Index, int Width);
		void SetLineHeight(short Index, int nHeight);
		void SetMerge(string columnStart,short rowStart, string columnEnd, short rowEnd);
		void Keisen(string columnStart, short rowStart, string columnEnd, short rowEnd,int style, short waku);
		void FreezePanes(string columnName, short rowIndex);
		void ShrinkToFit(string columnName, short rowIndex, bool flag);
		void ShrinkToFitEx(string columnStart, short rowStart, string columnEnd, short rowEnd, bool flag);
		void WrapText(string columnName, short rowIndex, bool flag);
		void WrapTextEx(string columnStart, short rowStart, string columnEnd, short rowEnd, bool flag);
		short GetLastSheet();
		string GetValue(string columnName, short rowIndex);
		bool OpenSheetName(string sheetName);
		short GetDataCount();
		bool ToCsv(string columnName);
		/// <summary>
		/// The server, credentials, port and TLS choice arrive as separate arguments, and the
		/// result comes back as a string.
		/// </summary>
		string SendMailSMTPforSSL(string strFromAddress
			  , string strToAddress
			  , string strBCCAddress
			  , string strSMTPServerName
			  , string strSMTPUserID
			  , string strSMTPUserPW
			  , int nSMTPPort
			  , int nTLS
			  , string strMail);
	}
}
