using System.Windows;
namespace ElvoMex
{
    /// <summary>
    /// Interaction logic for DebugWindow.xaml
    /// </summary>
    public partial class DebugWindow : Window
    {
        /// <summary>
        /// InitializeComponent builds the window from its XAML and must run before any named
        /// element from that markup is used.
        /// </summary>
        public DebugWindow()
        {
            InitializeComponent();
        }
    }
}
