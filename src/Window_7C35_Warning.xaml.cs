using System.Windows;

namespace VelvoVo
{
    /// <summary>
    /// Warning shown on the -7c35 path when board 0x7C35 PCB 2 passed the model and bin checks but
    /// no LED controller answered.
    /// </summary>
    public partial class Window_7C35_Warning : Window
    {
        public Window_7C35_Warning()
        {
            InitializeComponent();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
