using System.Windows;
using Localization = ObdeDex.Helpers.Localization;

namespace ObdeDex.Views
{
    /// <summary>
    /// Окно с сообщением о том, что доступна новая версия
    /// </summary>
    public partial class UpdateAvailableMessage
    {
        /// <summary>
        /// Инициализация окна <see cref="UpdateAvailableMessage"/>
        /// </summary>
        public UpdateAvailableMessage()
        {
            IsOpened = true;
            InitializeComponent();
            Title = Localization.GetItem("h1");
            MessageText.Text = Localization.GetItem("m41");
            CloseButton.Content = Localization.GetItem("b1");
            Closed += (sender, args) => IsOpened = false;
        }

        /// <summary>
        /// Окно открыто
        /// </summary>
        public static bool IsOpened { get; private set; }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
