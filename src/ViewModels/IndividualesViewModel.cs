/*
 * Builds and shows one employee's monthly pay slip (rol individual) for a chosen month and year,
 * and opens an export dialog for it. The constructor loads employees and rubros through Db,
 * defaults the period to the current month and year, and selects the first employee. Changing the
 * employee, month or year clears the slip and the totals. Generar computes the automatic rubros
 * and writes them with Db.UpsertRolDetalle, then reads the stored values for the period back to
 * fill Detalles and the totals. SetContext lets another screen preset the cédula and period and
 * then regenerate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Views;
using System.Collections.ObjectModel;

namespace ROLPAGOS360.ViewModels
{
    public class IndividualesViewModel : BaseViewModel
    {
        /// <summary>
        /// Rows shown on the slip. Only Generar fills them, and any change of selection clears
        /// them; the print command is enabled only while this collection has rows.
        /// </summary>
        public ObservableCollection<RolIndividualItem> Detalles { get; } = new();
        private EmpleadoModel? _empleadoSeleccionado;
        /// <summary>
        /// Returns Db.Empleados on each read rather than keeping a list of its own.
        /// </summary>
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                // Another employee or period drops the slip built for the previous one, so it
                // cannot be printed under the new selection.
                if (!Equals(value, _empleadoSeleccionado)) { Detalles.Clear(); ResetTotales(); }
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
            }
        }

        /// <summary>
        /// Month entry for the month picker. ToString returns Nombre so the picker shows the name,
        /// while Numero is what Periodo uses.
        /// </summary>
        public class MesItem
        {
            public int Numero { get; }
            public string Nombre { get; }

            public MesItem(int numero, string nombre)
            {
                Numero = numero;
                Nombre = nombre;
            }

            public override string ToString() => Nombre;
        }

        public ObservableCollection<MesItem> Meses { get; } = new(new[]
        {
            new MesItem(1, "Enero"),
            new MesItem(2, "Febrero"),
            new MesItem(3, "Marzo"),
            new MesItem(4, "Abril"),
            new MesItem(5, "Mayo"),
            new MesItem(6, "Junio"),
            new MesItem(7, "Julio"),
            new MesItem(8, "Agosto"),
            new MesItem(9, "Septiembre"),
            new MesItem(10, "Octubre"),
            new MesItem(11, "Noviembre"),
            new MesItem(12, "Diciembre"),
        });

        /// <summary>
        /// Seven consecutive years, from two years before the current year to four after it.
        /// </summary>
        public ObservableCollection<int> Anios { get; } =
            new(Enumerable.Range(DateTime.Today.Year - 2, 7));

        private MesItem? _mesSeleccionado;
        private int _anio;

        private decimal _totalIngresos;
        private decimal _totalEgresos;
        private decimal _impuestoRenta;
        private decimal _netoAPagar;

        public MesItem? MesSeleccionado
        {
            get => _mesSeleccionado;
            set
            {
                // Clears the slip the same way the employee setter does, and also notifies Periodo
                // because it is built from the month.
                if (!Equals(value, _mesSeleccionado)) { Detalles.Clear(); ResetTotales(); }
                _mesSeleccionado = value;
                OnPropertyChanged(nameof(MesSeleccionado));
                OnPropertyChanged(nameof(Periodo));
            }
        }

        public int Anio
        {
            get => _anio;
            set
            {
                if (value != _anio) { Detalles.Clear(); ResetTotales(); }
                _anio = value;
                OnPropertyChanged(nameof(Anio));
                OnPropertyChanged(nameof(Periodo));
            }
        }

        // Periodo final: YYYY-MM (como se guarda en SQLite)
        public string Periodo
        {
            get
            {
                // Returns empty until a month and a positive year are both set; PuedeGenerar and
                // Generar treat the empty string as no period. D4 and D2 pad with zeros, so month
                // 3 becomes 03.
                if (MesSeleccionado != null && Anio > 0)
                    return $"{Anio:D4}-{MesSeleccionado.Numero:D2}";
                return "";
            }
        }

        public decimal TotalIngresos
        {
            get => _totalIngresos;
            set { _totalIngresos = value; OnPropertyChanged(nameof(TotalIngresos)); }
        }

        public decimal TotalEgresos
        {
            get => _totalEgresos;
            set { _totalEgresos = value; OnPropertyChanged(nameof(TotalEgresos)); }
        }

        public decimal ImpuestoRenta
        {
            get => _impuestoRenta;
            set { _impuestoRenta = value; OnPropertyChanged(nameof(ImpuestoRenta)); }
        }

        public decimal NetoAPagar
        {
            get => _netoAPagar;
            set { _netoAPagar = value; OnPropertyChanged(nameof(NetoAPagar)); }
        }

        public ICommand GenerarRolIndividualCommand { get; }
        public ICommand ImprimirRolIndividualCommand { get; }

        /// <summary>
        /// Db must be initialized and the lists refreshed before the defaults are set, because
        /// selecting the first employee reads Empleados. Setting the month and year through their
        /// properties also runs the clearing logic, on a Detalles that is still empty at this
        /// point.
        /// </summary>
        public IndividualesViewModel()
        {
            Db.Initialize();
            Db.RefreshEmpleados();
            Db.RefreshRubros();
            OnPropertyChanged(nameof(Empleados));
            // Defaults
            MesSeleccionado = Meses.First(m => m.Numero == DateTime.Today.Month);
            Anio = DateTime.Today.Year;

            if (Empleados.Any())
                EmpleadoSeleccionado = Empleados.First();

            GenerarRolIndividualCommand = new RelayCommand(_ => Generar(), _ => PuedeGenerar());

            ImprimirRolIndividualCommand = new RelayCommand(
                _ => AbrirExportDialog(),
                _ => Detalles.Any()
            );
        }

        private bool PuedeGenerar()
        {
            return EmpleadoSeleccionado != null && !string.IsNullOrWhiteSpace(Periodo);
        }

        /// <summary>
        /// Builds a comparison key. It trims the text, upper-cases it invariantly, replaces the
        /// accented vowels and Ñ, drops periods and commas, and collapses repeated spaces. For
        /// example " Imp. Renta " becomes "IMP RENTA", and "Préstamos  Quirografarios" becomes
        /// "PRESTAMOS QUIROGRAFARIOS". A null input gives an empty string.
        /// </summary>
        private static string NormalizeKey(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            s = s.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U").Replace("Ñ", "N");
            s = s.Replace(".", "").Replace(",", "");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s;
        }

        /// <summary>
        /// Matches any key that contains DECIMO together with TERCERO or 13. For example "Décimo
        /// 13ro." normalizes to "DECIMO 13RO" and matches.
        /// </summary>
        private static bool EsRubroDecimoTercero(string n)
        {
            var k = NormalizeKey(n);
            return k.Contains("DECIMO") && (k.Contains("TERCERO") || k.Contains("13"));
        }

        private static bool EsRubroDecimoCuarto(string n)
        {
            var k = NormalizeKey(n);
            return k.Contains("DECIMO") && (k.Contains("CUARTO") || k.Contains("14"));
        }

        private static bool EsRubroFondosReserva(string n)
        {
            var k = NormalizeKey(n);
            return k.Contains("FONDOS") && k.Contains("RESERVA");
        }

        /// <summary>
        /// Because the key only needs to contain both IMP and RENTA, "Imp. Renta" and "Impuesto a
        /// la Renta" both match.
        /// </summary>
        private static bool EsRubroImpuestoRenta(string n)
        {
            var k = NormalizeKey(n);
            return (k.Contains("IMP") && k.Contains("RENTA")) || k.Contains("IMPUESTO A LA RENTA");
        }

        /// <summary>
        /// The trailing space is required, so a name that is only "Prestamos" is not treated as a
        /// loan. In Generar, the text after the space selects the loan type.
        /// </summary>
        private static bool EsRubroPrestamo(string n) => NormalizeKey(n).StartsWith("PRESTAMOS ");

        // Income tax is stored under the single key "IMP. RENTA", as the rol and Cálculo IR keep it.
        private static string ClaveRol(string n) => EsRubroImpuestoRenta(n) ? "IMP. RENTA" : n;

        /// <summary>
        /// These are the rubros whose value Generar computes and writes to the stored rol on every
        /// run. Other rubros are only read back from what is already stored.
        /// </summary>
        private static bool EsRubroAutomatico(string n)
        {
            return EsRubroDecimoTercero(n)
                || EsRubroDecimoCuarto(n)
                || EsRubroFondosReserva(n)
                || EsRubroImpuestoRenta(n)
                || EsRubroPrestamo(n);
        }

        // Fuerza descuento SIEMPRE (Préstamos + IMP. RENTA)
        private static bool ForzarDescuento(string concepto)
        {
            return EsRubroPrestamo(concepto) || EsRubroImpuestoRenta(concepto);
        }

        /// <summary>
        /// Loans and income tax are always discounts, whatever the catalog says. Any other rubro
        /// counts as income only when its Tipo, trimmed and upper-cased, is exactly INGRESO. An
        /// empty Tipo or any other value becomes DESCUENTO.
        /// </summary>
        private static bool EsIngresoFinal(string concepto, string tipoCatalogo)
        {
            if (ForzarDescuento(concepto))
                return false;

            return (tipoCatalogo ?? "").Trim().ToUpperInvariant() == "INGRESO";
        }

        /// <summary>
        /// Each of these three checks requires CumpleUnAnio and the matching Mensualiza flag equal
        /// to 1. When a check fails, Generar stores 0 for that rubro.
        /// </summary>
        private bool AplicaDecimoTercero(EmpleadoModel e)
            => e != null && e.CumpleUnAnio && e.MensualizaDecimoTercero == 1;

        private bool AplicaDecimoCuarto(EmpleadoModel e)
            => e != null && e.CumpleUnAnio && e.MensualizaDecimoCuarto == 1;

        private bool AplicaFondosReserva(EmpleadoModel e)
            => e != null && e.CumpleUnAnio && e.MensualizaFondosReserva == 1;

        // Sueldo al inicio; IMP.RENTA al final; préstamos y demás en medio
        private static int GetOrdenConcepto(string concepto)
        {
            // Returns the sort group: 0 for SUELDO MENSUAL, 9999 for income tax and 100 for
            // everything else. Rows in the same group keep their catalog order.
            var n = NormalizeKey(concepto);

            if (n == "SUELDO MENSUAL") return 0;

            // IMP. RENTA (y variantes) SIEMPRE al final
            if (EsRubroImpuestoRenta(concepto) || n == "IMP RENTA" || n == "IMPUESTO A LA RENTA")
                return 9999;

            // préstamos/beneficios/otros van 100
            return 100;
        }

        /// <summary>
        /// Stored rows for the cédula and period that no longer match an active rubro are removed
        /// first. Automatic rubros are then upserted, and only after that is the period read back,
        /// so the rows show this run's values. An exception is shown in a message box and leaves
        /// whatever had been cleared or set before it.
        /// </summary>
        private void Generar()
        {
            try
            {
                Detalles.Clear();
                ResetTotales();

                if (EmpleadoSeleccionado == null) return;
                if (string.IsNullOrWhiteSpace(Periodo)) return;

                var emp = EmpleadoSeleccionado;
                var cedula = (emp.Cedula ?? "").Trim();
                // A blank cédula ends the run with an empty slip, because every stored row is
                // keyed by cédula.
                if (cedula == "") return;

                var rubrosActivos = Db.Rubros.Where(r => r.Activo).ToList();

                // Keys go through ClaveRol, so every income-tax variant maps to the key of "IMP.
                // RENTA". This set tells Db which stored rows still belong to an active rubro.
                var rubroKeysActivos = new HashSet<string>(
                    rubrosActivos.Select(r => NormalizeKey(ClaveRol(r.Nombre ?? "")))
                                 .Where(k => !string.IsNullOrWhiteSpace(k))
                );

                Db.CleanupRolDetallesNotInRubros(cedula, Periodo, rubroKeysActivos);

                // base
                decimal sueldo = Math.Round(emp.Sueldo, 2);
                // Monthly shares are rounded to cents. With a Sueldo of 1000, the DECIMO TERCERO
                // and FONDOS RESERVA shares are 83.33 each. The DECIMO CUARTO share is 460/12 =
                // 38.33 for every employee.
                decimal decimoTerceroMensual = Math.Round(sueldo / 12m, 2);
                decimal decimoCuartoMensual = Math.Round(460m / 12m, 2);
                decimal fondosReservaMensual = Math.Round(sueldo / 12m, 2);

                // préstamos vigentes (saldos) -> lo que se debe descontar este mes
                var prestMes = Db.GetDescuentoPrestamosMensualPorTipo(cedula, Periodo);

                // First pass: compute a value for each active rubro. Only automatic rubros and
                // SUELDO MENSUAL are written; the value computed for any other rubro is not
                // stored.
                foreach (var rubro in rubrosActivos)
                {
                    decimal valorCalculado;
                    var nombre = (rubro.Nombre ?? "").Trim();
                    var nk = NormalizeKey(nombre);

                    if (nk == "SUELDO MENSUAL")
                    {
                        valorCalculado = emp.Sueldo;
                    }
                    else if (EsRubroDecimoTercero(nombre))
                    {
                        valorCalculado = AplicaDecimoTercero(emp) ? decimoTerceroMensual : 0m;
                    }
                    else if (EsRubroDecimoCuarto(nombre))
                    {
                        valorCalculado = AplicaDecimoCuarto(emp) ? decimoCuartoMensual : 0m;
                    }
                    else if (EsRubroFondosReserva(nombre))
                    {
                        valorCalculado = AplicaFondosReserva(emp) ? fondosReservaMensual : 0m;
                    }
                    else if (EsRubroImpuestoRenta(nombre))
                    {
                        // IR ANUAL CALCULADO (prorrateado) → se descuenta como parte del rol
                        valorCalculado = Db.GetRetencionMensualIR(cedula, Anio);
                    }
                    else if (EsRubroPrestamo(nombre))
                    {
                        // Leer desde vigentes COBRANZAS
                        var tipo = nk.Substring("PRESTAMOS ".Length).Trim();

                        // mapeo a las claves de GetDescuentoPrestamosMensualPorTipo (COMPAÑIA va en EMPRESA)
                        if (tipo.Contains("QUIRO")) tipo = "QUIROGRAFARIO";
                        else if (tipo.Contains("HIPO")) tipo = "HIPOTECARIO";
                        else if (tipo.Contains("COMPANIA") || tipo.Contains("COMPA")) tipo = "EMPRESA";
                        else if (tipo.Contains("EMPRESA")) tipo = "EMPRESA";
                        else if (tipo.Contains("OTRO")) tipo = "OTROS";
                        else if (tipo != "OTROS" && tipo.EndsWith("S") && tipo.Length > 1) tipo = tipo.TrimEnd('S');

                        // The text after PRESTAMOS is mapped to the keys of prestMes. Text
                        // containing QUIRO, HIPO, COMPA, EMPRESA or OTRO goes to a fixed key, and
                        // any other plural loses its trailing S. For example "Préstamos
                        // Hipotecarios" gives HIPOTECARIOS, which maps to HIPOTECARIO. A type with
                        // no entry in prestMes yields 0.
                        if (!prestMes.TryGetValue(tipo, out valorCalculado))
                            valorCalculado = 0m;
                    }
                    else
                    {
                        // Other rubros are either a percentage of Sueldo or a fixed Valor. For
                        // example, Valor 10 with EsPorcentaje on a Sueldo of 1000 gives 100.
                        valorCalculado = rubro.EsPorcentaje
                            ? emp.Sueldo * (rubro.Valor / 100m)
                            : rubro.Valor;
                    }

                    // Decimal Math.Round uses banker's rounding, so 0.125 becomes 0.12.
                    valorCalculado = Math.Round(valorCalculado, 2);

                    if (EsRubroAutomatico(nombre) || nk == "SUELDO MENSUAL")
                    {
                        Db.UpsertRolDetalle(cedula, Periodo, ClaveRol(nombre), valorCalculado);
                    }
                }

                // ====== leer lo guardado ======
                var detallesGuardados = Db.GetRolDetalles(Periodo)
                    .Where(d => (d.Cedula ?? "").Trim() == cedula)
                    .ToList();

                // Stored values are keyed by normalized name, using RubroNombre when present and
                // Rubro otherwise. If two stored rows share a key, the later one wins.
                var dicGuardado = new Dictionary<string, decimal>();
                foreach (var d in detallesGuardados)
                {
                    var nm = (d.RubroNombre ?? d.Rubro ?? "").Trim();
                    dicGuardado[NormalizeKey(nm)] = Math.Round(d.Valor, 2);
                }

                // Second pass: build one row per active rubro, using the value stored under its
                // normalized ClaveRol key, or 0 when none is stored. idx records catalog order and
                // serves as the tie-breaker when sorting.
                var rowsTmp = new List<(RolIndividualItem item, int groupOrden, int order)>();
                int idx = 0;

                foreach (var rubro in rubrosActivos)
                {
                    var concepto = (rubro.Nombre ?? "").Trim();
                    var tipoCatalogo = (rubro.Tipo ?? "").Trim();

                    var key = NormalizeKey(ClaveRol(concepto));
                    dicGuardado.TryGetValue(key, out var valor);

                    bool esIngreso = EsIngresoFinal(concepto, tipoCatalogo);

                    var item = new RolIndividualItem
                    {
                        Concepto = concepto,
                        Tipo = esIngreso ? "INGRESO" : "DESCUENTO",
                        Ingreso = esIngreso ? valor : 0m,
                        Egreso = esIngreso ? 0m : valor
                    };

                    rowsTmp.Add((item, GetOrdenConcepto(concepto), idx));
                    idx++;
                }

                // Sorting by group and then by idx puts SUELDO MENSUAL first and income tax last.
                // For example, groups 100, 0 and 9999 in catalog order come out as 0, 100, 9999.
                foreach (var r in rowsTmp.OrderBy(x => x.groupOrden).ThenBy(x => x.order).Select(x => x.item))
                    Detalles.Add(r);

                // Totals come from the displayed rows, so a stored value that matches no active
                // rubro is not counted.
                TotalIngresos = Math.Round(Detalles.Sum(x => x.Ingreso), 2);
                TotalEgresos = Math.Round(Detalles.Sum(x => x.Egreso), 2);

                // IR para mostrar arriba (ya viene calculado y guardado)
                var irKey = NormalizeKey("IMP. RENTA");
                if (!dicGuardado.TryGetValue(irKey, out var irVal))
                    dicGuardado.TryGetValue(NormalizeKey("IMP RENTA"), out irVal);

                // ImpuestoRenta is shown on its own, but when an income-tax rubro is active the
                // same amount is already a DESCUENTO row in TotalEgresos, so NetoAPagar does not
                // subtract it a second time.
                ImpuestoRenta = Math.Round(irVal, 2);

                NetoAPagar = Math.Round(TotalIngresos - TotalEgresos, 2);

                // Asks WPF to query CanExecute again so the print command, which depends on
                // Detalles, updates.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error - Individuales", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ResetTotales()
        {
            TotalIngresos = 0m;
            TotalEgresos = 0m;
            ImpuestoRenta = 0m;
            NetoAPagar = 0m;
        }

        /// <summary>
        /// Opens the export dialog modally, passing a list copy of the rows and the totals. The
        /// main window becomes the dialog's owner only when it is visible and is not the dialog
        /// itself. The dialog's view model closes the window through CloseAction.
        /// </summary>
        private void AbrirExportDialog()
        {
            try
            {
                if (EmpleadoSeleccionado == null || !Detalles.Any()) return;

                var win = new ExportDialogView();

                var main = Application.Current?.MainWindow;
                if (main != null && !ReferenceEquals(main, win) && main.IsVisible)
                    win.Owner = main;

                var vm = new ExportDialogViewModel(
                    EmpleadoSeleccionado,
                    this.Periodo,
                    Detalles.ToList(),
                    TotalIngresos,
                    TotalEgresos,
                    NetoAPagar
                );

                win.DataContext = vm;
                vm.CloseAction = () => win.Close();
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error - Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One slip row. The amount sits in Ingreso or in Egreso according to Tipo, and the other
        /// field is 0.
        /// </summary>
        public class RolIndividualItem : BaseViewModel
        {
            public string Concepto { get; set; } = "";
            public string Tipo { get; set; } = "INGRESO";
            public decimal Ingreso { get; set; }
            public decimal Egreso { get; set; }
        }

        /// <summary>
        /// Lets another screen open the slip for a given cédula and period. Year and month are set
        /// before the employee, and each setter clears the slip. Generar runs at the end whether or
        /// not anything matched. An unparsable part or an unknown cédula keeps the current
        /// selection, and any exception is swallowed.
        /// </summary>
        public void SetContext(string? cedula, string? periodo)
        {
            try
            {
                // 1) Set anio/mes desde periodo "YYYY-MM"
                if (!string.IsNullOrWhiteSpace(periodo) && periodo.Length >= 7)
                {
                    // In "YYYY-MM", characters 0 to 3 are the year and 5 to 6 are the month. A
                    // month outside 1 to 12 finds no MesItem and keeps the current month.
                    if (int.TryParse(periodo.Substring(0, 4), out int y))
                        Anio = y;

                    if (int.TryParse(periodo.Substring(5, 2), out int m))
                        MesSeleccionado = Meses.FirstOrDefault(x => x.Numero == m) ?? MesSeleccionado;
                }

                // 2) Seleccionar empleado por cedula
                if (!string.IsNullOrWhiteSpace(cedula))
                {
                    EmpleadoSeleccionado = Empleados.FirstOrDefault(e =>
                        (e.Cedula ?? "").Trim() == cedula.Trim()
                    ) ?? EmpleadoSeleccionado;
                }

                // 3) Regenerar (clave para que cambie el empleado)
                Generar();
            }
            catch
            {
                // silencioso
            }
        }
    }
}
