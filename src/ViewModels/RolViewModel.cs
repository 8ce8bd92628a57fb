/*
 * Backs the payroll screen. For the chosen employee and period, it computes the pay items, stores
 * them through Db, and shows them with income, deduction and net totals. Changing the employee,
 * month or year runs CargarDetalles. That method first calls AsegurarRolBase to recompute and
 * write every active item for the employee, then reads the stored rows back, labels each one as
 * income or deduction, orders them and totals them. The compact command runs AsegurarRolBase for
 * every employee, marks the period as generated and creates the accounting entries. Marking the
 * period as generated is what enables the separate entry command. Manual values go only to
 * variable items that are not computed, and both those values and a stored income-tax amount are
 * read back on every recompute.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ROLPAGOS360.ViewModels
{
    public class RolViewModel : BaseViewModel
    {
        /// <summary>
        /// Becomes true only after the compact run has processed every employee without error. Any
        /// change of month or year sets it back to false, which disables GenerarAsientoRolCommand.
        /// </summary>
        private bool _rolGenerado;
        private EmpleadoModel? _empleadoSeleccionado;
        private RubroModel? _rubroSeleccionado;
        private MesItem? _mesSeleccionado;
        private int _anio;
        /// <summary>
        /// Raw text typed for a manual value. It is parsed only in PuedeAgregar and AgregarDetalle,
        /// and it is emptied whenever another item is selected.
        /// </summary>
        private string _valorManualTexto = "";
        /// <summary>
        /// These three totals are written only by RecalcularTotales and ResetTotales, and they
        /// always describe what Detalles currently holds.
        /// </summary>
        private decimal _totalIngresos;
        private decimal _totalEgresos;
        private decimal _netoAPagar;

        /// <summary>
        /// Invoked after the accounting entries are generated by either command, so the host can
        /// switch views. When it is unset, nothing happens.
        /// </summary>
        public Action? OnAbrirRegistroContable { get; set; }

        public bool RolGenerado
        {
            get => _rolGenerado;
            set
            {
                _rolGenerado = value;
                OnPropertyChanged(nameof(RolGenerado));
                OnPropertyChanged(nameof(EstadoFlujo));
                // Requery so that GenerarAsientoRolCommand, whose CanExecute reads this flag, is
                // evaluated again.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string EstadoFlujo => RolGenerado
            ? "Rol general generado. Continúa en Registro Contable."
            : "Resumen del empleado seleccionado";

        /// <summary>
        /// Both lists come straight from Db, so the refresh calls in the constructor fill the
        /// collections the view binds to.
        /// </summary>
        public ObservableCollection<EmpleadoModel> Empleados => Db.Empleados;
        public ObservableCollection<RubroModel> Rubros => Db.Rubros;
        public ObservableCollection<MesItem> Meses { get; } = new()
        {
            new(1, "Enero"),
            new(2, "Febrero"),
            new(3, "Marzo"),
            new(4, "Abril"),
            new(5, "Mayo"),
            new(6, "Junio"),
            new(7, "Julio"),
            new(8, "Agosto"),
            new(9, "Septiembre"),
            new(10, "Octubre"),
            new(11, "Noviembre"),
            new(12, "Diciembre"),
        };

        /// <summary>
        /// Seven years, starting two before the current year and ending four after it.
        /// </summary>
        public ObservableCollection<int> Anios { get; } = new ObservableCollection<int>(Enumerable.Range(DateTime.Today.Year - 2, 7));
        /// <summary>
        /// Holds rows for the selected employee and period only. CargarDetalles rebuilds it from
        /// storage each time.
        /// </summary>
        public ObservableCollection<RolDetalleModel> Detalles { get; } = new();

        public EmpleadoModel? EmpleadoSeleccionado
        {
            get => _empleadoSeleccionado;
            set
            {
                _empleadoSeleccionado = value;
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                OnPropertyChanged(nameof(SueldoReal));
                // Reloading here also recomputes and writes the employee's rows for the current
                // period, so simply selecting an employee stores data.
                CargarDetalles();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public RubroModel? RubroSeleccionado
        {
            get => _rubroSeleccionado;
            set
            {
                _rubroSeleccionado = value;
                OnPropertyChanged(nameof(RubroSeleccionado));
                OnPropertyChanged(nameof(EsValorManualHabilitado));
                // Emptying the text keeps a value typed for one item from being added to another.
                ValorManualTexto = "";
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public MesItem? MesSeleccionado
        {
            get => _mesSeleccionado;
            set
            {
                _mesSeleccionado = value;
                // A different month is a different period, so the generated flag no longer applies
                // to it.
                RolGenerado = false;
                OnPropertyChanged(nameof(MesSeleccionado));
                OnPropertyChanged(nameof(Periodo));
                CargarDetalles();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int Anio
        {
            get => _anio;
            set
            {
                _anio = value;
                RolGenerado = false;
                OnPropertyChanged(nameof(Anio));
                OnPropertyChanged(nameof(Periodo));
                CargarDetalles();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string Periodo
        {
            get
            {
                // Builds a four-digit year, a hyphen and a two-digit month, so month 3 ends in
                // "-03". It stays empty until both a month and a positive year are set, and every
                // loader and command treats empty as no period.
                if (MesSeleccionado != null && Anio > 0)
                    return $"{Anio:D4}-{MesSeleccionado.Numero:D2}";

                return "";
            }
        }

        public decimal SueldoReal => EmpleadoSeleccionado?.Sueldo ?? 0;

        public string ValorManualTexto
        {
            get => _valorManualTexto;
            set
            {
                _valorManualTexto = value;
                OnPropertyChanged(nameof(ValorManualTexto));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public decimal TotalIngresos
        {
            get => _totalIngresos;
            set
            {
                _totalIngresos = value;
                OnPropertyChanged(nameof(TotalIngresos));
            }
        }

        public decimal TotalEgresos
        {
            get => _totalEgresos;
            set
            {
                _totalEgresos = value;
                OnPropertyChanged(nameof(TotalEgresos));
            }
        }

        public decimal NetoAPagar
        {
            get => _netoAPagar;
            set
            {
                _netoAPagar = value;
                OnPropertyChanged(nameof(NetoAPagar));
            }
        }

        public ICommand AgregarCommand { get; }
        public ICommand IndividualCommand { get; }
        public ICommand CompactoCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand GenerarAsientoRolCommand { get; }

        public RolViewModel()
        {
            Db.Initialize();
            Db.RefreshEmpleados();
            Db.RefreshRubros();

            // These setters run while Anio is still 0 and no employee is chosen, so the first two
            // reloads only reset the totals. The employee assignment below performs the first real
            // load.
            MesSeleccionado = Meses.First(m => m.Numero == DateTime.Today.Month);
            Anio = DateTime.Today.Year;

            if (Empleados.Any())
                EmpleadoSeleccionado = Empleados.First();

            AgregarCommand = new RelayCommand(_ => AgregarDetalle(), _ => PuedeAgregar());
            IndividualCommand = new RelayCommand(_ => AbrirIndividual());
            CompactoCommand = new RelayCommand(_ => GenerarRolCompacto(), _ => PuedeCompacto());
            CancelarCommand = new RelayCommand(_ => Cancelar());
            GenerarAsientoRolCommand = new RelayCommand(
                _ => GenerarAsientoRol(),
                _ => PuedeGenerarAsientoRol());

            // With no employees this still resets the totals. With an employee it recomputes and
            // writes the same rows once more.
            CargarDetalles();
            CommandManager.InvalidateRequerySuggested();
        }

        private static string Norm(string? s) => Db.Norm(s);

        /// <summary>
        /// The normalized name must begin with "PRESTAMOS " including the trailing space, so the
        /// prefix has to be followed by a loan type.
        /// </summary>
        private static bool EsRubroPrestamo(string? n)
        {
            var k = Norm(n);
            return k.StartsWith("PRESTAMOS ");
        }

        /// <summary>
        /// Matches any normalized name that contains both IMP and RENTA, whatever spelling or
        /// punctuation sits between them.
        /// </summary>
        private static bool EsImpRenta(string? n)
        {
            var k = Norm(n);

            return (k.Contains("IMP") && k.Contains("RENTA")) ||
                   k.Contains("IMPUESTO A LA RENTA");
        }

        /// <summary>
        /// Requires HORAS plus either EXTRA or SUPLEMENT, so both extra-hour and supplementary-hour
        /// items match.
        /// </summary>
        private static bool EsHorasExtras(string? n)
        {
            var k = Norm(n);
            return k.Contains("HORAS") &&
                   (k.Contains("EXTRA") || k.Contains("SUPLEMENT"));
        }

        /// <summary>
        /// Matches the exact name IESS, or any name containing SEGURO SOCIAL or APORTE IESS.
        /// </summary>
        private static bool EsSeguroSocial(string? n)
        {
            var k = Norm(n);
            return k.Contains("SEGURO SOCIAL") || k == "IESS" || k.Contains("APORTE IESS");
        }

        /// <summary>
        /// Every item matched here has its value filled by AsegurarRolBase, and
        /// EsValorManualHabilitado uses this test to keep such items out of manual entry.
        /// </summary>
        private static bool EsRubroAutomatico(string? n)
        {
            var k = Norm(n);

            // The same names the rol computes: "DECIMA", "13RO", "14TO" and the singular "FONDO DE
            // RESERVA" too.
            return k.Contains("DECIMO") || k.Contains("DECIMA") || k.Contains("13RO") || k.Contains("14TO") ||
                   k.Contains("FONDOS") || k.Contains("FONDO DE RESERVA") ||
                   EsImpRenta(n) ||
                   EsRubroPrestamo(n) ||
                   EsHorasExtras(n) ||
                   EsSeguroSocial(n);
        }

        /// <summary>
        /// Sort key for the shown rows: the monthly salary first (0), income tax last (9999), and
        /// every other row at 100, where rows keep their stored order.
        /// </summary>
        private static int OrdenDetalle(string? rubroNombre)
        {
            var n = Norm(rubroNombre);

            if (n == "SUELDO MENSUAL")
                return 0;

            if (EsImpRenta(rubroNombre) || (n.Contains("IMP") && n.Contains("RENTA")))
                return 9999;

            return 100;
        }

        /// <summary>
        /// Manual entry needs a selected variable item that is neither computed nor the monthly
        /// salary. AsegurarRolBase keeps these values by reading them back from storage.
        /// </summary>
        public bool EsValorManualHabilitado =>
            RubroSeleccionado != null &&
            RubroSeleccionado.EsVariable &&
            !EsRubroAutomatico(RubroSeleccionado.Nombre ?? "") &&
            Norm(RubroSeleccionado.Nombre ?? "") != "SUELDO MENSUAL";

        private bool PuedeAgregar()
        {
            if (EmpleadoSeleccionado == null || RubroSeleccionado == null)
                return false;

            if (string.IsNullOrWhiteSpace(Periodo))
                return false;

            if (!EsValorManualHabilitado)
                return false;

            // Text that parses in either the current culture or the invariant one enables the
            // command, so both comma and dot decimals pass. AgregarDetalle parses the text again.
            return decimal.TryParse(ValorManualTexto, NumberStyles.Any, CultureInfo.CurrentCulture, out _) ||
                   decimal.TryParse(ValorManualTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Needs only a period and at least one employee. Unlike the add command, it does not
        /// depend on what is selected.
        /// </summary>
        private bool PuedeCompacto() =>
            !string.IsNullOrWhiteSpace(Periodo) &&
            Empleados.Any();

        private void CargarDetalles()
        {
            // Cleared before the checks, so a missing employee or period leaves the grid empty.
            Detalles.Clear();

            if (EmpleadoSeleccionado == null || string.IsNullOrWhiteSpace(Periodo))
            {
                ResetTotales();
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Writing first means the rows read next already carry freshly computed values.
            AsegurarRolBase();

            var cedula = EmpleadoSeleccionado.Cedula.Trim();

            // Rows are kept only when their cédula equals the trimmed cédula exactly, which is the
            // form AsegurarRolBase writes with.
            var listaBD = Db.GetRolDetalles(Periodo)
                .Where(d => d.Cedula == cedula)
                .ToList();

            foreach (var d in listaBD)
            {
                // Matching on the normalized name lets a stored row pick up the catalog item's
                // display name and type even when the spellings differ.
                var match = Db.Rubros.FirstOrDefault(r =>
                    Norm(r.Nombre ?? "") == Norm(d.Rubro ?? ""));

                if (match != null)
                {
                    d.RubroNombre = match.Nombre;
                    d.Tipo = match.Tipo;

                    // Loans, income tax and social security are forced to DESCUENTO, whatever type
                    // the catalog gives them.
                    if (EsRubroPrestamo(match.Nombre ?? "") || EsRubroPrestamo(d.RubroNombre ?? ""))
                        d.Tipo = "DESCUENTO";

                    if (EsImpRenta(match.Nombre ?? "") || EsImpRenta(d.RubroNombre ?? ""))
                        d.Tipo = "DESCUENTO";

                    if (EsSeguroSocial(match.Nombre ?? "") || EsSeguroSocial(d.RubroNombre ?? ""))
                        d.Tipo = "DESCUENTO";
                }
                else
                {
                    // Without a catalog match, the stored name is shown as it is and the type
                    // stays as loaded, except for the three deduction families.
                    d.RubroNombre = d.Rubro;

                    if (EsRubroPrestamo(d.RubroNombre ?? "") ||
                        EsImpRenta(d.RubroNombre ?? "") ||
                        EsSeguroSocial(d.RubroNombre ?? ""))
                        d.Tipo = "DESCUENTO";
                }
            }

            // idx records the read order, so rows with equal keys keep it. For example, salary,
            // two other items and tax come out as salary, the other two in stored order, then tax.
            int idx = 0;

            var ordenada = listaBD
                .Select(x => new { item = x, orden = OrdenDetalle(x.RubroNombre ?? x.Rubro ?? ""), idx = idx++ })
                .OrderBy(x => x.orden)
                .ThenBy(x => x.idx)
                .Select(x => x.item)
                .ToList();

            foreach (var det in ordenada)
                Detalles.Add(det);

            RecalcularTotales();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Recomputes every active item for the selected employee and period and writes each
        /// result, so repeated calls only refresh the same rows.
        /// </summary>
        private void AsegurarRolBase()
        {
            var emp = EmpleadoSeleccionado;
            if (emp == null) return;

            var cedula = emp.Cedula.Trim();

            // Snapshot of the stored values taken before any write, keyed by normalized name. When
            // two rows normalize alike, the first row's value wins. Variable items and income tax
            // read their kept values from here.
            var enBd = Db.GetRolDetalles(Periodo)
                .Where(d => d.Cedula == cedula)
                .GroupBy(x => Norm(x.Rubro ?? x.RubroNombre ?? ""))
                .ToDictionary(g => g.Key, g => g.First().Valor);

            // Active catalog items with duplicates removed by normalized name, so two spellings of
            // one item produce a single row.
            var rubros = Db.Rubros
                .Where(r => r.Activo)
                .GroupBy(r => Norm(r.Nombre ?? ""))
                .Select(g => g.First())
                .ToList();

            // Several catalog items may match social security or income tax. These flags let only
            // the first item of each kind write a row.
            bool isrYaEscrito = false;
            bool seguroYaEscrito = false;

            // Monthly loan discount per loan type, keyed QUIROGRAFARIO, HIPOTECARIO, EMPRESA or
            // OTROS.
            var presPorTipo = Db.GetDescuentoPrestamosMensualPorTipo(cedula, Periodo);

            // Controlar que no se repitan las horas extras
            var seen = new System.Collections.Generic.HashSet<int>();

            foreach (var r in rubros)
            {
                var nombre = r.Nombre ?? "";
                var norm = Norm(nombre);

                decimal val = 0;

                if (norm == "SUELDO MENSUAL")
                {
                    // The salary row carries the employee's full monthly salary, for example
                    // 1200.00.
                    val = emp.Sueldo;
                }
                else if (EsRubroPrestamo(nombre))
                {
                    // Canonical name without the prefix is the lookup key, e.g. "PRESTAMOS
                    // QUIROGRAFARIOS" becomes "QUIROGRAFARIO". A type with no entry counts as 0.
                    var shortName = Db.CanonPrestamoRubro(norm).Substring("PRESTAMOS ".Length).Trim();
                    // A loan type missing from the map yields 0. Its row is then deleted instead
                    // of being written as zero.
                    if (!presPorTipo.TryGetValue(shortName, out val)) val = 0;
                    val = Math.Round(val, 2);

                    if (val <= 0)
                    {
                        Db.DeleteRolDetalle(cedula, Periodo, nombre);
                        continue;
                    }

                    // Loan rows are written here and the loop moves on, so they skip the shared
                    // rounding and write at the end of the loop.
                    Db.UpsertRolDetalle(cedula, Periodo, nombre, val);
                    continue;
                }
                else if (norm.Contains("DECIMA TERCERA") || norm.Contains("DECIMO TERCER") || norm.Contains("13RO"))
                {
                    // Paid monthly only when the thirteenth flag or the general flag is 1. A
                    // salary of 1200 gives 1200 / 12 = 100.00; otherwise the row is stored as 0.
                    val = (emp.MensualizaDecimoTercero == 1 || emp.MensualizaDecimos == 1)
                          ? Math.Round(emp.Sueldo / 12m, 2) : 0m;
                }
                else if (norm.Contains("DECIMA CUARTA") || norm.Contains("DECIMO CUARTO") || norm.Contains("14TO"))
                {
                    // A fixed 460 / 12 = 38.333..., rounded to 38.33 whatever the salary, under
                    // the fourteenth flag or the general flag.
                    val = (emp.MensualizaDecimoCuarto == 1 || emp.MensualizaDecimos == 1)
                          ? Math.Round((460m / 12m), 2) : 0m;
                }
                else if (norm.Contains("FONDOS DE RESERVA") || norm.Contains("FONDO DE RESERVA"))
                {
                    // Only the reserve-fund flag counts here. A salary of 900 gives 75.00.
                    val = emp.MensualizaFondosReserva == 1
                          ? Math.Round(emp.Sueldo / 12m, 2) : 0m;
                }
                else if (EsSeguroSocial(nombre))
                {
                    if (seguroYaEscrito) continue;
                    seguroYaEscrito = true;

                    // Uses the item's own percentage when it is a positive percentage, otherwise
                    // 9.45. A salary of 1000 gives 1000 × 9.45 / 100 = 94.50.
                    decimal pct = r.EsPorcentaje && r.Valor > 0 ? r.Valor : 9.45m;
                    val = emp.Sueldo * (pct / 100m);
                }
                else if (EsImpRenta(nombre))
                {
                    // Only the first income-tax item writes. Later matches are skipped so they
                    // cannot overwrite the single IMP. RENTA row.
                    if (isrYaEscrito) continue;
                    isrYaEscrito = true;

                    // A stored income-tax amount, always kept as "IMP. RENTA", takes priority over
                    // the item formula. This keeps the value written by GuardarImpuestoRentaEnRol
                    // when the rows are rebuilt.
                    val = enBd.TryGetValue(Norm("IMP. RENTA"), out var guardado)
                          ? guardado
                          : (r.EsPorcentaje ? emp.Sueldo * (r.Valor / 100m) : r.Valor);
                }
                else if (EsHorasExtras(nombre))
                {
                    // The percentage is read from the name, testing 25 before 100 and 50; a name
                    // with none of them gets 50. For example, "HORAS EXTRAS 100" gives 100.
                    int horasPct = 50;
                    if (norm.Contains("25")) horasPct = 25;
                    else if (norm.Contains("100")) horasPct = 100;
                    else if (norm.Contains("50")) horasPct = 50;

                    // One row per percentage, so a second item with the same rate writes nothing.
                    if (seen.Contains(horasPct)) continue;
                    seen.Add(horasPct);

                    val = Db.GetValorHorasExtrasMensual(cedula, Periodo, emp.Sueldo, nombre);
                }
                else if (r.EsVariable && !EsRubroAutomatico(nombre))
                {
                    // Usar valor guardado, no 0
                    val = enBd.TryGetValue(norm, out var yaGuardado) ? yaGuardado : 0m;
                }
                else
                {
                    // Fixed items take either a percentage of salary (Valor 10 on 1200 gives 120)
                    // or the stored amount as it is.
                    val = r.EsPorcentaje ? emp.Sueldo * (r.Valor / 100m) : r.Valor;
                }

                // Every value computed in the loop is rounded to cents before it is written.
                val = Math.Round(val, 2);

                if (EsRubroPrestamo(nombre))
                    LimpiarVariantes(cedula, Periodo, nombre);

                // Income tax is always written under the single name IMP. RENTA, which is also the
                // key the snapshot looks up.
                if (EsImpRenta(nombre))
                    Db.UpsertRolDetalle(cedula, Periodo, "IMP. RENTA", val);
                else
                    Db.UpsertRolDetalle(cedula, Periodo, nombre, val);
            }

            // Remove loan rows whose normalized name no longer matches an active loan item. This
            // leaves no orphan loan lines.
            var rubrosPrestamoCanonico = new System.Collections.Generic.HashSet<string>(
                rubros
                    .Where(r => EsRubroPrestamo(r.Nombre ?? ""))
                    .Select(r => Norm(r.Nombre ?? ""))
            );

            // Read again after the loop so that rows written above are included in the check.
            var prestamosActuales = Db.GetRolDetalles(Periodo)
                .Where(d => d.Cedula == cedula)
                .ToList();

            foreach (var actual in prestamosActuales)
            {
                var nombreActual = actual.Rubro ?? actual.RubroNombre ?? "";

                if (!EsRubroPrestamo(nombreActual))
                    continue;

                var canonico = Norm(nombreActual);

                // A stored loan row whose normalized name matches no active loan item is deleted.
                if (!rubrosPrestamoCanonico.Contains(canonico))
                    Db.DeleteRolDetalle(cedula, Periodo, nombreActual);
            }
        }

        /// <summary>
        /// Deletes the listed spellings of an item for one employee and period, so that a following
        /// write leaves a single row. The income-tax branch also deletes IMP. RENTA itself, so
        /// callers must write it again afterwards.
        /// </summary>
        private void LimpiarVariantes(string cedula, string periodo, string nombreCanonico)
        {
            if (EsImpRenta(nombreCanonico))
            {
                Db.DeleteRolDetalle(cedula, periodo, "IMP. RENTA");
                Db.DeleteRolDetalle(cedula, periodo, "IMP RENTA");
                Db.DeleteRolDetalle(cedula, periodo, "IMP.RENTA");
                Db.DeleteRolDetalle(cedula, periodo, "IMPUESTO RENTA");
                Db.DeleteRolDetalle(cedula, periodo, "IMPUESTO A LA RENTA");
                Db.DeleteRolDetalle(cedula, periodo, Db.Norm(nombreCanonico));
                Db.DeleteRolDetalle(cedula, periodo, nombreCanonico);
                return;
            }

            if (Norm(nombreCanonico).StartsWith("PRESTAMOS "))
            {
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMOS COMPANIA");
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMOS COMPAÑIA");
                Db.DeleteRolDetalle(cedula, periodo, "PRÉSTAMOS COMPAÑÍA");
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMO COMPANIA");
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMO COMPAÑIA");
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMOS HIPOTECARIOS");
                Db.DeleteRolDetalle(cedula, periodo, "PRESTAMOS QUIROGRAFARIOS");
                Db.DeleteRolDetalle(cedula, periodo, Db.Norm(nombreCanonico));
                Db.DeleteRolDetalle(cedula, periodo, nombreCanonico);
                return;
            }

            // Any other item loses both its own name and the name with dots removed; for example,
            // "ANT. SUELDO" also removes "ANT SUELDO".
            Db.DeleteRolDetalle(cedula, periodo, nombreCanonico);
            Db.DeleteRolDetalle(cedula, periodo, (nombreCanonico ?? "").Replace(".", ""));
        }

        /// <summary>
        /// Loans, income tax and social security always count as deductions, INGRESO rows count as
        /// income, and any other type, including none, is a deduction. For example, income of 1200
        /// with deductions of 113.40 and 50 gives a net of 1036.60.
        /// </summary>
        private void RecalcularTotales()
        {
            decimal ing = 0;
            decimal egr = 0;

            foreach (var d in Detalles)
            {
                var nombre = d.RubroNombre ?? d.Rubro ?? "";

                if (EsRubroPrestamo(nombre) || EsImpRenta(nombre) || EsSeguroSocial(nombre))
                    egr += d.Valor;
                else if ((d.Tipo ?? "") == "INGRESO")
                    ing += d.Valor;
                else
                    egr += d.Valor;
            }

            TotalIngresos = Math.Round(ing, 2);
            TotalEgresos = Math.Round(egr, 2);
            // Net is computed from the already rounded totals, so it always equals the two shown
            // figures subtracted.
            NetoAPagar = Math.Round(TotalIngresos - TotalEgresos, 2);
        }

        private void ResetTotales()
        {
            TotalIngresos = 0;
            TotalEgresos = 0;
            NetoAPagar = 0;
        }

        private void AgregarDetalle()
        {
            // Rechecked so that a direct call follows the same rules as the enabled button.
            if (!PuedeAgregar())
                return;

            // A thousands separator counts only beside a decimal one, so "9.45" is not 945 on a
            // comma-decimal system.
            if (!decimal.TryParse(ValorManualTexto, EstiloNumero(ValorManualTexto), CultureInfo.CurrentCulture, out decimal valor) &&
                !decimal.TryParse(ValorManualTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
            {
                MessageBox.Show("Valor inválido.", "Nómina 360 Pro");
                return;
            }

            // Rounding is to even at the midpoint, so 12.345 is stored as 12.34.
            valor = Math.Round(valor, 2);

            var nombreRubro = RubroSeleccionado?.Nombre;

            if (string.IsNullOrWhiteSpace(nombreRubro))
            {
                MessageBox.Show("Selecciona un rubro válido.", "Nómina 360 Pro");
                return;
            }

            // A second guard for the automatic families. EsValorManualHabilitado already excludes
            // them, along with the tenth-pay and reserve items.
            if (EsImpRenta(nombreRubro) || EsRubroPrestamo(nombreRubro) ||
                EsHorasExtras(nombreRubro) || EsSeguroSocial(nombreRubro))
            {
                MessageBox.Show("Este rubro es automático. No se permite ingreso manual.", "Nómina 360 Pro");
                return;
            }

            Db.UpsertRolDetalle(EmpleadoSeleccionado!.Cedula, Periodo, nombreRubro, valor);

            ValorManualTexto = "";
            // The reload runs AsegurarRolBase, which keeps the new value because it reads variable
            // items back from storage.
            CargarDetalles();
        }

        private void Cancelar()
        {
            // Only the pending manual entry is reset; the employee and period stay selected.
            RubroSeleccionado = null;
            ValorManualTexto = "";
            CommandManager.InvalidateRequerySuggested();
        }

        private void AbrirIndividual()
        {
            if (EmpleadoSeleccionado == null || string.IsNullOrWhiteSpace(Periodo))
            {
                MessageBox.Show("Selecciona empleado y período.", "Nómina 360 Pro");
                return;
            }

            // Passes the selected cédula and period to Db. An empty period or a missing employee
            // only shows a message.
            Db.RequestIndividual(EmpleadoSeleccionado.Cedula, Periodo);
        }

        private void ProcesarEmpleadosParaPeriodo()
        {
            // Swaps the backing field instead of the property, so each employee is written without
            // reloading Detalles or raising notifications. The original selection is restored
            // afterwards.
            var actual = _empleadoSeleccionado;

            var errores = new System.Collections.Generic.List<string>();

            // Iterates over a copy of the list. One employee's failure is recorded, and the
            // remaining employees are still processed.
            foreach (var emp in Empleados.ToList())
            {
                try
                {
                    _empleadoSeleccionado = emp;
                    AsegurarRolBase();
                }
                catch (Exception ex)
                {
                    var cedula = emp?.Cedula ?? "SIN CÉDULA";
                    errores.Add($"- {cedula}: {ex.Message}");
                }
            }

            // Restored before any throw, so the on-screen selection survives a failure.
            _empleadoSeleccionado = actual;

            // At most eight errors are listed. With 11 failures, the message shows eight lines
            // followed by "Y 3 error(es) adicional(es).".
            if (errores.Any())
            {
                throw new Exception(
                    "No se pudo procesar el rol de algunos empleados:\n\n" +
                    string.Join("\n", errores.Take(8)) +
                    (errores.Count > 8 ? $"\n\nY {errores.Count - 8} error(es) adicional(es)." : ""));
            }
        }

        /// <summary>
        /// Stores a monthly income-tax amount for an employee, using the year given and the
        /// selected month, or the current month when none is selected. A year change goes through
        /// the Anio setter, which resets RolGenerado and reloads.
        /// </summary>
        public void GuardarImpuestoRentaEnRol(EmpleadoModel empleado, int anio, decimal valorRetencionMensual)
        {
            if (empleado == null)
                throw new Exception("No se recibió el empleado para guardar IMP. RENTA.");

            if (string.IsNullOrWhiteSpace(empleado.Cedula))
                throw new Exception("El empleado no tiene cédula registrada.");

            if (Anio != anio)
                Anio = anio;

            if (MesSeleccionado == null)
            {
                MesSeleccionado = Meses.FirstOrDefault(m => m.Numero == DateTime.Today.Month) ??
                                  Meses.First();
            }

            if (string.IsNullOrWhiteSpace(Periodo))
                throw new Exception("No existe un período válido para guardar IMP. RENTA.");

            var cedula = empleado.Cedula.Trim();
            var valor = Math.Round(valorRetencionMensual, 2);

            // Removes every spelling of the tax row and then writes the single IMP. RENTA row,
            // which AsegurarRolBase keeps on later recomputes.
            LimpiarVariantes(cedula, Periodo, "IMP. RENTA");

            Db.UpsertRolDetalle(cedula, Periodo, "IMP. RENTA", valor);

            // Reloads only when the stored employee is the one shown, comparing the two cédulas in
            // normalized form.
            if (EmpleadoSeleccionado != null &&
                Db.Norm(EmpleadoSeleccionado.Cedula) == Db.Norm(cedula))
            {
                CargarDetalles();
            }

            CommandManager.InvalidateRequerySuggested();
        }

        private void GenerarRolCompacto()
        {
            if (string.IsNullOrWhiteSpace(Periodo))
            {
                MessageBox.Show("Selecciona período.", "Nómina 360 Pro");
                return;
            }

            try
            {
                // Generar/completar el rol general para todos los empleados del período seleccionado
                ProcesarEmpleadosParaPeriodo();

                // Reached only when every employee was processed, because any failure throws
                // before this line.
                RolGenerado = true;

                // Raised because the processing loop changed the backing field without sending
                // notifications.
                OnPropertyChanged(nameof(EmpleadoSeleccionado));
                OnPropertyChanged(nameof(SueldoReal));
                CargarDetalles();
                CommandManager.InvalidateRequerySuggested();

                // Con el rol ya generado, generamos automáticamente el asiento contable general
                Db.GenerarAsientosRol(Periodo);

                MessageBox.Show(
                    $"Rol GENERAL y asiento contable generados correctamente para TODOS los empleados del período {Periodo}.",
                    "Nómina 360 Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Cambiamos a la pestaña Registro Contable para revisar el asiento
                OnAbrirRegistroContable?.Invoke();
            }
            catch (Exception ex)
            {
                // The inner exception's message is appended, so a wrapped cause is shown to the
                // user as well.
                var msg = ex.Message;
                if (ex.InnerException != null)
                    msg += "\n\n" + ex.InnerException.Message;

                MessageBox.Show(
                    $"Error al generar el Rol General y su Asiento Contable:\n\n{msg}",
                    "Nómina 360 Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private bool PuedeGenerarAsientoRol()
        {
            // Requires a generated rol for the current period, a period, and non-empty employee
            // and item lists.
            if (!RolGenerado)
                return false;

            if (string.IsNullOrWhiteSpace(Periodo))
                return false;

            if (!Empleados.Any())
                return false;

            if (!Rubros.Any())
                return false;

            return true;
        }

        private void GenerarAsientoRol()
        {
            if (string.IsNullOrWhiteSpace(Periodo))
            {
                MessageBox.Show("Selecciona período.", "Nómina 360 Pro");
                return;
            }

            try
            {
                // Looks across the whole period, for every employee, for at least one row above
                // 0.00 after rounding. A value of 0.004 rounds to 0 and does not count.
                var detallesPeriodo = Db.GetRolDetalles(Periodo)
                    .Where(x => Math.Round(x.Valor, 2) > 0)
                    .ToList();

                if (!detallesPeriodo.Any())
                {
                    MessageBox.Show(
                        $"Primero debes generar el Rol General del período {Periodo}.",
                        "Nómina 360 Pro",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Db.GenerarAsientosRol(Periodo);
                // Reloads the selected employee's rows after the entries are created, keeping the
                // grid in step with storage.
                CargarDetalles();
                CommandManager.InvalidateRequerySuggested();

                MessageBox.Show(
                    "Asiento contable generado correctamente.\n\nAhora puedes revisarlo en Registro Contable.",
                    "Nómina 360 Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                OnAbrirRegistroContable?.Invoke();
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                if (ex.InnerException != null)
                    msg += "\n\n" + ex.InnerException.Message;

                MessageBox.Show(
                    $"Se produjo un error al generar el Asiento Contable General:\n\n{msg}",
                    "Nómina 360 Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pairs a month number, which Periodo uses, with its display name. ToString returns the
        /// name, so lists can show it without a template.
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
    }
}
