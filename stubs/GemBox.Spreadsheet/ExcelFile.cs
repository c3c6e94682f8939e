// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A workbook in memory, loaded from and saved to .xlsx and .xls through NPOI, and saved to .pdf
// through PDFsharp. SpreadsheetInfo.SetLicense must be called first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelFile
    {
        /// <summary>An empty workbook (no sheet yet).</summary>
        public ExcelFile()
        {
            SpreadsheetInfo.EnsureLicensed();
            Worksheets = new ExcelWorksheetCollection(this);
        }

        public ExcelWorksheetCollection Worksheets { get; }

        public DocumentProperties DocumentProperties { get; } = new DocumentProperties();

        /// <summary>Loads a workbook; the format follows the file extension (.xlsx or .xls).</summary>
        public static ExcelFile Load(string path)
        {
            SpreadsheetInfo.EnsureLicensed();
            return Load(path, OptionsForLoad(path));
        }

        public static ExcelFile Load(string path, LoadOptions options)
        {
            SpreadsheetInfo.EnsureLicensed();
            if (path == null) throw new ArgumentNullException(nameof(path));
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Load(fs, options);
        }

        public static ExcelFile Load(Stream stream, LoadOptions options)
        {
            SpreadsheetInfo.EnsureLicensed();
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (options == null) throw new ArgumentNullException(nameof(options));
            var file = new ExcelFile();
            NpoiReader.Read(file, stream, options is XlsLoadOptions);
            SpreadsheetInfo.CheckFreeLimits(file, "load");
            return file;
        }

        /// <summary>Saves; the format follows the file extension (.xlsx, .xls or .pdf).</summary>
        public void Save(string path)
        {
            SpreadsheetInfo.EnsureLicensed();
            Save(path, OptionsForSave(path));
        }

        public void Save(string path, SaveOptions options)
        {
            SpreadsheetInfo.EnsureLicensed();
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (options == null) throw new ArgumentNullException(nameof(options));
            Validate();
            // Written to memory first, so a failure leaves no half-written file.
            var ms = new MemoryStream();
            Save(ms, options);
            File.WriteAllBytes(path, ms.ToArray());
        }

        public void Save(Stream stream, SaveOptions options)
        {
            SpreadsheetInfo.EnsureLicensed();
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (options == null) throw new ArgumentNullException(nameof(options));
            Validate();
            switch (options)
            {
                case PdfSaveOptions pdf:
                    PdfRenderer.Write(this, stream, pdf.SelectionType == SelectionType.EntireFile);
                    break;
                case XlsSaveOptions _:
                    NpoiWriter.Write(this, stream, false);
                    break;
                default:
                    NpoiWriter.Write(this, stream, true);
                    break;
            }
        }

        private void Validate()
        {
            if (Worksheets.Count == 0)
                throw new InvalidOperationException("The workbook has no worksheet to save.");
            SpreadsheetInfo.CheckFreeLimits(this, "save");
        }

        /// <summary>
        /// Only the .xlsx, .xlsm, .xltx, .xls and .xlt extensions get options here, and any other
        /// extension throws NotSupportedException. GemBox.Spreadsheet's Load(path) also reads
        /// further formats, such as .csv and .ods, from the extension.
        /// </summary>
        private static LoadOptions OptionsForLoad(string path)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".xlsx":
                case ".xlsm":
                case ".xltx":
                    return LoadOptions.XlsxDefault;
                case ".xls":
                case ".xlt":
                    return new XlsLoadOptions();
                default:
                    throw new NotSupportedException("Unsupported spreadsheet file type: " + path);
            }
        }

        /// <summary>
        /// Only the .xlsx, .xlsm, .xls and .pdf extensions get options here, and any other
        /// extension throws NotSupportedException. GemBox.Spreadsheet's Save(path) also writes
        /// further formats, such as .csv, .ods and .html, from the extension.
        /// </summary>
        private static SaveOptions OptionsForSave(string path)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".xlsx":
                case ".xlsm":
                    return SaveOptions.XlsxDefault;
                case ".xls":
                    return new XlsSaveOptions();
                case ".pdf":
                    return new PdfSaveOptions();
                default:
                    throw new NotSupportedException("Unsupported file type to save: " + path);
            }
        }
    }

    public sealed class ExcelWorksheetCollection : IEnumerable<ExcelWorksheet>
    {
        private readonly ExcelFile _file;
        private readonly List<ExcelWorksheet> _items = new List<ExcelWorksheet>();
        internal int ActiveIndex;

        internal ExcelWorksheetCollection(ExcelFile file) { _file = file; }

        public int Count => _items.Count;

        public ExcelWorksheet this[int index]
        {
            get
            {
                if (index < 0 || index >= _items.Count) throw new ArgumentOutOfRangeException(nameof(index));
                return _items[index];
            }
        }

        /// <summary>The sheet with this name (not case-sensitive); throws when there is none.</summary>
        public ExcelWorksheet this[string name]
        {
            get
            {
                var ws = Find(name);
                if (ws == null) throw new ArgumentException("No worksheet named '" + name + "'.", nameof(name));
                return ws;
            }
        }

        /// <summary>The sheet selected when the workbook was saved (the first one by default).</summary>
        public ExcelWorksheet ActiveWorksheet =>
            _items.Count == 0 ? null : _items[Math.Min(Math.Max(ActiveIndex, 0), _items.Count - 1)];

        public ExcelWorksheet Add(string worksheetName)
        {
            ValidateName(worksheetName, null);
            var ws = new ExcelWorksheet(_file, worksheetName);
            _items.Add(ws);
            return ws;
        }

        /// <summary>Adds at the end a full copy of the source sheet (which may belong to another workbook).</summary>
        public ExcelWorksheet AddCopy(string destinationWorksheetName, ExcelWorksheet sourceWorksheet) =>
            InsertCopy(_items.Count, destinationWorksheetName, sourceWorksheet);

        /// <summary>Inserts at the index a full copy of the source sheet.</summary>
        public ExcelWorksheet InsertCopy(int index, string destinationWorksheetName, ExcelWorksheet sourceWorksheet)
        {
            if (sourceWorksheet == null) throw new ArgumentNullException(nameof(sourceWorksheet));
            if (index < 0 || index > _items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            ValidateName(destinationWorksheetName, null);
            var copy = sourceWorksheet.CloneAs(destinationWorksheetName, _file);
            _items.Insert(index, copy);
            if (index <= ActiveIndex && _items.Count > 1) ActiveIndex++;
            return copy;
        }

        public void Remove(int index)
        {
            if (index < 0 || index >= _items.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _items.RemoveAt(index);
            if (ActiveIndex > index || ActiveIndex >= _items.Count) ActiveIndex = Math.Max(0, ActiveIndex - 1);
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator() => _items.ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal int IndexOf(ExcelWorksheet ws) => _items.IndexOf(ws);

        internal ExcelWorksheet Find(string name) =>
            _items.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));

        internal ExcelWorksheet AddLoaded(string name)
        {
            var ws = new ExcelWorksheet(_file, name);
            _items.Add(ws);
            return ws;
        }

        internal void ValidateName(string name, ExcelWorksheet self)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A worksheet name cannot be empty.", nameof(name));
            if (name.Length > 31) throw new ArgumentException("A worksheet name has at most 31 characters: " + name, nameof(name));
            if (name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) >= 0 || name.StartsWith("'") || name.EndsWith("'"))
                throw new ArgumentException("Invalid worksheet name: " + name, nameof(name));
            var other = Find(name);
            if (other != null && other != self)
                throw new ArgumentException("A worksheet named '" + name + "' already exists.", nameof(name));
        }
    }

    public abstract class LoadOptions
    {
        internal LoadOptions() { }

        public static XlsxLoadOptions XlsxDefault => new XlsxLoadOptions();
    }

    public sealed class XlsxLoadOptions : LoadOptions
    {
        public XlsxLoadOptions() { }
    }

    public sealed class XlsLoadOptions : LoadOptions
    {
        public XlsLoadOptions() { }
    }

    public abstract class SaveOptions
    {
        internal SaveOptions() { }

        public static XlsxSaveOptions XlsxDefault => new XlsxSaveOptions();
    }

    public sealed class XlsxSaveOptions : SaveOptions
    {
        public XlsxSaveOptions() { }
    }

    public sealed class XlsSaveOptions : SaveOptions
    {
        public XlsSaveOptions() { }
    }

    public sealed class PdfSaveOptions : SaveOptions
    {
        public PdfSaveOptions() { }

        /// <summary>EntireFile puts every sheet in the PDF; by default only the active sheet.</summary>
        public SelectionType SelectionType { get; set; }
    }
}
