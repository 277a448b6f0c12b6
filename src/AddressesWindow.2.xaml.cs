/*
 * Tool window whose size is restored from settings and written back under the key "addrwin"
 * whenever it changes. Instance is set while the window exists and cleared on closing.
 */
using System.ComponentModel;
using System.Windows;

namespace SylaTra
{
    public partial class AddressesWindow : Window
    {
        internal static AddressesWindow Instance;

        public AddressesWindow()
        {
            this.InitializeComponent();
            AddressesWindow.Instance = this;
            this.WindowStyle = System.Windows.WindowStyle.ToolWindow;
            int width, height;
            RegistrySettings.GetSize("addrwin", out width, out height);
            // Stored sizes outside 1 to 4999 are ignored and the size from markup is kept.
            if (width > 0 && width < 5000)
                this.Width = width;
            if (height > 0 && height < 5000)
                this.Height = height;
        }

        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Hooking only after load keeps the sizes set during initial layout from being written
            // back.
            this.SizeChanged += WindowSizeChanged;
        }

        protected void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.ActualWidth > 0)
            {
                RegistrySettings.SaveSize("addrwin", (int)this.ActualWidth, (int)this.ActualHeight);                
            }
        }

        protected void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AddressesWindow.Instance = null;
        }

        internal void ShowYourself()
        {
        }
    }
}
