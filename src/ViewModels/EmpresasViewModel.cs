/*
 * Manages the company list. It loads the companies from Db, creates a company seeded from company
 * 1, edits and deletes the selected one, chooses which one is current, and copies a logo file for
 * it. Cargar rebuilds the Empresas collection and selects the current company. Create, save,
 * switch and delete call Cargar afterwards, so the selection falls back to the current company
 * unless the caller selects again by Id. Db holds the current company id, and the shared employee,
 * rubro and asiento lists are refreshed after it changes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.ViewModels
{
    public class EmpresasViewModel : BaseViewModel
    {
        /// <summary>
        /// Filled in place by Cargar, which clears it and adds the items again. The property is
        /// get-only, so bindings always see the same collection.
        /// </summary>
        public ObservableCollection<EmpresaModel> Empresas { get; } = new();

        private EmpresaModel? _empresaSeleccionada;
        public EmpresaModel? EmpresaSeleccionada
        {
            get => _empresaSeleccionada;
            set { _empresaSeleccionada = value; OnPropertyChanged(nameof(EmpresaSeleccionada)); }
        }

        private string _razonSocialNueva = "";
        public string RazonSocialNueva
        {
            get => _razonSocialNueva;
            set { _razonSocialNueva = value; OnPropertyChanged(nameof(RazonSocialNueva)); }
        }

        private string _nombreComercialNuevo = "";
        public string NombreComercialNuevo
        {
            get => _nombreComercialNuevo;
            set { _nombreComercialNuevo = value; OnPropertyChanged(nameof(NombreComercialNuevo)); }
        }

        private string _rucNuevo = "";
        public string RucNuevo
        {
            get => _rucNuevo;
            set { _rucNuevo = value; OnPropertyChanged(nameof(RucNuevo)); }
        }

        private string _direccionNueva = "";
        public string DireccionNueva
        {
            get => _direccionNueva;
            set { _direccionNueva = value; OnPropertyChanged(nameof(DireccionNueva)); }
        }

        /// <summary>
        /// Reads Db on each access; the UI learns of a change only through the OnPropertyChanged
        /// calls in Cargar and UsarComoActual.
        /// </summary>
        public int EmpresaActualId => Db.EmpresaActualId;

        public ICommand CrearEmpresaCommand { get; }
        public ICommand RefrescarCommand { get; }
        public ICommand GuardarEmpresaCommand { get; }
        public ICommand UsarComoActualCommand { get; }
        public ICommand EliminarEmpresaCommand { get; }
        public ICommand ImportarLogoCommand { get; }

        public EmpresasViewModel()
        {
            CrearEmpresaCommand = new RelayCommand(_ => CrearEmpresa());
            RefrescarCommand = new RelayCommand(_ => Cargar());
            GuardarEmpresaCommand = new RelayCommand(_ => GuardarSeleccionada());
            UsarComoActualCommand = new RelayCommand(_ => UsarComoActual());
            EliminarEmpresaCommand = new RelayCommand(_ => EliminarSeleccionada());
            ImportarLogoCommand = new RelayCommand(_ => ImportarLogo());

            Cargar();
        }

        /// <summary>
        /// The selection becomes the company whose Id equals Db.EmpresaActualId, or null when the
        /// reloaded list has no match.
        /// </summary>
        private void Cargar()
        {
            Empresas.Clear();
            foreach (var e in Db.GetEmpresas())
                Empresas.Add(e);

            // Selecciona la actual
            EmpresaSeleccionada = Empresas.FirstOrDefault(x => x.Id == Db.EmpresaActualId);
            OnPropertyChanged(nameof(EmpresaActualId));
        }

        private void CrearEmpresa()
        {
            // Null inputs become empty strings before trimming, so the checks below never see
            // null.
            var rs = (RazonSocialNueva ?? "").Trim();
            var nc = (NombreComercialNuevo ?? "").Trim();
            var ruc = (RucNuevo ?? "").Trim();
            var dir = (DireccionNueva ?? "").Trim();

            if (string.IsNullOrWhiteSpace(rs))
            {
                MessageBox.Show("Ingresa la Razón Social.", "Empresas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank trade name takes the legal name, so both fields are saved with the same
            // text.
            if (string.IsNullOrWhiteSpace(nc)) nc = rs;

            var emp = new EmpresaModel
            {
                RazonSocial = rs,
                NombreComercial = nc,
                Ruc = ruc,
                Direccion = dir,
                Activo = true
            };

            // Base rows are copied from company Id 1. The input fields are cleared only after
            // creation succeeds; on an exception they keep what was typed.
            try
            {
                // IMPORTANTE: crear empresa + base (rubros + cuentas) sin empleados
                // Base tomada de la EMPRESA 1 / Default (Id = 1)
                var newId = Db.CrearEmpresaConBase(emp, empresaBaseId: 1);

                // Limpia campos
                RazonSocialNueva = "";
                NombreComercialNuevo = "";
                RucNuevo = "";
                DireccionNueva = "";

                // Reload first and then select by newId, because Cargar selects the current
                // company, not the new one.
                Cargar();

                // Selecciona la empresa nueva
                EmpresaSeleccionada = Empresas.FirstOrDefault(x => x.Id == newId);

                MessageBox.Show(
                    "Empresa creada correctamente con la base de la EMPRESA 1.\n\nSe copiaron rubros y cuentas contables base.\nNo se copiaron empleados.",
                    "Empresas", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al crear empresa: " + ex.Message,
                    "Empresas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The selected EmpresaModel is trimmed and defaulted in place before SaveEmpresa. The
        /// trimmed values stay on the object even when the empty-name check then stops the save.
        /// </summary>
        private void GuardarSeleccionada()
        {
            if (EmpresaSeleccionada == null)
            {
                MessageBox.Show("Selecciona una empresa para guardar.", "Empresas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Saneo mínimo
            EmpresaSeleccionada.RazonSocial = (EmpresaSeleccionada.RazonSocial ?? "").Trim();
            EmpresaSeleccionada.NombreComercial = (EmpresaSeleccionada.NombreComercial ?? "").Trim();
            EmpresaSeleccionada.Ruc = (EmpresaSeleccionada.Ruc ?? "").Trim();
            EmpresaSeleccionada.Direccion = (EmpresaSeleccionada.Direccion ?? "").Trim();

            if (string.IsNullOrWhiteSpace(EmpresaSeleccionada.RazonSocial))
            {
                MessageBox.Show("La Razón Social no puede quedar vacía.", "Empresas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(EmpresaSeleccionada.NombreComercial))
                EmpresaSeleccionada.NombreComercial = EmpresaSeleccionada.RazonSocial;

            Db.SaveEmpresa(EmpresaSeleccionada);

            // The Id is taken before Cargar, which replaces the selection with the current
            // company. The same company is then found again by Id in the reloaded list.
            var keepId = EmpresaSeleccionada.Id;
            Cargar();
            EmpresaSeleccionada = Empresas.FirstOrDefault(x => x.Id == keepId);

            MessageBox.Show("Empresa actualizada correctamente.", "Empresas",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Order matters: the current id is set in Db first, then the three shared lists are
        /// refreshed, then the local list is reloaded.
        /// </summary>
        private void UsarComoActual()
        {
            if (EmpresaSeleccionada == null)
            {
                MessageBox.Show("Selecciona una empresa.", "Empresas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Db.SetEmpresaActual(EmpresaSeleccionada.Id);

            // Refresca listas para que todo el módulo use la empresa actual
            Db.RefreshEmpleados();
            Db.RefreshRubros();
            Db.RefreshAsientos();

            // Actualiza la UI (selección visual)
            Cargar();

            OnPropertyChanged(nameof(EmpresaActualId));

            // Cargar has already selected by the current Id, so the name is read from that
            // reloaded object.
            MessageBox.Show($"La empresa actual ahora es: {EmpresaSeleccionada.RazonSocial}",
                "Empresas", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies the chosen image into a per-machine folder under CommonApplicationData, named
        /// logo_empresa_ plus the company Id and the lower-cased extension. Example: company 7 with
        /// "Logo.PNG" becomes logo_empresa_7.png. This method stores nothing in Db; the file name
        /// alone ties the logo to the company.
        /// </summary>
        private void ImportarLogo()
        {
            if (EmpresaSeleccionada == null)
            {
                MessageBox.Show("Selecciona una empresa antes de importar el logo.",
                    "Logo de empresa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Seleccionar logo de empresa",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Multiselect = false
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // The dialog filter only limits what is listed, so the extension is checked again.
                // The comparison uses the lower-cased extension, so .JPG passes.
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                {
                    MessageBox.Show("Selecciona una imagen válida en formato PNG o JPG.",
                        "Logo de empresa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Nomina360Pro",
                    "Logos"
                );

                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(baseDir);

                // Borra logos anteriores de la empresa para evitar confusiones
                string destino = Path.Combine(baseDir, $"logo_empresa_{EmpresaSeleccionada.Id}{ext}");

                // Deletes every earlier logo of this company whatever its extension, so switching
                // from .png to .jpg leaves one file. The dot in the pattern keeps company 7 from
                // matching logo_empresa_70.png. Failed deletions are ignored, and the copy still
                // runs.
                foreach (var oldFile in Directory.GetFiles(baseDir, $"logo_empresa_{EmpresaSeleccionada.Id}.*"))
                {
                    try { File.Delete(oldFile); } catch { }
                }

                // overwrite: true covers a file with the same extension that a failed delete left
                // behind.
                File.Copy(dlg.FileName, destino, overwrite: true);

                MessageBox.Show(
                    "Logo importado correctamente.\n\nSe usará automáticamente en el PDF del rol individual.",
                    "Logo de empresa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al importar logo: " + ex.Message,
                    "Logo de empresa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Id 1 is refused; it is also the base id that CrearEmpresa passes.
        /// </summary>
        private void EliminarSeleccionada()
        {
            if (EmpresaSeleccionada == null)
            {
                MessageBox.Show("Selecciona una empresa para eliminar.", "Empresas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (EmpresaSeleccionada.Id == 1)
            {
                MessageBox.Show("No se puede eliminar la empresa DEFAULT (Id=1).", "Empresas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"¿Eliminar la empresa '{EmpresaSeleccionada.RazonSocial}'?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Only Yes continues.
            if (confirm != MessageBoxResult.Yes) return;

            Db.DeleteEmpresa(EmpresaSeleccionada.Id);
            // Cargar then selects the current company, or null when no company matches
            // Db.EmpresaActualId.
            Cargar();
        }
    }
}
