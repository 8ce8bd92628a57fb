/*
 * Backs a WPF screen that edits one year's income-tax setup and previews the tax for a selected
 * employee. The setup has three parameter texts, a bracket table (Tramos) and a table of canastas
 * keyed by CargasFamiliares (Rebajas). Cargar fills the collections from Db, falling back to
 * built-in templates when Db returns no rows, and Guardar writes them back. Loading, saving and
 * each import pass the affected table through NormalizarTramos or NormalizarRebajasConPlantilla,
 * so the tables in memory keep one canonical shape. Tables also move through the clipboard as
 * tab-separated text or through .xlsx files handled with ClosedXML, and the preview fields are
 * filled only when CalcularCommand runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    public class ImpuestoRentaViewModel : BaseViewModel
    {
        // =========================
        // EMPLEADOS (de BD)
        // =========================
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        /// <summary>
        /// The setter does not compare old and new values, so assigning any employee, even the same
        /// one, clears the preview; it does not recalculate, so CalcularCommand must run again.
        /// </summary>
        private EmpleadoModel? _empleadoSeleccionado;
        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                LimpiarResultadoEmpleado();
            }
        }

        // =========================
        // AÑO + PARÁMETROS
        // =========================
        private string _anio = DateTime.Today.Year.ToString();
        /// <summary>
        /// Kept as text for binding; every reader goes through ParseIntSafe with the current year
        /// as fallback, so "abc" or "" acts as the current year. Changing it clears the preview but
        /// does not reload; Cargar must run to show that year's tables.
        /// </summary>
        public string Anio
        {
            get => _anio;
            set { _anio = value; OnPropertyChanged(nameof(Anio)); LimpiarResultadoEmpleado(); }
        }

        // Global text fields
        private string _cfbTexto = "";
        /// <summary>
        /// This and the two rebate percentage texts are parsed only in Guardar, so text that fails
        /// every parse is saved as 0; Cargar writes them with the invariant culture, so 12.5 shows
        /// as "12.5".
        /// </summary>
        public string CfbTexto
        {
            get => _cfbTexto;
            set { _cfbTexto = value; OnPropertyChanged(nameof(CfbTexto)); LimpiarResultadoEmpleado(); }
        }

        private string _rebajaGeneralTexto = "";
        public string RebajaGeneralTexto
        {
            get => _rebajaGeneralTexto;
            set { _rebajaGeneralTexto = value; OnPropertyChanged(nameof(RebajaGeneralTexto)); LimpiarResultadoEmpleado(); }
        }

        private string _rebajaCatastroTexto = "";
        public string RebajaCatastroTexto
        {
            get => _rebajaCatastroTexto;
            set { _rebajaCatastroTexto = value; OnPropertyChanged(nameof(RebajaCatastroTexto)); LimpiarResultadoEmpleado(); }
        }

        /// <summary>
        /// Each row is one bracket. An ExcesoHasta of 0 marks the open-ended top bracket: clipboard
        /// export writes it as "en adelante", and imports read any text containing "adelante" as 0.
        /// After NormalizarTramos the rows are sorted by FraccionBasica and PorcentajeExcedente is
        /// on a 0–100 scale.
        /// </summary>
        public ObservableCollection<TramoIrItem> Tramos { get; } = new();
        /// <summary>
        /// After NormalizarRebajasConPlantilla this holds exactly six rows, CargasFamiliares 0
        /// through 5 in ascending order, each with a NumeroCanastas of at least 0.
        /// </summary>
        public ObservableCollection<RebajaCanastaItem> Rebajas { get; } = new();

        // =========================
        // MENSAJES / RESULTADO EMPLEADO
        // =========================
        private string _mensajeEstado = "Tip: Guarda una vez al año y úsalo para calcular el Impuesto a la Renta.";
        public string MensajeEstado
        {
            get => _mensajeEstado;
            set { _mensajeEstado = value; OnPropertyChanged(nameof(MensajeEstado)); }
        }

        /// <summary>
        /// SueldoAnual through TramoUsado are the preview outputs. CalcularPreview fills them from
        /// the Db result rounded to two decimals, and LimpiarResultadoEmpleado resets them to 0 or
        /// empty.
        /// </summary>
        private decimal _sueldoAnual;
        public decimal SueldoAnual
        {
            get => _sueldoAnual;
            set { _sueldoAnual = value; OnPropertyChanged(nameof(SueldoAnual)); }
        }

        private decimal _gastosPersonalesTotal;
        public decimal GastosPersonalesTotal
        {
            get => _gastosPersonalesTotal;
            set { _gastosPersonalesTotal = value; OnPropertyChanged(nameof(GastosPersonalesTotal)); }
        }

        private int _cargasFamiliares;
        public int CargasFamiliares
        {
            get => _cargasFamiliares;
            set { _cargasFamiliares = value; OnPropertyChanged(nameof(CargasFamiliares)); }
        }

        private decimal _baseEjemplo;
        public decimal BaseEjemplo
        {
            get => _baseEjemplo;
            set { _baseEjemplo = value; OnPropertyChanged(nameof(BaseEjemplo)); }
        }

        private decimal _impuestoEjemplo;
        public decimal ImpuestoEjemplo
        {
            get => _impuestoEjemplo;
            set { _impuestoEjemplo = value; OnPropertyChanged(nameof(ImpuestoEjemplo)); }
        }

        private decimal _impuestoCausado;
        public decimal ImpuestoCausado
        {
            get => _impuestoCausado;
            set { _impuestoCausado = value; OnPropertyChanged(nameof(ImpuestoCausado)); }
        }

        private decimal _rebajaAplicada;
        public decimal RebajaAplicada
        {
            get => _rebajaAplicada;
            set { _rebajaAplicada = value; OnPropertyChanged(nameof(RebajaAplicada)); }
        }

        private string _tramoUsado = "";
        public string TramoUsado
        {
            get => _tramoUsado;
            set { _tramoUsado = value; OnPropertyChanged(nameof(TramoUsado)); }
        }


        // =========================
        // COMMANDS
        // =========================
        public ICommand CargarCommand { get; }
        /// <summary>
        /// All commands are created once in the constructor; the export commands can run only while
        /// their table has rows, and the others are always enabled.
        /// </summary>
        public ICommand GuardarCommand { get; }
        public ICommand CalcularCommand { get; }

        public ICommand ImportarTramosClipboardCommand { get; }
        public ICommand ExportarTramosClipboardCommand { get; }

        // Tramos Excel (.xlsx)
        public ICommand ImportarTramosExcelCommand { get; }
        public ICommand ExportarTramosExcelCommand { get; }

        public ICommand ImportarRebajasClipboardCommand { get; }
        public ICommand ExportarRebajasClipboardCommand { get; }

        // Rebajas Excel (.xlsx)
        public ICommand ImportarRebajasExcelCommand { get; }
        public ICommand ExportarRebajasExcelCommand { get; }



        /// <summary>
        /// Db is initialised and the employee list refreshed before any command exists. Cargar runs
        /// last, so the first display already shows the current year's tables. Nothing here catches
        /// exceptions, so a Db failure aborts construction.
        /// </summary>
        public ImpuestoRentaViewModel()
        {
            // Asegura DB + empleados
            Db.Initialize();
            Db.RefreshEmpleados();

            CargarCommand = new RelayCommand(_ => Cargar(), _ => true);
            GuardarCommand = new RelayCommand(_ => Guardar(), _ => true);
            CalcularCommand = new RelayCommand(_ => CalcularPreview(), _ => true);

            ImportarTramosClipboardCommand = new RelayCommand(_ => ImportarTramosDesdeClipboard(), _ => true);
            // Count is read again at each requery, so the export buttons become enabled after rows
            // arrive and WPF next raises RequerySuggested.
            ExportarTramosClipboardCommand = new RelayCommand(_ => ExportarTramosAClipboard(), _ => Tramos.Count > 0);

            ImportarTramosExcelCommand = new RelayCommand(_ => ImportarTramosDesdeExcelArchivo(), _ => true);
            ExportarTramosExcelCommand = new RelayCommand(_ => ExportarTramosAExcelArchivo(), _ => Tramos.Count > 0);

            ImportarRebajasClipboardCommand = new RelayCommand(_ => ImportarRebajasDesdeClipboard(), _ => true);
            ExportarRebajasClipboardCommand = new RelayCommand(_ => ExportarRebajasAClipboard(), _ => Rebajas.Count > 0);

            ImportarRebajasExcelCommand = new RelayCommand(_ => ImportarRebajasDesdeExcelArchivo(), _ => true);
            ExportarRebajasExcelCommand = new RelayCommand(_ => ExportarRebajasAExcelArchivo(), _ => Rebajas.Count > 0);

            Cargar();
        }

        /// <summary>
        /// Replaces all screen state with the stored data for the parsed year. Tramos and Rebajas
        /// fall back to templates only when Db returns no rows for that year: the special-cased
        /// year gets its fixed tables and every other year the minimal ones. Normalization then
        /// runs, and its repair flag picks the status message.
        /// </summary>
        private void Cargar()
        {
            MensajeEstado = "Cargando...";

            // A non-numeric Anio loads the current year but leaves the Anio text as it was.
            int anio = ParseIntSafe(Anio, DateTime.Today.Year);
            var p = Db.GetImpuestoRentaParametros(anio);

            // Written with the invariant culture so the invariant-first parse in Guardar reads the
            // same values back.
            CfbTexto = p.Cfb.ToString(CultureInfo.InvariantCulture);
            RebajaGeneralTexto = p.RebajaGeneralPct.ToString(CultureInfo.InvariantCulture);
            RebajaCatastroTexto = p.RebajaCatastroPct.ToString(CultureInfo.InvariantCulture);

            // Db rows are copied into new TramoIrItem instances, so grid edits raise change
            // notifications and leave the Db result objects as they were.
            Tramos.Clear();
            var rows = Db.GetImpuestoRentaTramos(anio);
            foreach (var t in rows)
            {
                Tramos.Add(new TramoIrItem
                {
                    FraccionBasica = t.FraccionBasica,
                    ExcesoHasta = t.ExcesoHasta,
                    ImpuestoFraccionBasica = t.ImpuestoFraccionBasica,
                    PorcentajeExcedente = t.PorcentajeExcedente
                });
            }
            // The bracket template loaders append without clearing, so they depend on Tramos being
            // empty at this point.
            if (Tramos.Count == 0)
            {
                // Si el año es 2026, usamos la tabla OFICIAL
                if (anio == 2026) CargarPlantillaTramosOficial2026();
                else CargarPlantillaTramosMinima();
            }

            Rebajas.Clear();
            var r = Db.GetImpuestoRentaRebajas(anio);
            foreach (var x in r)
            {
                Rebajas.Add(new RebajaCanastaItem
                {
                    CargasFamiliares = x.CargasFamiliares,
                    NumeroCanastas = x.NumeroCanastas
                });
            }
            // A partial Rebajas set from Db does not trigger the template; the normalization below
            // fills in the missing counts instead.
            if (Rebajas.Count == 0)
            {
                // Si el año es 2026, usamos la tabla OFICIAL
                if (anio == 2026) CargarPlantillaRebajasOficial2026();
                else CargarPlantillaRebajasBasica();
            }

            // Normalizing right after loading means stored rows with fractional percentages or
            // out-of-order brackets appear on the 0–100 scale, sorted by FraccionBasica. In the
            // special-cased year, Rebajas that look like the generic template are swapped for the
            // fixed table, and the message asks the user to save.
            NormalizarTramos();
            bool rebajasReparadas = NormalizarRebajasConPlantilla(anio);
            MensajeEstado = rebajasReparadas
                ? "Rebajas 2026 estaban incorrectas. Se repararon con la tabla oficial. (Recuerda Guardar)"
                : $"Listo. IR cargado desde BD para el año {anio} (EmpresaId {Db.EmpresaActualId}).";
            LimpiarResultadoEmpleado();
        }

        /// <summary>
        /// Normalizes before writing so the stored tables match the canonical shape, then saves
        /// parameters, brackets and rebates in three separate Db calls. There is no try/catch, so
        /// an exception from any call leaves the command, and the later calls do not run. The
        /// repair flag from normalization is ignored here.
        /// </summary>
        private void Guardar()
        {
            int anio = ParseIntSafe(Anio, DateTime.Today.Year);

            NormalizarTramos();
            NormalizarRebajasConPlantilla(anio);

            // Parameter text that fails every parse is stored as 0; an empty CfbTexto, for
            // example, saves Cfb = 0.
            var p = new ImpuestoRentaParametroModel
            {
                Anio = anio,
                Cfb = ParseDecimalSafe(CfbTexto),
                RebajaGeneralPct = ParseDecimalSafe(RebajaGeneralTexto),
                RebajaCatastroPct = ParseDecimalSafe(RebajaCatastroTexto)
            };
            Db.SaveImpuestoRentaParametros(p);

            var tramosModel = Tramos.Select(t => new ImpuestoRentaTramoModel
            {
                Anio = anio,
                FraccionBasica = t.FraccionBasica,
                ExcesoHasta = t.ExcesoHasta,
                ImpuestoFraccionBasica = t.ImpuestoFraccionBasica,
                PorcentajeExcedente = t.PorcentajeExcedente
            }).ToList();

            // Receives the whole table for the year, already in ascending FraccionBasica order
            // because of NormalizarTramos above.
            Db.ReplaceImpuestoRentaTramos(anio, tramosModel);

            var rebajasModel = Rebajas.Select(r => new ImpuestoRentaRebajaModel
            {
                Anio = anio,
                CargasFamiliares = r.CargasFamiliares,
                NumeroCanastas = r.NumeroCanastas
            }).ToList();

            Db.ReplaceImpuestoRentaRebajas(anio, rebajasModel);

            MensajeEstado = $"Guardado en BD. Año {anio} (EmpresaId {Db.EmpresaActualId}).";
            LimpiarResultadoEmpleado();
        }

        // =========================
        // IMPORT/EXPORT
        // =========================
        private void ImportarTramosDesdeClipboard()
        {
            // Builds the new table in a separate list and swaps it into Tramos only when at least
            // one row parsed, so an empty or unusable paste leaves the current brackets as they
            // were. Rows with fewer than four columns count as skipped, and any exception is
            // reported in MensajeEstado.
            try
            {
                var txt = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(txt))
                {
                    MensajeEstado = "Portapapeles vacío. Copia primero el rango en Excel (Ctrl+C).";
                    return;
                }

                var rows = SplitRows(txt);
                int imported = 0;
                int skipped = 0;

                var nuevo = new ObservableCollection<TramoIrItem>();

                foreach (var row in rows)
                {
                    // SplitCols chooses the separator for each row, so a spreadsheet copy such as
                    // "12208\t15549\t0\t5" yields four columns, while a line with no separator
                    // yields one column and is skipped.
                    var cols = SplitCols(row);

                    if (cols.Length < 4)
                    {
                        skipped++;
                        continue;
                    }

                    decimal fracBasica = ParseDecimalSafe(cols[0]);

                    string col1 = (cols[1] ?? "").Trim().ToLowerInvariant();
                    // Text containing "adelante", as in "en adelante", marks the open top bracket
                    // and is stored as ExcesoHasta 0, the same marker the exporters write.
                    decimal exceso = col1.Contains("adelante") ? 0m : ParseDecimalSafe(cols[1]);

                    decimal impuesto = ParseDecimalSafe(cols[2]);
                    decimal pct = ParseDecimalSafe(cols[3]);

                    // When the first parse yields zero and the cell contains a percent sign, the
                    // sign is stripped and the number is parsed again.
                    if (pct == 0 && (cols[3] ?? "").Contains("%"))
                        pct = ParseDecimalSafe((cols[3] ?? "").Replace("%", "").Trim());

                    // An all-zero row is dropped without being counted as skipped, so imported
                    // plus skipped can be less than the number of rows pasted.
                    if (fracBasica == 0 && exceso == 0 && impuesto == 0 && pct == 0)
                        continue;

                    // Fractions from percent-formatted cells are rescaled, so 0.12 becomes 12; a
                    // value of 0, or of 1 and above, is kept.
                    if (pct > 0 && pct < 1) pct *= 100m;

                    nuevo.Add(new TramoIrItem
                    {
                        FraccionBasica = fracBasica,
                        ExcesoHasta = exceso,
                        ImpuestoFraccionBasica = impuesto,
                        PorcentajeExcedente = pct
                    });
                    imported++;
                }

                if (nuevo.Count == 0)
                {
                    MensajeEstado = "No se pudo importar. Copia 4 columnas desde Excel.";
                    return;
                }

                Tramos.Clear();
                foreach (var x in nuevo.OrderBy(x => x.FraccionBasica))
                    Tramos.Add(x);

                // Runs the same cleanup as Cargar, so an imported table ends up in the same shape
                // as a loaded one.
                NormalizarTramos();
                MensajeEstado = $"Tramos importados: {imported}. Filas ignoradas: {skipped}. (Recuerda Guardar)";
                LimpiarResultadoEmpleado();
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error importando Tramos: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes one tab-separated line per bracket, in ascending FraccionBasica order with no
        /// header and numbers in invariant format, so the text pastes into four spreadsheet columns
        /// and ImportarTramosDesdeClipboard can read it back. A bracket 15549, 20188, 167, 10
        /// becomes "15549\t20188\t167\t10", and an ExcesoHasta of 0 becomes "en adelante".
        /// </summary>
        private void ExportarTramosAClipboard()
        {
            try
            {
                var sb = new System.Text.StringBuilder();

                foreach (var t in Tramos.OrderBy(x => x.FraccionBasica))
                {
                    string exceso = (t.ExcesoHasta == 0m)
                        ? "en adelante"
                        : t.ExcesoHasta.ToString(CultureInfo.InvariantCulture);

                    sb.Append(t.FraccionBasica.ToString(CultureInfo.InvariantCulture)).Append('\t');
                    sb.Append(exceso).Append('\t');
                    sb.Append(t.ImpuestoFraccionBasica.ToString(CultureInfo.InvariantCulture)).Append('\t');
                    sb.Append(t.PorcentajeExcedente.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine();
                }

                Clipboard.SetText(sb.ToString());
                MensajeEstado = "Tramos exportados. Pega en Excel (Ctrl+V).";
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error exportando Tramos: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads only the first worksheet and takes columns 1–4 of each used row, with the same
        /// rules as the clipboard import except the percent-sign retry. A cancelled dialog returns
        /// without a message, a row that throws while being read counts as skipped, and Tramos is
        /// replaced only when at least one row was kept.
        /// </summary>
        private void ImportarTramosDesdeExcelArchivo()
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Seleccionar archivo Excel",
                    Filter = "Archivos Excel (*.xlsx)|*.xlsx",
                    Multiselect = false
                };

                if (dlg.ShowDialog() != true)
                    return;

                // The workbook is disposed when the method returns. Cell values are rendered with
                // the invariant culture, so ParseDecimalSafe's first pass gets plain numbers.
                using var wb = new XLWorkbook(dlg.FileName);
                var ws = wb.Worksheets.First();

                // The first used row is treated as the header and skipped, whatever sheet row it
                // is on.
                var nuevo = new ObservableCollection<TramoIrItem>();
                int imported = 0, skipped = 0;

                // Leer desde fila 2 (omitimos encabezado de la fila 1)
                foreach (var row in ws.RowsUsed().Skip(1))
                {
                    try
                    {
                        decimal fracBasica = ParseDecimalSafe(row.Cell(1).Value.ToString(CultureInfo.InvariantCulture));

                        string col2 = row.Cell(2).Value.ToString(CultureInfo.InvariantCulture);
                        decimal exceso = (col2 ?? "").Trim().ToLowerInvariant().Contains("adelante")
                            ? 0m
                            : ParseDecimalSafe(col2);

                        decimal impuesto = ParseDecimalSafe(row.Cell(3).Value.ToString(CultureInfo.InvariantCulture));
                        decimal pct = ParseDecimalSafe(row.Cell(4).Value.ToString(CultureInfo.InvariantCulture));

                        if (fracBasica == 0 && exceso == 0 && impuesto == 0 && pct == 0)
                            continue;

                        if (pct > 0 && pct < 1) pct *= 100m; // 0.05 -> 5

                        nuevo.Add(new TramoIrItem
                        {
                            FraccionBasica = fracBasica,
                            ExcesoHasta = exceso,
                            ImpuestoFraccionBasica = impuesto,
                            PorcentajeExcedente = pct
                        });
                        imported++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                if (nuevo.Count == 0)
                {
                    MensajeEstado = "No se encontraron filas válidas en el archivo Excel.";
                    return;
                }

                Tramos.Clear();
                foreach (var x in nuevo.OrderBy(x => x.FraccionBasica))
                    Tramos.Add(x);

                NormalizarTramos();
                MensajeEstado = $"Tramos importados desde archivo: {imported}. Filas ignoradas: {skipped}. (Recuerda Guardar)";
                LimpiarResultadoEmpleado();
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error importando archivo Excel: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes a header row and then one numeric row per bracket, in ascending FraccionBasica
        /// order, to a new "Tramos" sheet with the column layout the file import reads. It then
        /// opens the saved file with the shell's default application. Unlike the clipboard export,
        /// it writes the open top bracket as the number 0, which the import also reads as
        /// open-ended.
        /// </summary>
        private void ExportarTramosAExcelArchivo()
        {
            try
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Guardar archivo Excel",
                    Filter = "Archivos Excel (*.xlsx)|*.xlsx",
                    FileName = $"Tramos_IR_{ParseIntSafe(Anio, DateTime.Today.Year)}.xlsx"
                };

                if (dlg.ShowDialog() != true)
                    return;

                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Tramos");

                // Encabezados
                ws.Cell(1, 1).Value = "Fracción básica";
                ws.Cell(1, 2).Value = "Exceso hasta";
                ws.Cell(1, 3).Value = "Imp. fracción básica";
                ws.Cell(1, 4).Value = "% Excedente";

                int r = 2;
                foreach (var t in Tramos.OrderBy(x => x.FraccionBasica))
                {
                    ws.Cell(r, 1).Value = t.FraccionBasica;
                    ws.Cell(r, 2).Value = t.ExcesoHasta;
                    ws.Cell(r, 3).Value = t.ImpuestoFraccionBasica;
                    ws.Cell(r, 4).Value = t.PorcentajeExcedente;
                    r++;
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(dlg.FileName);

                // If launching the file fails, the workbook is already saved but the catch below
                // reports an error.
                Process.Start(new ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                });

                MensajeEstado = "Archivo Excel de tramos generado y abierto correctamente.";
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error exportando archivo Excel de tramos: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads two columns per row as integers, clamping cargas to 0–5 and canastas to at least
        /// 0, so "7\t12" becomes cargas 5 with 12 canastas and "2.0" fails int parsing and becomes
        /// 0. Rows with fewer than two columns count as skipped. Rebajas is replaced only if at
        /// least one row remains, and the normalization then merges duplicates and fills in missing
        /// counts.
        /// </summary>
        private void ImportarRebajasDesdeClipboard()
        {
            try
            {
                var txt = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(txt))
                {
                    MensajeEstado = "Portapapeles vacío. Copia primero el rango en Excel (Ctrl+C).";
                    return;
                }

                var rows = SplitRows(txt);
                int imported = 0;
                int skipped = 0;

                var nuevo = new ObservableCollection<RebajaCanastaItem>();

                foreach (var row in rows)
                {
                    var cols = SplitCols(row);

                    if (cols.Length < 2)
                    {
                        skipped++;
                        continue;
                    }

                    int cargas = ParseIntSafe(cols[0], 0);
                    int canastas = ParseIntSafe(cols[1], 0);

                    if (cargas < 0) cargas = 0;
                    if (cargas > 5) cargas = 5; // Cargas van de 0..5
                    if (canastas < 0) canastas = 0;

                    // Checked after clamping and on the raw text, so a row "\t" is dropped without
                    // being counted, while "x\ty" is kept as cargas 0, canastas 0.
                    if (string.IsNullOrWhiteSpace(cols[0]) && string.IsNullOrWhiteSpace(cols[1]))
                        continue;

                    nuevo.Add(new RebajaCanastaItem
                    {
                        CargasFamiliares = cargas,
                        NumeroCanastas = canastas
                    });
                    imported++;
                }

                if (nuevo.Count == 0)
                {
                    MensajeEstado = "No se pudo importar. Copia 2 columnas (Cargas, #Canastas).";
                    return;
                }

                Rebajas.Clear();
                // Rows are added in pasted order; the normalization below rebuilds the list sorted
                // by cargas and keeps the last row for each duplicate count.
                foreach (var x in nuevo)
                    Rebajas.Add(x);

                int anio = ParseIntSafe(Anio, DateTime.Today.Year);
                NormalizarRebajasConPlantilla(anio);

                MensajeEstado = $"Rebajas importadas: {imported}. Filas ignoradas: {skipped}. (Recuerda Guardar)";
                LimpiarResultadoEmpleado();
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error importando Rebajas: " + ex.Message;
            }
        }

        /// <summary>
        /// Normalizes before writing, so an export can itself change Rebajas, for example by
        /// filling in missing counts; the repair flag is discarded and no repair message appears.
        /// The output has one "cargas\tcanastas" line per row, such as "3\t3", with no header.
        /// </summary>
        private void ExportarRebajasAClipboard()
        {
            try
            {
                int anio = ParseIntSafe(Anio, DateTime.Today.Year);
                NormalizarRebajasConPlantilla(anio);

                var sb = new System.Text.StringBuilder();
                foreach (var r in Rebajas.OrderBy(x => x.CargasFamiliares))
                {
                    sb.Append(r.CargasFamiliares).Append('\t').Append(r.NumeroCanastas).AppendLine();
                }
                Clipboard.SetText(sb.ToString());
                MensajeEstado = "Rebajas exportadas. Pega en Excel (Ctrl+V).";
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error exportando Rebajas: " + ex.Message;
            }
        }

        // =========================
        // IMPORT/EXPORT — REBAJAS (EXCEL .XLSX)
        // =========================
        private void ImportarRebajasDesdeExcelArchivo()
        {
            // Follows the bracket file import: first worksheet, first used row skipped as the
            // header, and columns 1 and 2 read as integers with the same clamping as the clipboard
            // import. There is no blank-row check, so a used row whose first two cells are empty
            // becomes cargas 0, canastas 0 before normalization.
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Seleccionar archivo Excel",
                    Filter = "Archivos Excel (*.xlsx)|*.xlsx",
                    Multiselect = false
                };

                if (dlg.ShowDialog() != true)
                    return;

                using var wb = new XLWorkbook(dlg.FileName);
                var ws = wb.Worksheets.First();

                var nuevo = new ObservableCollection<RebajaCanastaItem>();
                int imported = 0, skipped = 0;

                foreach (var row in ws.RowsUsed().Skip(1))
                {
                    try
                    {
                        // A cell holding 2 renders as "2" and parses, while a value such as 2.5
                        // renders as "2.5", fails int parsing and becomes 0.
                        int cargas = ParseIntSafe(row.Cell(1).Value.ToString(CultureInfo.InvariantCulture), 0);
                        int canastas = ParseIntSafe(row.Cell(2).Value.ToString(CultureInfo.InvariantCulture), 0);

                        if (cargas < 0) cargas = 0;
                        if (cargas > 5) cargas = 5; // Normalmente 0..5
                        if (canastas < 0) canastas = 0;

                        nuevo.Add(new RebajaCanastaItem
                        {
                            CargasFamiliares = cargas,
                            NumeroCanastas = canastas
                        });
                        imported++;
                    }
                    catch
                    {
                        skipped++;
                    }
                }

                if (nuevo.Count == 0)
                {
                    MensajeEstado = "No se encontraron filas válidas en el archivo Excel de rebajas.";
                    return;
                }

                Rebajas.Clear();
                // OrderBy is stable, so rows with equal cargas keep their file order, and the
                // last-wins rule of the normalization keeps the one lowest in the sheet.
                foreach (var x in nuevo.OrderBy(x => x.CargasFamiliares))
                    Rebajas.Add(x);

                int anio = ParseIntSafe(Anio, DateTime.Today.Year);
                NormalizarRebajasConPlantilla(anio);

                MensajeEstado = $"Rebajas importadas desde archivo: {imported}. Filas ignoradas: {skipped}. (Recuerda Guardar)";
                LimpiarResultadoEmpleado();
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error importando archivo Excel de rebajas: " + ex.Message;
            }
        }

        /// <summary>
        /// Normalizes before the save dialog opens, so a cancelled export still leaves Rebajas
        /// rebuilt. The file gets a "Rebajas" sheet with a header and one row per cargas value,
        /// then opens in the default application like the bracket export.
        /// </summary>
        private void ExportarRebajasAExcelArchivo()
        {
            try
            {
                int anio = ParseIntSafe(Anio, DateTime.Today.Year);
                NormalizarRebajasConPlantilla(anio);

                var dlg = new SaveFileDialog
                {
                    Title = "Guardar archivo Excel",
                    Filter = "Archivos Excel (*.xlsx)|*.xlsx",
                    FileName = $"Rebajas_IR_{anio}.xlsx"
                };

                if (dlg.ShowDialog() != true)
                    return;

                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Rebajas");

                ws.Cell(1, 1).Value = "Cargas familiares";
                ws.Cell(1, 2).Value = "# Canastas";

                int r = 2;
                foreach (var item in Rebajas.OrderBy(x => x.CargasFamiliares))
                {
                    ws.Cell(r, 1).Value = item.CargasFamiliares;
                    ws.Cell(r, 2).Value = item.NumeroCanastas;
                    r++;
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(dlg.FileName);

                Process.Start(new ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                });

                MensajeEstado = "Archivo Excel de rebajas generado y abierto correctamente.";
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error exportando archivo Excel de rebajas: " + ex.Message;
            }
        }

private static string[] SplitRows(string raw)
        {
            // CRLF and lone CR are converted to LF first, so line endings of any style split the
            // same way. Empty lines, such as the one after a trailing newline, are removed, but
            // whitespace-only lines stay and are later skipped for having too few columns.
            raw = raw.Replace("\r\n", "\n").Replace("\r", "\n");
            return raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] SplitCols(string row)
        {
            // Separators are tried in order (tab, then semicolon, then comma) for each row.
            // "12,5\t3" splits on the tab and keeps "12,5" whole, while "12208,15549,0,5" splits
            // on commas because it has no tab or semicolon.
            if (row.Contains('\t')) return row.Split('\t');
            if (row.Contains(';')) return row.Split(';');
            if (row.Contains(',')) return row.Split(',');
            return new[] { row };
        }

        // =========================
        // CÁLCULO IR (DB)
        // =========================
        private void LimpiarResultadoEmpleado()
        {
            // Called from every input setter and after load, save and import, so a preview does
            // not stay on screen once the year, employee, parameters or whole tables change.
            SueldoAnual = 0;
            GastosPersonalesTotal = 0;
            CargasFamiliares = 0;
            BaseEjemplo = 0;
            ImpuestoCausado = 0;
            RebajaAplicada = 0;
            ImpuestoEjemplo = 0;
            TramoUsado = "";
        }

        /// <summary>
        /// With no employee selected, the preview is zeroed. Otherwise the result comes from
        /// Db.CalcularImpuestoRenta, which receives only the year and the employee, not the Tramos
        /// or Rebajas collections. Amounts are rounded with Math.Round's default to-even rule, so
        /// 2.345 becomes 2.34 and 2.355 becomes 2.36.
        /// </summary>
        private void CalcularPreview()
        {
            // Vista previa por empleado: Impuesto causado - Rebajas canasta (anual)
            if (EmpleadoSeleccionado == null)
            {
                SueldoAnual = 0;
                GastosPersonalesTotal = 0;
                CargasFamiliares = 0;
                BaseEjemplo = 0;
                ImpuestoCausado = 0;
                RebajaAplicada = 0;
                ImpuestoEjemplo = 0;
                TramoUsado = "";
                return;
            }

            int anio = ParseIntSafe(Anio, DateTime.Today.Year);
            var res = Db.CalcularImpuestoRenta(anio, EmpleadoSeleccionado);

            SueldoAnual = Math.Round(res.SueldoAnual, 2);
            GastosPersonalesTotal = Math.Round(res.GastosPersonalesTotal, 2);
            CargasFamiliares = res.CargasFamiliares;
            BaseEjemplo = Math.Round(res.BaseImponible, 2);

            ImpuestoCausado = Math.Round(res.ImpuestoCausado, 2);
            RebajaAplicada = Math.Round(res.RebajaAplicada, 2);
            ImpuestoEjemplo = Math.Round(res.ImpuestoAPagar, 2);

            // A null bracket description from Db shows as empty text.
            TramoUsado = res.TramoUsado ?? "";
        }

        // =========================
        // PARÁMETROS: normalizaciones + plantillas
        // =========================
        private void NormalizarTramos()
        {
            // Works in three passes. First it drops rows whose four values are all 0, walking
            // backwards so RemoveAt does not shift rows still to be checked. Then it rescales
            // fractional percentages, such as 0.35 to 35, and finally rebuilds the list ordered by
            // FraccionBasica. Clear and Add keep the same item instances, and OrderBy's stable
            // sort keeps rows with equal FraccionBasica in their previous order.
            for (int i = Tramos.Count - 1; i >= 0; i--)
            {
                var t = Tramos[i];
                if (t.FraccionBasica == 0 && t.ExcesoHasta == 0 && t.ImpuestoFraccionBasica == 0 && t.PorcentajeExcedente == 0)
                    Tramos.RemoveAt(i);
            }

            foreach (var t in Tramos)
            {
                if (t.PorcentajeExcedente > 0 && t.PorcentajeExcedente < 1)
                    t.PorcentajeExcedente *= 100m;
            }

            var ordered = Tramos.OrderBy(x => x.FraccionBasica).ToList();
            Tramos.Clear();
            foreach (var x in ordered) Tramos.Add(x);
        }


        /// <summary>
        /// Ajusta / repara las REBAJAS para que siempre cumplan la plantilla.
        /// - Completa las cargas 0..5 que falten.
        /// - Si el año es 2026: si faltan filas o los valores parecen de la plantilla genérica, las repara con la tabla oficial.
        /// </summary>
        private bool NormalizarRebajasConPlantilla(int anio)
        {
            // Sanitiza (evita rangos raros)
            for (int i = Rebajas.Count - 1; i >= 0; i--)
            {
                // Clamps cargas to 0–5 and canastas to at least 0 on the existing items. A row
                // left at 0 and 0 is removed only while the list still holds more than six rows, a
                // count that falls as rows go; with six or fewer, such a row stays and gives
                // cargas 0 zero canastas.
                var r = Rebajas[i];
                if (r.CargasFamiliares < 0) r.CargasFamiliares = 0;
                if (r.CargasFamiliares > 5) r.CargasFamiliares = 5;
                if (r.NumeroCanastas < 0) r.NumeroCanastas = 0;

                // Si quedó "vacío", lo quitamos para reconstruir luego
                if (r.CargasFamiliares == 0 && r.NumeroCanastas == 0 && Rebajas.Count > 6)
                    Rebajas.RemoveAt(i);
            }

            // Map actual por cargas (evita duplicados)
            var dict = Rebajas
                .GroupBy(x => x.CargasFamiliares)
                .Select(g => g.Last())
                .ToDictionary(x => x.CargasFamiliares, x => x.NumeroCanastas);

            // The dictionary built above keeps one entry per cargas value, taken from the last row
            // in list order, so rows (2,4) followed by (2,6) leave 2 → 6. repaired becomes true
            // only in the special-cased year, when the fixed table replaces the data.
            bool repaired = false;

            // In the special-cased year, the fixed table replaces the data when any count from 0
            // to 5 is missing or when counts 0, 1 and 2 all have 5 or fewer canastas, the shape of
            // the generic template {0:0 … 5:5}. Data with higher values, such as the fixed table
            // itself, is kept. Other years only gain their missing counts, each with canastas
            // equal to cargas, and never report a repair.
            if (anio == 2026)
            {
                // OFICIAL 2026
                var expected = new Dictionary<int, int>
                {
                    {0,7},{1,9},{2,11},{3,14},{4,17},{5,20}
                };

                var keysOk = expected.Keys.All(k => dict.ContainsKey(k));
                var pareceGenerica = dict.Count >= 6
                            && dict.ContainsKey(0) && dict.ContainsKey(1) && dict.ContainsKey(2)
                            && dict[0] <= 5 && dict[1] <= 5 && dict[2] <= 5; // valores de la plantilla genérica

                if (!keysOk || pareceGenerica)
                {
                    dict = new Dictionary<int, int>(expected);
                    repaired = true;
                }
                else
                {
                    foreach (var k in expected.Keys)
                    {
                        if (!dict.ContainsKey(k))
                        {
                            dict[k] = expected[k];
                            repaired = true;
                        }
                    }
                }
            }
            else
            {
                // Genérico: canastas = cargas
                for (int i = 0; i <= 5; i++)
                    if (!dict.ContainsKey(i)) dict[i] = i;
            }

            // The list is rebuilt from new items in ascending cargas order, so any
            // RebajaCanastaItem held elsewhere, such as a grid's selected row, is no longer part
            // of Rebajas.
            Rebajas.Clear();
            foreach (var k in dict.Keys.OrderBy(x => x))
                Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = k, NumeroCanastas = dict[k] });

            return repaired;
        }

        /// <summary>
        /// NumeroCanastas equals CargasFamiliares for 0 through 5, the same values the
        /// normalization uses to fill gaps in other years.
        /// </summary>
        private void CargarPlantillaRebajasBasica()
        {
            Rebajas.Clear();
            for (int i = 0; i <= 5; i++)
                Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = i, NumeroCanastas = i });
        }

        /// <summary>
        /// Clears the list, then adds the same six pairs as the expected table in
        /// NormalizarRebajasConPlantilla, so the normalization keeps them unchanged after Cargar.
        /// </summary>
        private void CargarPlantillaRebajasOficial2026()
        {
            Rebajas.Clear();
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 0, NumeroCanastas = 7 });
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 1, NumeroCanastas = 9 });
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 2, NumeroCanastas = 11 });
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 3, NumeroCanastas = 14 });
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 4, NumeroCanastas = 17 });
            Rebajas.Add(new RebajaCanastaItem { CargasFamiliares = 5, NumeroCanastas = 20 });
        }

        /// <summary>
        /// Appends three brackets without clearing Tramos, so it expects an empty list; the last
        /// bracket's ExcesoHasta of 0 makes it open-ended.
        /// </summary>
        private void CargarPlantillaTramosMinima()
        {
            Tramos.Add(new TramoIrItem
            {
                FraccionBasica = 0m,
                ExcesoHasta = 10000m,
                ImpuestoFraccionBasica = 0m,
                PorcentajeExcedente = 0m
            });
            Tramos.Add(new TramoIrItem
            {
                FraccionBasica = 10000m,
                ExcesoHasta = 20000m,
                ImpuestoFraccionBasica = 0m,
                PorcentajeExcedente = 5m
            });
            Tramos.Add(new TramoIrItem
            {
                FraccionBasica = 20000m,
                ExcesoHasta = 0m,
                ImpuestoFraccionBasica = 0m,
                PorcentajeExcedente = 10m
            });
        }

        /// <summary>
        /// Appends without clearing Tramos. The rows are already in ascending FraccionBasica order
        /// with percentages on the 0–100 scale, and the last one is open-ended.
        /// </summary>
        private void CargarPlantillaTramosOficial2026()
        {
            // Tabla oficial 2026
            Tramos.Add(new TramoIrItem { FraccionBasica = 0m, ExcesoHasta = 12208m, ImpuestoFraccionBasica = 0m, PorcentajeExcedente = 0m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 12208m, ExcesoHasta = 15549m, ImpuestoFraccionBasica = 0m, PorcentajeExcedente = 5m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 15549m, ExcesoHasta = 20188m, ImpuestoFraccionBasica = 167m, PorcentajeExcedente = 10m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 20188m, ExcesoHasta = 26700m, ImpuestoFraccionBasica = 631m, PorcentajeExcedente = 12m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 26700m, ExcesoHasta = 35136m, ImpuestoFraccionBasica = 1412m, PorcentajeExcedente = 15m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 35136m, ExcesoHasta = 46575m, ImpuestoFraccionBasica = 2678m, PorcentajeExcedente = 20m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 46575m, ExcesoHasta = 62005m, ImpuestoFraccionBasica = 4965m, PorcentajeExcedente = 25m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 62005m, ExcesoHasta = 82679m, ImpuestoFraccionBasica = 8823m, PorcentajeExcedente = 30m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 82679m, ExcesoHasta = 109956m, ImpuestoFraccionBasica = 15025m, PorcentajeExcedente = 35m });
            Tramos.Add(new TramoIrItem { FraccionBasica = 109956m, ExcesoHasta = 0m, ImpuestoFraccionBasica = 24572m, PorcentajeExcedente = 37m });
        }

        // =========================
        // PARSERS
        // =========================
        private static int ParseIntSafe(string? s, int fallback)
        {
            // Trims before parsing, so " 3 " gives 3; null, empty text, decimal text such as "3.0"
            // and values outside int range all return the fallback.
            return int.TryParse((s ?? "").Trim(), out var v) ? v : fallback;
        }

        /// <summary>
        /// Tries the invariant culture first, then es-EC, then the current culture, and returns 0
        /// when none succeed, so a bad cell is read as zero and never throws. The invariant pass
        /// takes a comma as a thousands separator only beside a dot, as in "11,902.00", so a lone
        /// comma such as "12,208" is left to es-EC, which reads it as a decimal.
        /// </summary>
        private static decimal ParseDecimalSafe(string? s)
        {
            // Null becomes empty text, which no TryParse call accepts, so the method returns 0.
            s = (s ?? "").Trim();

            if (decimal.TryParse(s, EstiloNumero(s), CultureInfo.InvariantCulture, out var a)) return a;
            if (decimal.TryParse(s, NumberStyles.Any, new CultureInfo("es-EC"), out var b)) return b;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var c)) return c;

            return 0m;
        }


        /// <summary>
        /// A bindable bracket row: each setter raises PropertyChanged, so grid edits and the
        /// rescaling in NormalizarTramos show at once. The setters do no validation; ranges and
        /// scaling come only from the import and normalization code.
        /// </summary>
        public class TramoIrItem : BaseViewModel
        {
            private decimal _fraccionBasica;
            private decimal _excesoHasta;
            private decimal _impuestoFraccionBasica;
            private decimal _porcentajeExcedente;

            public decimal FraccionBasica
            {
                get => _fraccionBasica;
                set { _fraccionBasica = value; OnPropertyChanged(nameof(FraccionBasica)); }
            }

            public decimal ExcesoHasta
            {
                get => _excesoHasta;
                set { _excesoHasta = value; OnPropertyChanged(nameof(ExcesoHasta)); }
            }

            public decimal ImpuestoFraccionBasica
            {
                get => _impuestoFraccionBasica;
                set { _impuestoFraccionBasica = value; OnPropertyChanged(nameof(ImpuestoFraccionBasica)); }
            }

            public decimal PorcentajeExcedente
            {
                get => _porcentajeExcedente;
                set { _porcentajeExcedente = value; OnPropertyChanged(nameof(PorcentajeExcedente)); }
            }
        }

        /// <summary>
        /// A bindable rebate row. Its values are clamped only by the import and normalization code,
        /// so a grid edit can hold any int until the next normalization.
        /// </summary>
        public class RebajaCanastaItem : BaseViewModel
        {
            private int _cargasFamiliares;
            private int _numeroCanastas;

            public int CargasFamiliares
            {
                get => _cargasFamiliares;
                set { _cargasFamiliares = value; OnPropertyChanged(nameof(CargasFamiliares)); }
            }

            public int NumeroCanastas
            {
                get => _numeroCanastas;
                set { _numeroCanastas = value; OnPropertyChanged(nameof(NumeroCanastas)); }
            }
        }

        /// <summary>
        /// A minimal ICommand built from two delegates. CanExecuteChanged is forwarded to
        /// CommandManager.RequerySuggested, so WPF re-evaluates predicates such as the Count &gt; 0
        /// export checks when it requeries on input and focus changes, not when a collection
        /// changes.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            private readonly Func<object?, bool> _canExecute;

            public RelayCommand(Action<object?> execute, Func<object?, bool> canExecute)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute(parameter);
            public void Execute(object? parameter) => _execute(parameter);

            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
