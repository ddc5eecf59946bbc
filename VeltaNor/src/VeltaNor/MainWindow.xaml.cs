using System.Windows;
using VeltaNor.Services;

namespace VeltaNor
{
    public partial class MainWindow : Window
    {
        private readonly SecretsService _secSvc = new SecretsService();

        public MainWindow()
        {
            InitializeComponent();
        }

        // Sign in: the two passwords that every job reads.
        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            if (EncryptionPasswordBox.Password.Length > 0)
                _secSvc.SaveResticPassword(EncryptionPasswordBox.Password);
            if (ServerPasswordBox.Password.Length > 0)
                _secSvc.SaveRemoteAuthPassword(ServerPasswordBox.Password);

            EncryptionPasswordBox.Clear();
            ServerPasswordBox.Clear();
            LogService.Info("Sign in: passwords saved.");
            MessageBox.Show("Signed in. Your passwords are saved.", "DORLEDEX Backup Manager");
        }
    }
}
