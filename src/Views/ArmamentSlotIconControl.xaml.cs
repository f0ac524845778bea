/*
 * Code-behind for a WPF user control whose content comes entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace RokAccountNotes.Views {
    public partial class ArmamentSlotIconControl : UserControl {
        public ArmamentSlotIconControl() {
            // Without this call the XAML-declared elements never load and the control stays blank.
            InitializeComponent();
        }
    }
}
