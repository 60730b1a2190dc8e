/*
 * Writes document time-tracking rows to an Excel workbook through ClosedXML. A caller opens or
 * creates the workbook, picks a worksheet, adds headers only to an empty sheet, writes a row after
 * the last used one, then auto-fits and saves. Row columns follow the order of StandardHeaders.
 */
using System;
using System.Linq;
using ClosedXML.Excel;
using ZalnoDor.Core.IO;

namespace DocTracking.Tracking
{
    public static class ExcelHelper
    {
        public static readonly string[] StandardHeaders = 
        {
            "Exported At",
            "Document",
            "Total Duration (hh:mm:ss)",
            "Total Hours",
            "Sessions",
            "Rhino Version"
        };

        public static XLWorkbook OpenOrCreateWorkbook(string filePath)
        {
            // A missing file gives an in-memory workbook with no worksheets; nothing is written to
            // disk until AutoFitAndSave.
            if (!System.IO.File.Exists(filePath))
            {
                return new XLWorkbook();
            }
            return new XLWorkbook(filePath);
        }

        public static IXLWorksheet GetOrCreateWorksheet(XLWorkbook workbook, string sheetName)
        {
            // A blank name reuses the first sheet, or adds "Sheet1" when the workbook has none.
            if (string.IsNullOrWhiteSpace(sheetName))
                return workbook.Worksheets.FirstOrDefault() ?? workbook.AddWorksheet("Sheet1");

            // Names match case-insensitively, so asking for "log" reuses an existing "Log" sheet.
            return workbook.Worksheets.FirstOrDefault(ws => ws.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) 
                   ?? workbook.AddWorksheet(sheetName);
        }

        public static bool EnsureStandardHeaders(IXLWorksheet worksheet)
        {
            // Any used cell makes the sheet count as non-empty, so row 1 is never checked against
            // the headers.
            int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
            if (lastRow > 0)
            {
                return false; // Assume header exists at row 1
            }

            for (int i = 0; i < StandardHeaders.Length; i++)
            {
                worksheet.Cell(1, i + 1).Value = StandardHeaders[i];
            }
            worksheet.Row(1).Style.Font.Bold = true;
            return true;
        }

        public static int GetLastRow(IXLWorksheet worksheet)
        {
            // An empty sheet returns 0, so adding 1 gives row 1.
            return worksheet.LastRowUsed()?.RowNumber() ?? 0;
        }

        public static void WriteTrackingRow(IXLWorksheet worksheet, int rowNumber, DateTime exportedAt, string documentName, TimeSpan duration, int sessionCount, string rhinoVersion)
        {
            worksheet.Cell(rowNumber, 1).Value = ParsingHelper.FormatDateTime(exportedAt);
            worksheet.Cell(rowNumber, 2).Value = documentName;
            // For 26h 5m 3s, (int)TotalHours is 26 and mm:ss gives "05:03", producing "26:05:03";
            // hours past 24 are kept rather than wrapped.
            worksheet.Cell(rowNumber, 3).Value = $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}"; // Keep as text for readable HHH:MM:SS
            worksheet.Cell(rowNumber, 4).Value = duration.TotalHours;            // Plain decimal number
            worksheet.Cell(rowNumber, 5).Value = sessionCount;
            worksheet.Cell(rowNumber, 6).Value = rhinoVersion;
        }

        public static void AutoFitAndSave(XLWorkbook workbook, IXLWorksheet worksheet, string filePath)
        {
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }
    }
}
