/*
 * Avalonia user control whose content comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace LanviDor
{
    public partial class TsLogo : UserControl
    {
        public TsLogo()
        {
            // Builds the control's visual tree from the XAML; without it the control stays empty.
            InitializeComponent();
        }
    }
}
