/*
 * One class serves two export modes, picked by the constructor that built it. The public
 * constructor fills the pay-slip fields, and the private one, reached only through
 * CreateRegistroContable, fills the entries list. The title, the file name and each Escribir
 * writer branch on EsIndividual. Every format command sends its own writer through Exportar, and
 * the writer returns the path it actually wrote. VistaPrevia reuses the HTML writer with a
 * temporary path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Services;
using ROLPAGOS360.Views;

namespace ROLPAGOS360.ViewModels
{
    /// <summary>
    /// Export dialog in one of two modes: one employee's pay slip (ExportServicePro: PDF, HTML,
    /// XLS, DOC) or a period's accounting entries (ExportService: HTML, XLS, DOC, XML). Every
    /// export asks for the path, writes, opens the file and closes the dialog.
    /// </summary>
    public class ExportDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// The owner sets this. While it is null, both Cancel and a finished export leave the
        /// dialog open.
        /// </summary>
        public Action? CloseAction { get; set; }

        // ===== Individual =====
        private readonly EmpleadoModel? _empleado;
        /// <summary>
        /// Starts as an empty list, so it is never null, even in entries mode.
        /// </summary>
        private readonly List<IndividualesViewModel.RolIndividualItem> _items = new();
        private readonly decimal _totalIngresos;
        private readonly decimal _totalEgresos;
        private readonly decimal _netoAPagar;

        // ===== Registro contable =====
        private readonly string _tipo = "";
        /// <summary>
        /// Null marks pay-slip mode. A non-null list, even an empty one, marks entries mode.
        /// </summary>
        private readonly List<AsientoContableModel>? _asientos;

        private readonly string _periodo = "";

        /// <summary>
        /// Each constructor sets only one of these flags. After the bare constructor both are
        /// false, which disables every command except Cancel.
        /// </summary>
        public bool EsIndividual => _empleado != null;
        public bool EsRegistroContable => _asientos != null;

        /// <summary>
        /// With neither mode set, the title falls to the entries wording.
        /// </summary>
        public string Titulo => EsIndividual
            ? $"Rol individual - {_empleado!.NombreCompleto} - {_periodo}"
            : $"Registro contable - {_periodo} - {_tipo}";

        // ===== Opciones (las que reciben los servicios; solo en modo individual) =====
        public bool IncluirCeros { get; set; }
        /// <summary>
        /// FormaPago reaches only the PDF writer, while IncluirCeros reaches all four pay-slip
        /// writers.
        /// </summary>
        public string FormaPago { get; set; } = "TRANSFERENCIA";

        public ICommand ExportarPdfCommand { get; }
        public ICommand ExportarHtmlCommand { get; }
        public ICommand ExportarXlsCommand { get; }
        public ICommand ExportarDocCommand { get; }
        public ICommand ExportarXmlCommand { get; }
        public ICommand VistaPreviaCommand { get; }
        public ICommand CancelarCommand { get; }

        public ExportDialogViewModel()
        {
            // PDF is written only for a pay slip and XML only for entries; the other formats and
            // the preview need either.
            ExportarPdfCommand = new RelayCommand(_ => Exportar(".pdf", "PDF (*.pdf)|*.pdf", EscribirPdf), _ => EsIndividual);
            ExportarHtmlCommand = new RelayCommand(_ => Exportar(".html", "HTML (*.html)|*.html", EscribirHtml), _ => EsIndividual || EsRegistroContable);
            ExportarXlsCommand = new RelayCommand(_ => Exportar(".xls", "Excel (*.xls)|*.xls", EscribirXls), _ => EsIndividual || EsRegistroContable);
            ExportarDocCommand = new RelayCommand(_ => Exportar(".doc", "Word (*.doc)|*.doc", EscribirDoc), _ => EsIndividual || EsRegistroContable);
            ExportarXmlCommand = new RelayCommand(_ => Exportar(".xml", "XML (*.xml)|*.xml", EscribirXml), _ => EsRegistroContable);
            VistaPreviaCommand = new RelayCommand(_ => VistaPrevia(), _ => EsIndividual || EsRegistroContable);
            CancelarCommand = new RelayCommand(_ => CloseAction?.Invoke());
        }

        /// <summary>
        /// this() runs first, so the commands exist before the fields are filled.
        /// </summary>
        public ExportDialogViewModel(EmpleadoModel empleado, string periodo, List<IndividualesViewModel.RolIndividualItem> items,
            decimal totalIngresos, decimal totalEgresos, decimal netoAPagar) : this()
        {
            _empleado = empleado;
            // Null arguments become empty values, so the writers never receive a null period or
            // item list.
            _periodo = periodo ?? "";
            _items = items ?? new List<IndividualesViewModel.RolIndividualItem>();
            _totalIngresos = totalIngresos;
            _totalEgresos = totalEgresos;
            _netoAPagar = netoAPagar;
        }

        /// <summary>
        /// A null list still becomes an empty one, which keeps EsRegistroContable true.
        /// </summary>
        private ExportDialogViewModel(string periodo, string tipo, List<AsientoContableModel> asientos) : this()
        {
            _periodo = periodo ?? "";
            _tipo = tipo ?? "";
            _asientos = asientos ?? new List<AsientoContableModel>();
        }

        public static ExportDialogViewModel CreateRegistroContable(string periodo, string tipo, List<AsientoContableModel> asientos)
        {
            return new ExportDialogViewModel(periodo, tipo, asientos);
        }

        // ===== Empresa actual =====
        private static string EmpresaNombre => Db.GetEmpresaActual()?.RazonSocial ?? "";
        /// <summary>
        /// Each read calls Db.GetEmpresaActual again, and with no current company both give "".
        /// </summary>
        private static string Ruc => Db.GetEmpresaActual()?.Ruc ?? "";

        private string Modulo => EsIndividual ? "Rol individual" : "Registro contable";

        /// <summary>
        /// This base name is both the suggested save name and the preview's temporary file name.
        /// </summary>
        private string NombreBase => EsIndividual
            ? $"Rol_{_empleado!.Cedula}_{_periodo}"
            : $"RegistroContable_{_periodo}_{_tipo}";

        // =====================================================
        // ESCRITURA (cada una devuelve la ruta realmente escrita)
        // =====================================================
        private string EscribirPdf(string path) =>
            ExportServicePro.ExportIndividualToPdfTemplateProFullPath(path, EmpresaNombre, Ruc, _empleado!, _periodo, _items,
                _totalIngresos, _totalEgresos, _netoAPagar, IncluirCeros, FormaPago);

        /// <summary>
        /// In pay-slip mode the writer takes the employee data; otherwise it takes the period, the
        /// type and the entries.
        /// </summary>
        private string EscribirHtml(string path) => EsIndividual
            ? ExportServicePro.ExportIndividualToHtmlTemplateProFullPath(path, EmpresaNombre, Ruc, _empleado!, _periodo, _items,
                _totalIngresos, _totalEgresos, _netoAPagar, IncluirCeros)
            : ExportService.ExportRegistroContableToHtmlFullPath(path, EmpresaNombre, Ruc, _periodo, _tipo, _asientos!);

        private string EscribirXls(string path) => EsIndividual
            ? ExportServicePro.ExportIndividualToXlsTemplateProFullPath(path, EmpresaNombre, Ruc, _empleado!, _periodo, _items,
                _totalIngresos, _totalEgresos, _netoAPagar, IncluirCeros)
            : ExportService.ExportRegistroContableToXlsFullPath(path, EmpresaNombre, Ruc, _periodo, _tipo, _asientos!);

        private string EscribirDoc(string path) => EsIndividual
            ? ExportServicePro.ExportIndividualToDocTemplateProFullPath(path, EmpresaNombre, Ruc, _empleado!, _periodo, _items,
                _totalIngresos, _totalEgresos, _netoAPagar, IncluirCeros)
            : ExportService.ExportRegistroContableToDocFullPath(path, EmpresaNombre, Ruc, _periodo, _tipo, _asientos!);

        /// <summary>
        /// Only ExportarXmlCommand calls this, and its CanExecute requires EsRegistroContable, so
        /// _asientos is set here.
        /// </summary>
        private string EscribirXml(string path) =>
            ExportService.ExportRegistroContableToXmlFullPath(path, _periodo, _tipo, _asientos!);

        private void Exportar(string ext, string filtro, Func<string, string> escribir)
        {
            try
            {
                // A cancelled save dialog returns null: nothing is written and the dialog stays open.
                var path = ExportService.AskSavePath(Modulo, _periodo, NombreBase, ext, filtro);
                if (path == null) return;

                // The path the writer returns is the one opened, not the one the user chose.
                ExportService.OpenWithDefaultApp(escribir(path));
                // Closing comes only after a successful write and open. An exception shows the
                // message and keeps the dialog open.
                CloseAction?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error - Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the HTML export to a temporary file and shows it in PreviewPrintWindow, the
        /// program's print path. The dialog stays open behind it.
        /// </summary>
        private void VistaPrevia()
        {
            try
            {
                // Previews with the same base name reuse the same temporary path.
                var path = EscribirHtml(Path.Combine(Path.GetTempPath(), NombreBase + ".html"));
                new PreviewPrintWindow(path).ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error - Vista previa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
