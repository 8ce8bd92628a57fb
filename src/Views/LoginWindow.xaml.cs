/*
 * A login window that connects a LoginViewModel to the form and keeps the password in step between
 * a masked PasswordBox and a plain TextBox used to reveal it. Each password control pushes its
 * text into the view model and mirrors it into the other. A flag stops the mirrored change from
 * bouncing back. Enter in either password field runs the view model's login command. When the view
 * model reports success, the window opens MainWindow for that user and closes itself.
 */
using System.Windows;
using System.Windows.Input;
using ROLPAGOS360.ViewModels;

namespace ROLPAGOS360.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _vm;

        private bool _mostrandoContrasena;
        /// <summary>
        /// Set while one password control copies its text into the other, so the change event
        /// raised by that copy returns early instead of copying back.
        /// </summary>
        private bool _sincronizandoPassword;

        public LoginWindow()
        {
            InitializeComponent();

            _vm = new LoginViewModel();
            DataContext = _vm;

            // Navega y cierra cuando el ViewModel lo indique
            _vm.LoginCorrecto += OnLoginCorrecto;
            _vm.SolicitarCerrar += () => Close();

            // PasswordBox.Password is not a dependency property and cannot be data-bound, so this
            // handler feeds the view model instead.
            PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
        }

        // -------------------------------------------------
        // NAVEGACIÓN
        // -------------------------------------------------
        private void OnLoginCorrecto()
        {
            // MainWindow is shown before this window closes, so an application that shuts down
            // when its last window closes keeps running.
            var main = new MainWindow(_vm.Usuario);
            main.Show();
            Close();
        }

        // -------------------------------------------------
        // EVENTOS VISUALES
        // -------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UsuarioTextBox.Focus();
            Keyboard.Focus(UsuarioTextBox);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_sincronizandoPassword)
                return;

            // The flag must be reset at the end of the handler, or every later edit in either box
            // would be ignored.
            _sincronizandoPassword = true;

            _vm.Contrasena = PasswordBox.Password;

            if (PasswordTextBox.Text != PasswordBox.Password)
                PasswordTextBox.Text = PasswordBox.Password;

            _sincronizandoPassword = false;
        }

        private void PasswordTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_sincronizandoPassword)
                return;

            _sincronizandoPassword = true;

            _vm.Contrasena = PasswordTextBox.Text;

            if (PasswordBox.Password != PasswordTextBox.Text)
                PasswordBox.Password = PasswordTextBox.Text;

            _sincronizandoPassword = false;
        }

        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            _mostrandoContrasena = !_mostrandoContrasena;

            if (_mostrandoContrasena)
            {
                // Switching to visible copies the masked text across, and switching back copies
                // the visible text into the PasswordBox, so edits survive either switch.
                PasswordTextBox.Text = PasswordBox.Password;

                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "Ocultar";

                PasswordTextBox.Focus();
                // Puts the caret at the end so typing continues after the existing characters.
                PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
            }
            else
            {
                PasswordBox.Password = PasswordTextBox.Text;

                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "Ver";

                PasswordBox.Focus();
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EjecutarLogin();
                // Marking Enter as handled stops it from bubbling up to the window's KeyDown
                // handler and other ancestors.
                e.Handled = true;
            }
        }

        private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EjecutarLogin();
                e.Handled = true;
            }
        }

        private void EjecutarLogin()
        {
            // The command runs only when its CanExecute allows, the same check a command-bound
            // button would apply.
            if (_vm.LoginCommand.CanExecute(null))
                _vm.LoginCommand.Execute(null);
        }
    }
}
