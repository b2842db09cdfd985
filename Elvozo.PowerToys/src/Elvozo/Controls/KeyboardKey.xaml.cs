/*
 * Shows one keyboard key, displaying either its text label or, when it is a shift key, an arrow
 * shape instead of the text.
 */
using System.Windows.Controls;

namespace Elvozo.Controls
{
    public partial class KeyboardKey : UserControl
    {
        public string KeyText
        {
            get { return KeyTextBlock.Text; }
            set { KeyTextBlock.Text = value; }
        }


        private bool _isShiftKey;
        public bool IsShiftKey
        {
            get { return _isShiftKey; }
            set
            {
                _isShiftKey = value;
                // Exactly one of the text and the arrow is visible; collapsed elements take no
                // layout space.
                KeyTextBlock.Visibility = _isShiftKey ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                ShiftArrowPath.Visibility = _isShiftKey ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        public KeyboardKey()
        {
            InitializeComponent();
        }
    }
}
