// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// The licence stays in force: SetLicense accepts GemBox's documented free key only (free mode,
// limited to 150 rows per sheet and 5 sheets on load and save) and refuses every other key, which
// this stand-in cannot verify. A key must be set before any workbook is created, loaded or saved;
// once a key is set, later calls are ignored.
using System;

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        internal const string FreeKey = "FREE-LIMITED-KEY";
        internal const int FreeMaxRows = 150;
        internal const int FreeMaxSheets = 5;

        private static readonly object Gate = new object();
        private static string _key;

        /// <summary>
        /// Sets the licence key. Only "FREE-LIMITED-KEY" is accepted; any other key throws
        /// ArgumentException. Once a key is set, a later call is ignored.
        /// </summary>
        public static void SetLicense(string serialKey)
        {
            lock (Gate)
            {
                if (_key != null)
                    return;
                if (!string.Equals(serialKey, FreeKey, StringComparison.Ordinal))
                    throw new ArgumentException(
                        "GemBox.Spreadsheet licence key refused: this replacement cannot verify paid keys and accepts only '"
                        + FreeKey + "'.", nameof(serialKey));
                _key = serialKey;
            }
        }

        internal static void EnsureLicensed()
        {
            if (_key == null)
                throw new InvalidOperationException(
                    "GemBox.Spreadsheet: no licence key is set. Call SpreadsheetInfo.SetLicense before using any other member.");
        }

        /// <summary>Throws FreeLimitReachedException when the workbook is past the free limits.</summary>
        internal static void CheckFreeLimits(ExcelFile file, string operation)
        {
            EnsureLicensed();
            var sheets = file.Worksheets.Count;
            if (sheets > FreeMaxSheets)
                throw new FreeLimitReachedException(
                    $"Free limit reached on {operation}: the workbook has {sheets} worksheets, the free key allows {FreeMaxSheets}.");
            foreach (var ws in file.Worksheets)
            {
                var rows = ws.UsedRowCount;
                if (rows > FreeMaxRows)
                    throw new FreeLimitReachedException(
                        $"Free limit reached on {operation}: worksheet '{ws.Name}' has {rows} rows, the free key allows {FreeMaxRows}.");
            }
        }
    }

    /// <summary>Thrown when a workbook goes past the limits of the free key (150 rows per sheet, 5 sheets).</summary>
    [Serializable]
    public class FreeLimitReachedException : Exception
    {
        public FreeLimitReachedException(string message) : base(message) { }
    }
}
