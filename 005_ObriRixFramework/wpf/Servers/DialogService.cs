/*
 * Listens on the default WeakReferenceMessenger for alert and prompt messages and shows them over
 * the owner element: alerts as a MessageBox, prompts as a modal window with a text box and OK
 * button. The messenger holds the service weakly, so something else must keep it alive for the
 * handlers to keep firing.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;

namespace ObriRix.WpfComponents.Servers
{
    /// <summary>
    /// 对话框服务：显示桌面提示(DesktopAlertMessage)和输入提示框(PromptMessage)
    /// </summary>
    public class DialogService
    {
        private readonly FrameworkElement _owner;

        public DialogService(FrameworkElement owner)
        {
            _owner = owner;
            WeakReferenceMessenger.Default.Register<DialogService, DesktopAlertMessage>(this, (r, m) => r.OnAlert(m));
            WeakReferenceMessenger.Default.Register<DialogService, PromptMessage>(this, (r, m) => r.OnPrompt(m));
        }

        private void OnAlert(DesktopAlertMessage message)
        {
            // Error gets the error icon, Warning and Notice share the warning icon, and every
            // other level gets information.
            var icon = message.Level switch
            {
                AlertMessageLevel.Error => MessageBoxImage.Error,
                AlertMessageLevel.Warning or AlertMessageLevel.Notice => MessageBoxImage.Warning,
                _ => MessageBoxImage.Information,
            };
            // Dispatcher.Invoke runs the box on the owner's thread and blocks the sender until it
            // is closed.
            _owner.Dispatcher.Invoke(() => MessageBox.Show(message.Content, message.Header ?? string.Empty, MessageBoxButton.OK, icon));
        }

        private async void OnPrompt(PromptMessage message)
        {
            var input = new TextBox { Margin = new Thickness(0, 8, 0, 8) };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80 };
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message.Content, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(input);
            panel.Children.Add(ok);
            var window = new Window
            {
                Title = message.Header,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                Owner = Window.GetWindow(_owner),
            };
            // Setting DialogResult closes the modal window; closing it any other way makes
            // ShowDialog return false.
            ok.Click += (_, _) => window.DialogResult = true;
            var result = window.ShowDialog();
            // The callback receives the result and the typed text only after the window has
            // closed.
            if (message.ClosedAction != null)
                await message.ClosedAction(result, input.Text);
        }
    }
}
