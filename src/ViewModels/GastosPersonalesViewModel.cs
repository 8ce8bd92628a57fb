/*
 * Estimates an employee's annual personal-expense tax rebate from their monthly salary, their
 * family dependants and per-year parameters read through Db, and fills an Excel Formulario 107
 * template with the same figures. Every setter for an expense, the catastrophic flag, the employee
 * or the year calls RefrescarAuto, which recomputes all the display strings, so the screen follows
 * each edit. Year parameters and rebate rows are cached in _param and _rebajas, keyed by
 * _anioCargado, and any method that sees a different parsed year reloads them first.
 * GenerarFormulario107 calls Guardar before it touches the template, so a generated form always
 * follows a save of the typed expenses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Win32;

using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    public class GastosPersonalesViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept as text because it is bound to an input; ParseIntSafe turns it into a number and
        /// falls back to the current year when it is not an integer.
        /// </summary>
        private string _anio = DateTime.Today.Year.ToString();

        private EmpleadoModel? _empleadoSeleccionado;
        /// <summary>
        /// Exposes Db's own collection rather than a copy, so the list the view shows changes
        /// whenever Db.RefreshEmpleados updates it.
        /// </summary>
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        private string _mensajeEstado = "Selecciona empleado y año, luego Cargar.";

        /// <summary>
        /// Cap on deductible expenses from the last RefrescarAuto run with an employee;
        /// GenerarFormulario107 reads it to cap the total it subtracts, and ResetAuto leaves it at
        /// its last value.
        /// </summary>
        private decimal _limiteFinalGp;
        /// <summary>
        /// The six expense amounts are kept as the raw typed text; ParseDec reads blank or
        /// unparseable text as zero, so partial input never throws.
        /// </summary>
        private string _vivienda = "";
        private string _salud = "";
        private string _educacion = "";
        private string _alimentacion = "";
        private string _vestimenta = "";
        private string _turismo = "";
        private bool _esCatastrofica;

        /// <summary>
        /// Display-only results written by RefrescarAuto and restored to these same defaults by
        /// ResetAuto.
        /// </summary>
        private string _ingresoAnualTexto = "$0.00";
        private string _iessTexto = "$0.00";
        private string _baseImponibleTexto = "$0.00";
        private string _cargasTexto = "0";
        private string _canastasTexto = "0";
        private string _cfbTexto = "$0.00";
        private string _techo80Texto = "$0.00";
        private string _techoCanastasTexto = "$0.00";
        private string _limiteFinalTexto = "$0.00";
        private string _baseRebajaTexto = "$0.00";
        private string _pctRebajaTexto = "18%";
        private string _rebajaEstimadaTexto = "$0.00";

        /// <summary>
        /// Parameters and rebate rows for the year held in _anioCargado; since _anioCargado starts
        /// at 0, the first refresh with an employee always loads them.
        /// </summary>
        private ImpuestoRentaParametroModel? _param;
        private List<ImpuestoRentaRebajaModel> _rebajas = new();
        private int _anioCargado;

        public Action? OnRegresar { get; set; }

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                // Clearing comes first, so expenses typed for the previous employee or year are
                // never applied to the new selection.
                LimpiarCampos(mostrarMensaje: false);
                RefrescarAuto();
            }
        }

        public string Anio
        {
            get => _anio;
            set
            {
                _anio = value;
                OnPropertyChanged(nameof(Anio));
                LimpiarCampos(mostrarMensaje: false);
                RefrescarAuto();
            }
        }

        public string MensajeEstado
        {
            get => _mensajeEstado;
            set { _mensajeEstado = value; OnPropertyChanged(nameof(MensajeEstado)); }
        }

        public string Vivienda
        {
            get => _vivienda;
            // Each expense setter also raises TotalGpTexto, a computed property with no backing
            // field, so the view rereads the sum.
            set { _vivienda = value; OnPropertyChanged(nameof(Vivienda)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public string Salud
        {
            get => _salud;
            set { _salud = value; OnPropertyChanged(nameof(Salud)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public string Educacion
        {
            get => _educacion;
            set { _educacion = value; OnPropertyChanged(nameof(Educacion)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public string Alimentacion
        {
            get => _alimentacion;
            set { _alimentacion = value; OnPropertyChanged(nameof(Alimentacion)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public string Vestimenta
        {
            get => _vestimenta;
            set { _vestimenta = value; OnPropertyChanged(nameof(Vestimenta)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public string Turismo
        {
            get => _turismo;
            set { _turismo = value; OnPropertyChanged(nameof(Turismo)); OnPropertyChanged(nameof(TotalGpTexto)); RefrescarAuto(); }
        }

        public bool EsCatastrofica
        {
            get => _esCatastrofica;
            // The flag changes only the rebate percentage, not the sum, so TotalGpTexto is not
            // raised here.
            set { _esCatastrofica = value; OnPropertyChanged(nameof(EsCatastrofica)); RefrescarAuto(); }
        }

        /// <summary>
        /// Sum of all six fields, Turismo included, before any cap is applied.
        /// </summary>
        public string TotalGpTexto => ToMoney(GetTotalGp());
        public string IngresoAnualTexto { get => _ingresoAnualTexto; set { _ingresoAnualTexto = value; OnPropertyChanged(nameof(IngresoAnualTexto)); } }
        public string IessTexto { get => _iessTexto; set { _iessTexto = value; OnPropertyChanged(nameof(IessTexto)); } }
        public string BaseImponibleTexto { get => _baseImponibleTexto; set { _baseImponibleTexto = value; OnPropertyChanged(nameof(BaseImponibleTexto)); } }
        public string CargasTexto { get => _cargasTexto; set { _cargasTexto = value; OnPropertyChanged(nameof(CargasTexto)); } }
        public string CanastasTexto { get => _canastasTexto; set { _canastasTexto = value; OnPropertyChanged(nameof(CanastasTexto)); } }
        public string CfbTexto { get => _cfbTexto; set { _cfbTexto = value; OnPropertyChanged(nameof(CfbTexto)); } }
        public string Techo80Texto { get => _techo80Texto; set { _techo80Texto = value; OnPropertyChanged(nameof(Techo80Texto)); } }
        public string TechoCanastasTexto { get => _techoCanastasTexto; set { _techoCanastasTexto = value; OnPropertyChanged(nameof(TechoCanastasTexto)); } }
        public string LimiteFinalTexto { get => _limiteFinalTexto; set { _limiteFinalTexto = value; OnPropertyChanged(nameof(LimiteFinalTexto)); } }
        public string BaseRebajaTexto { get => _baseRebajaTexto; set { _baseRebajaTexto = value; OnPropertyChanged(nameof(BaseRebajaTexto)); } }
        public string PctRebajaTexto { get => _pctRebajaTexto; set { _pctRebajaTexto = value; OnPropertyChanged(nameof(PctRebajaTexto)); } }
        public string RebajaEstimadaTexto { get => _rebajaEstimadaTexto; set { _rebajaEstimadaTexto = value; OnPropertyChanged(nameof(RebajaEstimadaTexto)); } }

        public ICommand CargarCommand { get; }
        public ICommand GuardarCommand { get; }
        public ICommand GenerarFormulario107Command { get; }
        public ICommand LimpiarCommand { get; }
        public ICommand PonerEnCeroCommand { get; }
        public ICommand RegresarCommand { get; }

        public GastosPersonalesViewModel()
        {
            // Db is prepared and its employee list refreshed before the commands exist, so the
            // list has data when the view first binds.
            Db.Initialize();
            Db.RefreshEmpleados();

            // These can-execute checks are re-run through CommandManager.RequerySuggested, so
            // Cargar, Guardar, the form and PonerEnCero stay disabled until an employee is chosen.
            CargarCommand = new RelayCommand(_ => Cargar(), _ => EmpleadoSeleccionado != null);
            GuardarCommand = new RelayCommand(_ => Guardar(), _ => EmpleadoSeleccionado != null);
            GenerarFormulario107Command = new RelayCommand(_ => GenerarFormulario107(), _ => EmpleadoSeleccionado != null);
            // Limpiar and Regresar need no employee; Regresar does nothing when no handler has
            // been assigned to OnRegresar.
            LimpiarCommand = new RelayCommand(_ => LimpiarCampos(), _ => true);
            PonerEnCeroCommand = new RelayCommand(_ => PonerEnCero(), _ => EmpleadoSeleccionado != null);
            RegresarCommand = new RelayCommand(_ => OnRegresar?.Invoke(), _ => true);
        }



        private void Cargar()
        {
            if (EmpleadoSeleccionado == null)
            {
                return;
            }

            int anioActual = ParseIntSafe(Anio, DateTime.Today.Year);

            // Db may return null here; RefrescarAuto then retries the lookup on each refresh and
            // works with a CFB of 0 and the default percentages.
            _param = Db.GetImpuestoRentaParametros(anioActual);
            _rebajas = Db.GetImpuestoRentaRebajas(anioActual) ?? new List<ImpuestoRentaRebajaModel>();
            _anioCargado = anioActual;

            // The expense fields are cleared rather than filled from stored data, so the user
            // types them again after loading.
            LimpiarCampos(mostrarMensaje: false);
            RefrescarAuto();
            MensajeEstado = $"Datos automáticos cargados para {anioActual}. Ingresa los gastos manualmente.";
            OnPropertyChanged(nameof(TotalGpTexto));
        }

        private void Guardar()
        {
            if (EmpleadoSeleccionado == null)
            {
                return;
            }

            int anio = ParseIntSafe(Anio, DateTime.Today.Year);

            // The worker code is trimmed, with null stored as an empty string, and every amount
            // goes through ParseDec, so blank fields are stored as 0.
            Db.SaveGastosPersonales(new GastosPersonalesModel
            {
                Anio = anio,
                CodigoTrabajador = (EmpleadoSeleccionado.CodigoTrabajador ?? "").Trim(),
                Vivienda = ParseDec(Vivienda),
                Salud = ParseDec(Salud),
                Educacion = ParseDec(Educacion),
                Alimentacion = ParseDec(Alimentacion),
                Vestimenta = ParseDec(Vestimenta),
                Turismo = ParseDec(Turismo),
                EsCatastrofica = EsCatastrofica
            });

            // If the year text changed since the last load, parameters are reloaded so the
            // recompute and the message use the year just saved.
            if (_anioCargado != anio)
            {
                _param = Db.GetImpuestoRentaParametros(anio);
                _rebajas = Db.GetImpuestoRentaRebajas(anio) ?? new List<ImpuestoRentaRebajaModel>();
                _anioCargado = anio;
            }

            RefrescarAuto();
            // The message shows the uncapped sum, not the deductible limit.
            MensajeEstado = $"GP guardado para {anio}. Total: {ToMoney(GetTotalGp())}";
        }

        /// <summary>
        /// Each assignment goes through its setter, which calls RefrescarAuto, so the results are
        /// recomputed once per field and once more below; with no employee each call only resets
        /// the outputs.
        /// </summary>
        private void LimpiarCampos(bool mostrarMensaje = true)
        {
            Vivienda = "";
            Salud = "";
            Educacion = "";
            Alimentacion = "";
            Vestimenta = "";
            Turismo = "";
            EsCatastrofica = false;

            RefrescarAuto();

            OnPropertyChanged(nameof(TotalGpTexto));

            if (mostrarMensaje)
            {
                MensajeEstado = "Campos limpiados. Ingresa los gastos manualmente.";
            }
        }


        /// <summary>
        /// Clears the same fields as LimpiarCampos but is only enabled with an employee; nothing is
        /// stored, so the database keeps the old values until Guardar runs.
        /// </summary>
        private void PonerEnCero()
        {
            Vivienda = "";
            Salud = "";
            Educacion = "";
            Alimentacion = "";
            Vestimenta = "";
            Turismo = "";
            EsCatastrofica = false;

            RefrescarAuto();
            OnPropertyChanged(nameof(TotalGpTexto));
            MensajeEstado = "Valores limpiados. Presiona Guardar para conservar el cambio.";
        }

        /// <summary>
        /// Saves, finds the template, asks for a target file, fills the first worksheet and opens
        /// the result with the shell; any exception along the way, from Guardar's database call to
        /// a file held open by another program, ends as text in MensajeEstado.
        /// </summary>
        private void GenerarFormulario107()
        {
            try
            {
                if (EmpleadoSeleccionado == null)
                {
                    MensajeEstado = "Selecciona un empleado.";
                    return;
                }

                // Saving also reruns RefrescarAuto, so _limiteFinalGp matches the current fields
                // and year when it is read below.
                Guardar();

                int anio = ParseIntSafe(Anio, DateTime.Today.Year);

                string rutaPlantilla = ResolveTemplate107Path();

                if (string.IsNullOrWhiteSpace(rutaPlantilla) || !File.Exists(rutaPlantilla))
                {
                    MensajeEstado = "No se encontró la plantilla Formulario107.xlsx en la carpeta Templates.";
                    return;
                }

                var empresa = Db.GetEmpresaActual();

                string nombreEmpleador = (empresa?.RazonSocial ?? "").Trim();
                string rucEmpleador = (empresa?.Ruc ?? "").Trim();

                // Invalid file name characters in the worker code become underscores, e.g. code
                // A/12 gives Formulario107_A_12_ followed by the year.
                string nombreSugerido = $"Formulario107_{SafeFilePart(EmpleadoSeleccionado.CodigoTrabajador)}_{anio}";

                var dlg = new SaveFileDialog
                {
                    Title = "Guardar Formulario 107",
                    Filter = "Archivo Excel (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = nombreSugerido
                };

                // Cancelling returns without a status change; the save done by Guardar above is
                // kept.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                NormalizeXlsxPath(dlg.FileName);

                // SaveAs writes to the path chosen in the dialog, so the template file stays
                // unchanged unless that same path is chosen.
                using var wb = new XLWorkbook(rutaPlantilla);
                var ws = wb.Worksheets.First();

                DateTime hoy = DateTime.Today;

                // Same derivation as RefrescarAuto: twelve monthly salaries, and 9.45 percent of
                // that rounded to cents as the IESS share; a salary of 1000 gives 12000 and
                // 1134.00.
                decimal ingresoAnual = EmpleadoSeleccionado.Sueldo * 12m;
                decimal iessAnual = Math.Round(ingresoAnual * 0.0945m, 2);

                // These individual amounts go to V24 to V28 uncapped; Turismo has no cell of its
                // own, though it counts in the capped total.
                decimal gpVivienda = ParseDec(Vivienda);
                decimal gpSalud = ParseDec(Salud);
                decimal gpEducacion = ParseDec(Educacion);
                decimal gpAlimentacion = ParseDec(Alimentacion);
                decimal gpVestimenta = ParseDec(Vestimenta);
                // As in the estimate shown on screen, the expenses include Turismo and are capped
                // at the limit RefrescarAuto worked out.
                decimal gpValida = Math.Min(GetTotalGp(), _limiteFinalGp);

                // This value is written to V32. It subtracts the capped expenses and is floored at
                // zero.
                decimal baseImponibleGravada = Math.Max(0, ingresoAnual - iessAnual - gpValida);

                // Called after Guardar has stored the expenses shown on screen for this year and
                // employee.
                var impuestoCalculado = Db.CalcularImpuestoRenta(anio, EmpleadoSeleccionado);

                // The year is padded to four digits and written one digit per cell.
                string anioTxt = anio.ToString("0000");
                ws.Cell("Z5").Value = anioTxt[0].ToString();
                ws.Cell("AA5").Value = anioTxt[1].ToString();
                ws.Cell("AB5").Value = anioTxt[2].ToString();
                ws.Cell("AC5").Value = anioTxt[3].ToString();

                // Month and day come from today's date, zero-padded, one digit per cell; the 7th
                // is written as "0" and "7".
                string mesTxt = hoy.Month.ToString("00");
                ws.Cell("AD5").Value = mesTxt[0].ToString();
                ws.Cell("AE5").Value = mesTxt[1].ToString();

                string diaTxt = hoy.Day.ToString("00");
                ws.Cell("AH5").Value = diaTxt[0].ToString();
                ws.Cell("AI5").Value = diaTxt[1].ToString();

                ws.Cell("B7").Value = rucEmpleador;
                ws.Cell("P7").Value = nombreEmpleador;

                ws.Cell("B11").Value = (EmpleadoSeleccionado.Cedula ?? "").Trim();
                ws.Cell("P11").Value = (EmpleadoSeleccionado.NombreCompleto ?? "").Trim();

                // Annual income is written to both V14 and V37; the rows set to 0 are concepts
                // this screen does not compute.
                ws.Cell("V14").Value = ingresoAnual;
                ws.Cell("V15").Value = 0;
                ws.Cell("V16").Value = 0;
                ws.Cell("V17").Value = 0;
                ws.Cell("V18").Value = 0;
                ws.Cell("V19").Value = 0;
                ws.Cell("V20").Value = 0;

                ws.Cell("V22").Value = iessAnual;
                ws.Cell("V23").Value = 0;
                ws.Cell("V24").Value = gpVivienda;
                ws.Cell("V25").Value = gpSalud;
                ws.Cell("V26").Value = gpEducacion;
                ws.Cell("V27").Value = gpAlimentacion;
                ws.Cell("V28").Value = gpVestimenta;
                ws.Cell("V29").Value = 0;
                ws.Cell("V30").Value = 0;
                ws.Cell("V31").Value = 0;
                ws.Cell("V32").Value = baseImponibleGravada;

                ws.Cell("V33").Value = impuestoCalculado.ImpuestoCausado;
                ws.Cell("V34").Value = 0;
                ws.Cell("V35").Value = 0;
                ws.Cell("V36").Value = impuestoCalculado.ImpuestoAPagar;
                ws.Cell("V37").Value = ingresoAnual;

                // The dialog name is normalised here: "rol.xlsx.xlsx" becomes "rol.xlsx" and
                // "rol.txt" becomes "rol.xlsx".
                string rutaFinal = EnsureXlsxExtension(dlg.FileName);

                wb.SaveAs(rutaFinal);

                // UseShellExecute lets Windows open the file with whatever program is registered
                // for .xlsx.
                Process.Start(new ProcessStartInfo
                {
                    FileName = rutaFinal,
                    UseShellExecute = true
                });

                MensajeEstado = "Formulario 107 generado y abierto correctamente.";
            }
            catch (Exception ex)
            {
                MensajeEstado = "Error generando Formulario 107: " + ex.Message;
            }
        }

        /// <summary>
        /// Tries each candidate in order and returns the first that exists, or "" when none does;
        /// the base directory is searched before the working directory, then Templates folders one
        /// to three levels above the base directory.
        /// </summary>
        private static string ResolveTemplate107Path()
        {
            string baseDir = AppContext.BaseDirectory;
            string currentDir = Environment.CurrentDirectory;

            var candidates = new[]
            {
                Path.Combine(baseDir, "Templates", "Formulario107.xlsx"),
                Path.Combine(baseDir, "Formulario107.xlsx"),
                Path.Combine(currentDir, "Templates", "Formulario107.xlsx"),
                Path.Combine(currentDir, "Formulario107.xlsx"),
                Path.GetFullPath(Path.Combine(baseDir, @"..\Templates\Formulario107.xlsx")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\Templates\Formulario107.xlsx")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\Templates\Formulario107.xlsx"))
            };

            return candidates.FirstOrDefault(File.Exists) ?? "";
        }

        /// <summary>
        /// Blank input yields a bare file name, which resolves against the current working
        /// directory when saved; any extension other than .xlsx is replaced, so "a.csv" and "a"
        /// both become "a.xlsx".
        /// </summary>
        private static string EnsureXlsxExtension(string? path)
        {
            string ruta = (path ?? "").Trim();

            if (String.IsNullOrWhiteSpace(ruta))
            {
                return "Formulario107.xlsx";
            }

            // Removes one trailing ".xlsx" per pass until only one is left, so "a.xlsx.xlsx.xlsx"
            // becomes "a.xlsx".
            while (ruta.EndsWith(".xlsx.xlsx", StringComparison.OrdinalIgnoreCase))
            {
                ruta = ruta[..^".xlsx".Length];
            }

            if (!Path.GetExtension(ruta).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                ruta = Path.ChangeExtension(ruta, ".xlsx");
            }

            return ruta;
        }

        /// <summary>
        /// Unlike EnsureXlsxExtension this appends instead of replacing, so "a.csv" becomes
        /// "a.csv.xlsx" and blank input becomes ".xlsx".
        /// </summary>
        private static string NormalizeXlsxPath(string? path)
        {
            string ruta = (path ?? "").Trim();

            while (ruta.EndsWith(".xlsx.xlsx", StringComparison.OrdinalIgnoreCase))
            {
                ruta = ruta[..^5];
            }

            if (!ruta.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                ruta += ".xlsx";
            }

            return ruta;
        }

        /// <summary>
        /// Blank input becomes "empleado", and every character the platform forbids in file names
        /// becomes '_'.
        /// </summary>
        private static string SafeFilePart(string? value)
        {
            string limpio = String.IsNullOrWhiteSpace(value) ? "empleado" : value.Trim();

            foreach (char invalido in Path.GetInvalidFileNameChars())
            {
                limpio = limpio.Replace(invalido, '_');
            }

            return limpio;
        }

        /// <summary>
        /// Worked case with a salary of 1000, 2 dependants, no rebate row and a CFB of 800: income
        /// 12000, IESS 1134.00, base 10866.00, 80% cap 8692.80, basket cap 1600.00, so the limit is
        /// 1600.00; expenses of 2000 are cut to 1600 and at 18% the rebate is 288.00.
        /// </summary>
        private void RefrescarAuto()
        {
            if (EmpleadoSeleccionado == null)
            {
                ResetAuto();
                return;
            }

            int anio = ParseIntSafe(Anio, DateTime.Today.Year);

            // A lookup that returned null is repeated on every refresh, since _param stays null.
            if (_anioCargado != anio || _param == null)
            {
                _param = Db.GetImpuestoRentaParametros(anio);
                _rebajas = Db.GetImpuestoRentaRebajas(anio) ?? new List<ImpuestoRentaRebajaModel>();
                _anioCargado = anio;
            }

            decimal ingresoAnual = (EmpleadoSeleccionado.Sueldo * 12m);

            decimal iess = Math.Round(ingresoAnual * 0.0945m, 2);
            // Floored at zero, so a zero or negative salary gives a base of 0 and an 80% cap of 0.
            decimal baseImponible = Math.Max(0m, ingresoAnual - iess);

            // Dependants are clamped to 0..5 before both the basket lookup and the five-or-more
            // check below.
            int cargas = ClampCargas(EmpleadoSeleccionado.CargasFamiliares);
            int canastas = GetCanastasParaCargas(_anioCargado, cargas);

            // With no parameters the CFB is 0, which makes the basket cap, the limit and the
            // rebate all 0.
            decimal cfb = _param?.Cfb ?? 0m;

            decimal techoGp80 = Math.Round(baseImponible * 0.8m, 2);
            decimal techoPorCanastas = Math.Round(cfb * canastas, 2);

            // The smaller of the two caps becomes the deductible limit.
            decimal limiteFinalGp = Math.Min(techoGp80, techoPorCanastas);
            _limiteFinalGp = limiteFinalGp;

            decimal gp = GetTotalGp();
            decimal gpValida = Math.Min(gp, limiteFinalGp);

            // The 18% and 20% defaults apply only when no parameters are loaded; a stored 18 or
            // 0.18 both become 0.18 after NormalizePct.
            decimal pctRebaja = NormalizePct((_param?.RebajaGeneralPct ?? 0.18m));
            decimal pctCatastro = NormalizePct((_param?.RebajaCatastroPct ?? 0.20m));

            // The catastrophic rate applies when the flag is set or the clamped dependant count is
            // 5.
            decimal pctAplicado = (EsCatastrofica || cargas >= 5) ? pctCatastro : pctRebaja;

            decimal rebaja = Math.Round(gpValida * pctAplicado, 2);

            IngresoAnualTexto = ToMoney(ingresoAnual);
            IessTexto = ToMoney(iess);
            BaseImponibleTexto = ToMoney(baseImponible);
            CargasTexto = cargas.ToString();
            CanastasTexto = canastas.ToString();
            CfbTexto = ToMoney(cfb);
            Techo80Texto = ToMoney(techoGp80);
            TechoCanastasTexto = ToMoney(techoPorCanastas);
            LimiteFinalTexto = ToMoney(limiteFinalGp);
            BaseRebajaTexto = ToMoney(gpValida);
            // At most one decimal: 0.18 shows as 18% and 0.185 as 18.5, with the separator taken
            // from the current culture.
            PctRebajaTexto = $"{(pctAplicado * 100m):0.#}%";
            RebajaEstimadaTexto = ToMoney(rebaja);
        }

        /// <summary>
        /// Restores the texts shown before any employee is chosen; the percentage text matches the
        /// general fallback used by RefrescarAuto.
        /// </summary>
        private void ResetAuto()
        {
            IngresoAnualTexto = "$0.00";
            IessTexto = "$0.00";
            BaseImponibleTexto = "$0.00";
            CargasTexto = "0";
            CanastasTexto = "0";
            CfbTexto = "$0.00";
            Techo80Texto = "$0.00";
            TechoCanastasTexto = "$0.00";
            LimiteFinalTexto = "$0.00";
            BaseRebajaTexto = "$0.00";
            PctRebajaTexto = "18%";
            RebajaEstimadaTexto = "$0.00";
        }

        /// <summary>
        /// Looks for the row matching the year and clamped count; without one the basket count
        /// equals the dependant count, so 3 gives 3 and 0 gives 0, which makes the limit zero.
        /// </summary>
        private int GetCanastasParaCargas(int anio, int cargas)
        {
            int cargasClamped = ClampCargas(cargas);

            var fila = _rebajas.FirstOrDefault(x => x.Anio == anio && x.CargasFamiliares == cargasClamped);

            if (fila != null)
            {
                return fila.NumeroCanastas;
            }

            return cargasClamped;
        }

        private static int ClampCargas(int v)
        {
            if (v < 0)
            {
                return 0;
            }

            if (v > 5)
            {
                return 5;
            }

            return v;
        }

        /// <summary>
        /// Turismo is included, so the cap in RefrescarAuto and in the form covers all six amounts.
        /// </summary>
        private decimal GetTotalGp()
        {
            return ParseDec(Vivienda)
                 + ParseDec(Salud)
                 + ParseDec(Educacion)
                 + ParseDec(Alimentacion)
                 + ParseDec(Vestimenta)
                 + ParseDec(Turismo);
        }

        /// <summary>
        /// Values above 1 are read as percentage points (18 becomes 0.18), negatives become 0, and
        /// values from 0 to 1 are kept as they are, so exactly 1 means 100%.
        /// </summary>
        private static decimal NormalizePct(decimal value)
        {
            if (value > 1m)
            {
                return value / 100m;
            }

            if (value < 0m)
            {
                return 0m;
            }

            return value;
        }

        /// <summary>
        /// Surrounding spaces are ignored; null, empty or any other non-integer text yields the
        /// fallback.
        /// </summary>
        private static int ParseIntSafe(string? s, int fallback)
        {
            int value;
            if (!int.TryParse((s ?? "").Trim(), out value))
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Invariant culture is tried first, so "1,234.50" reads as 1234.5. A lone comma is not
        /// read there as a thousands separator, so "12,50" fails it and es-EC reads 12.50. Text
        /// that cannot be parsed, or is blank, counts as zero without any error.
        /// </summary>
        private static decimal ParseDec(string? s)
        {
            string texto = (s ?? "").Trim();

            if (string.IsNullOrWhiteSpace(texto))
            {
                return 0m;
            }

            decimal value;

            if (decimal.TryParse(texto, EstiloNumero(texto), System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CreateSpecificCulture("es-EC"), out value))
            {
                return value;
            }

            return 0m;
        }

        /// <summary>
        /// Formats with es-EC currency rules and two decimals, creating a new culture object on
        /// each call.
        /// </summary>
        private static string ToMoney(decimal v)
        {
            return v.ToString("C2", System.Globalization.CultureInfo.CreateSpecificCulture("es-EC"));
        }

        /// <summary>
        /// Minimal ICommand that passes both CanExecute and Execute straight to the delegates given
        /// in the constructor.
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


            /// <summary>
            /// Subscriptions are forwarded to CommandManager.RequerySuggested, so WPF re-queries
            /// CanExecute on its own after input and focus changes, and nothing here raises the
            /// event.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
