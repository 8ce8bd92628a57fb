/*
 * User control with no code beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace ROLPAGOS360.Views
{
    public partial class ActualizarView : UserControl
    {
        public ActualizarView()
        {
            InitializeComponent();
        }
    }
}
