/*
 * Shows an HTML file in the window's browser control as a preview. It offers printing through the
 * browser's own print command, or opening the file in its default program. The path is made
 * absolute once in the constructor and reused by both actions. A missing file only produces a
 * warning and leaves the window open and empty.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ROLPAGOS360.Views;

public partial class PreviewPrintWindow : Window
{
    /// <summary>
    /// Passed to ExecWB as the command and option for printing.
    /// </summary>
    private const int OlecmdidPrint = 6;
    private const int OlecmdexecoptDoDefault = 1;

    private readonly string _htmlPath;

    public PreviewPrintWindow(string htmlPath)
    {
        InitializeComponent();

        // Uri needs an absolute path, and a relative one would throw. A blank path is kept as is,
        // fails File.Exists, and leads to the warning.
        _htmlPath = NormalizePath(htmlPath);

        if (File.Exists(_htmlPath))
        {
            Browser.Navigate(new Uri(_htmlPath));
        }
        else
        {
            MessageBox.Show(
                "No se encontró el archivo de vista previa:\n\n" + _htmlPath,
                "Vista previa",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        return Path.GetFullPath(path);
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reads the browser control's non-public ActiveXInstance property by reflection and
            // calls ExecWB on it dynamically. Any failure shows a message suggesting the open-file
            // route instead.
            dynamic activeX = Browser.GetType().InvokeMember(
                "ActiveXInstance",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.GetProperty,
                null,
                Browser,
                null);

            activeX.ExecWB(
                OlecmdidPrint,
                OlecmdexecoptDoDefault);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo abrir la ventana de impresión.\n\n" +
                "También puede usar el botón 'Abrir archivo' y presionar Ctrl + P desde el navegador.\n\n" +
                ex.Message,
                "Imprimir / Guardar PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void AbrirArchivo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(_htmlPath))
            {
                MessageBox.Show("No se encontró el archivo.", "Vista previa");
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _htmlPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo abrir el archivo.\n\n" + ex.Message,
                "Vista previa",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
