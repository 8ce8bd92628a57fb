/*
 * Saves accounting entries to disk in several forms. One HTML builder output is written under the
 * given path or forced to .xls or .doc, while a separate method serializes the entries to XML.
 * AskSavePath gets a target file from the user through a save dialog. Each export method creates
 * any missing folder before writing and returns the path actually written. OpenWithDefaultApp can
 * then hand that path to the shell.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Services
{
    public static class ExportService
    {
        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled or closed; filter must use
        /// the dialog's "Label|*.ext" format.
        /// </summary>
        public static string? AskSavePath(string modulo, string periodo, string baseName, string defaultExt, string filter)
        {
            var dlg = new SaveFileDialog
            {
                Title = $"Exportar - {modulo}",
                FileName = baseName + defaultExt,
                DefaultExt = defaultExt,
                Filter = filter,
                AddExtension = true,
                OverwritePrompt = true
            };

            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        public static void OpenWithDefaultApp(string path)
        {
            try
            {
                // UseShellExecute lets the operating system choose the program registered for the
                // file's extension; any launch failure is swallowed, so the caller gets no signal.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// GetDirectoryName gives an empty string for a bare file name, so nothing is created and
        /// the write lands in the current directory.
        /// </summary>
        private static void EnsureDir(string fullPath)
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Writes to path exactly as given, unlike the .xls and .doc variants, replacing any
        /// existing file.
        /// </summary>
        public static string ExportRegistroContableToHtmlFullPath(
            string path,
            string empresaNombre,
            string ruc,
            string periodo,
            string tipoSeleccionado,
            List<AsientoContableModel> asientos)
        {
            EnsureDir(path);

            var html = ExportTemplates.BuildRegistroContableHtml(
                empresaNombre,
                ruc,
                periodo,
                tipoSeleccionado,
                asientos);

            // Encoding.UTF8 writes a byte order mark ahead of the text, so accented characters are
            // read back correctly.
            File.WriteAllText(path, html, Encoding.UTF8);
            return path;
        }

        public static string ExportRegistroContableToXlsFullPath(
            string pathXls,
            string empresaNombre,
            string ruc,
            string periodo,
            string tipoSeleccionado,
            List<AsientoContableModel> asientos)
        {
            // Excel abre HTML como tabla (no rompe)
            var realPath = Path.ChangeExtension(pathXls, ".xls");
            // ChangeExtension forces .xls whatever the user typed, e.g. "rol.txt" becomes
            // "rol.xls", so callers must use the returned path rather than their input.
            EnsureDir(realPath);

            var html = ExportTemplates.BuildRegistroContableHtml(
                empresaNombre,
                ruc,
                periodo,
                tipoSeleccionado,
                asientos);

            File.WriteAllText(realPath, html, Encoding.UTF8);
            return realPath;
        }

        public static string ExportRegistroContableToDocFullPath(
            string pathDoc,
            string empresaNombre,
            string ruc,
            string periodo,
            string tipoSeleccionado,
            List<AsientoContableModel> asientos)
        {
            // Word abre HTML como doc (no rompe)
            var realPath = Path.ChangeExtension(pathDoc, ".doc");
            // Same forcing as the .xls variant: "informe" with no extension becomes "informe.doc".
            EnsureDir(realPath);

            var html = ExportTemplates.BuildRegistroContableHtml(
                empresaNombre,
                ruc,
                periodo,
                tipoSeleccionado,
                asientos);

            File.WriteAllText(realPath, html, Encoding.UTF8);
            return realPath;
        }

        /// <summary>
        /// Takes no company name or RUC, only the period, the type and the entries.
        /// </summary>
        public static string ExportRegistroContableToXmlFullPath(
            string fullPath,
            string periodo,
            string tipoSeleccionado,
            List<AsientoContableModel> asientos)
        {
            // A null list becomes an empty one, which produces an empty Asientos element instead
            // of an exception.
            asientos ??= new List<AsientoContableModel>();

            // Null text fields become empty elements. Amounts use invariant culture with two
            // decimals, so 1234.5 is written as "1234.50" even on a system whose decimal separator
            // is a comma.
            var doc = new XDocument(
                new XElement("RegistroContable",
                    new XElement("Periodo", periodo ?? ""),
                    new XElement("Tipo", tipoSeleccionado ?? ""),
                    new XElement("Asientos",
                        asientos.ConvertAll(a => new XElement("Asiento",
                            new XElement("Fecha", a.Fecha ?? ""),
                            new XElement("Tipo", a.Tipo ?? ""),
                            new XElement("Cuenta", a.Cuenta ?? ""),
                            new XElement("NombreCuenta", a.NombreCuenta ?? ""),
                            new XElement("Debe", a.Debe.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
                            new XElement("Haber", a.Haber.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
                            new XElement("Referencia", a.Referencia ?? "")
                        )).ToArray()
                    )
                )
            );

            EnsureDir(fullPath);
            // XDocument.Save replaces an existing file at that path.
            doc.Save(fullPath);
            return fullPath;
        }
    }
}
