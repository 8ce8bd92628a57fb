/*
 * Builds a PRO license key from a company name, a permanent flag and a set of module switches,
 * then appends a record of it to both a JSON history file and an Excel workbook in one
 * machine-wide folder. Generar_Click checks the input, gathers the checkbox states, passes key
 * creation to GeneradorLicenciaService, shows the key, and then writes the two records in
 * sequence. Each writer creates the folder when needed, loads any existing content, adds one entry
 * and rewrites the whole file. Nothing here catches exceptions, so a failed write stops the flow
 * before the success message.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

using ROLPAGOS360.Services;

namespace ROLPAGOS360.Views;

public partial class GenerarLicenciaWindow : Window
{
    // Carpeta de trabajo del generador local.
    private static readonly string CarpetaLicencia =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Nomina360Pro");

    /// <summary>
    /// Both files live under CommonApplicationData, a folder shared by every user account on the
    /// machine.
    /// </summary>
    private static readonly string RutaHistorial = Path.Combine(CarpetaLicencia, "licencias_generadas.json");
    private static readonly string RutaExcel = Path.Combine(CarpetaLicencia, "licencias.xlsx");

    /// <summary>
    /// Shape of one JSON history entry; property names become the JSON keys, and Expira holds
    /// either a yyyy-MM-dd date or the text PERMANENTE.
    /// </summary>
    private class LicenciaGeneradaHistorial
    {
        public string Empresa { get; set; } = "";
        public string Tipo { get; set; } = "PRO";
        public bool Permanente { get; set; }
        public string Expira { get; set; } = "";
        public string FechaGeneracion { get; set; } = "";
        public string Clave { get; set; } = "";
        public Dictionary<string, bool> Modulos { get; set; } = new();
    }

    public GenerarLicenciaWindow()
    {
        InitializeComponent();
    }

    private void Generar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtEmpresa.Text))
        {
            MessageBox.Show(
                "Ingresa el nombre de la empresa",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string empresa = TxtEmpresa.Text.Trim();
        // IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
        // checkbox as unchecked.
        bool permanente = ChkPermanente.IsChecked == true;

        // Ten modules follow their checkboxes, and the last two are always switched on. This same
        // dictionary object goes to the key generator and into the history entry.
        var modulos = new Dictionary<string, bool>
        {
            { "empleados", chkEmpleados.IsChecked == true },
            { "rubros", chkRubros.IsChecked == true },
            { "rol", chkRol.IsChecked == true },
            { "provisiones", chkProvisiones.IsChecked == true },
            { "individuales", chkIndividuales.IsChecked == true },
            { "registrocontable", chkRegistro.IsChecked == true },
            { "impuestorenta", chkRenta.IsChecked == true },
            { "calculoimpuestorenta", chkCalculo.IsChecked == true },
            { "gastospersonales", chkGastos.IsChecked == true },
            { "rdep", chkRdep.IsChecked == true },
            { "prestamos", true },
            { "controlhoras", true }
        };

        // The key is shown before anything is saved, so if a save throws, the user still sees the
        // key but gets no success message.
        string clave = GeneradorLicenciaService.GenerarClave(empresa, permanente, modulos);
        TxtResultado.Text = clave;

        GuardarHistorial(empresa, permanente, clave, modulos);
        GuardarEnExcel(empresa, permanente, clave);

        MessageBox.Show(
            "Licencia generada y guardada en Excel correctamente.",
            "Licencia PRO",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void GuardarHistorial(
        string empresa,
        bool permanente,
        string clave,
        Dictionary<string, bool> modulos)
    {
        if (!Directory.Exists(CarpetaLicencia))
            Directory.CreateDirectory(CarpetaLicencia);

        var historial = new List<LicenciaGeneradaHistorial>();

        // A missing file, a blank file or JSON that deserializes to null all leave the empty list,
        // so the history starts fresh.
        if (File.Exists(RutaHistorial))
        {
            string jsonActual = File.ReadAllText(RutaHistorial);
            if (!string.IsNullOrWhiteSpace(jsonActual))
            {
                var lista = JsonSerializer.Deserialize<List<LicenciaGeneradaHistorial>>(jsonActual);
                if (lista != null)
                    historial = lista;
            }
        }

        // Expiry is one year from today's date for non-permanent licenses. GuardarEnExcel computes
        // the same value again on its own.
        historial.Add(new LicenciaGeneradaHistorial
        {
            Empresa = empresa,
            Tipo = "PRO",
            Permanente = permanente,
            Expira = permanente ? "PERMANENTE" : DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
            FechaGeneracion = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Clave = clave,
            Modulos = modulos
        });

        // The full list, old entries plus the new one, is serialized and overwrites the file.
        string json = JsonSerializer.Serialize(historial, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(RutaHistorial, json);
    }

    private void GuardarEnExcel(string empresa, bool permanente, string clave)
    {
        if (!Directory.Exists(CarpetaLicencia))
            Directory.CreateDirectory(CarpetaLicencia);

        // Reopens the existing workbook so rows are appended, or starts a new one in memory; the
        // using disposes it after SaveAs.
        using var workbook = File.Exists(RutaExcel)
            ? new XLWorkbook(RutaExcel)
            : new XLWorkbook();

        // Rows always go to the first sheet, whatever its name. A sheet named Licencias is added
        // only when the workbook has none.
        var hoja = workbook.Worksheets.Count > 0
            ? workbook.Worksheet(1)
            : workbook.Worksheets.Add("Licencias");

        // Headers are written only when A1 is empty, so a new sheet gets them once and later calls
        // leave them alone.
        if (hoja.Cell(1, 1).IsEmpty())
        {
            hoja.Cell(1, 1).Value = "Empresa";
            hoja.Cell(1, 2).Value = "Tipo";
            hoja.Cell(1, 3).Value = "Permanente";
            hoja.Cell(1, 4).Value = "Expira";
            hoja.Cell(1, 5).Value = "Fecha";
            hoja.Cell(1, 6).Value = "Clave";
        }

        // LastRowUsed is null only on a sheet with nothing in it. After the headers exist, it
        // finds the last filled row, for example row 4 with headers plus three entries, giving
        // nuevaFila 5. The null case falls back to row 2.
        int nuevaFila = hoja.LastRowUsed()?.RowNumber() + 1 ?? 2;

        hoja.Cell(nuevaFila, 1).Value = empresa;
        hoja.Cell(nuevaFila, 2).Value = "PRO";
        // Permanente is stored as Sí or No text here, while the JSON history keeps a boolean.
        hoja.Cell(nuevaFila, 3).Value = permanente ? "Sí" : "No";
        hoja.Cell(nuevaFila, 4).Value = permanente
            ? "PERMANENTE"
            : DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");
        hoja.Cell(nuevaFila, 5).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        hoja.Cell(nuevaFila, 6).Value = clave;

        // Writes the whole workbook, existing rows included, back to RutaExcel.
        workbook.SaveAs(RutaExcel);
    }
}
