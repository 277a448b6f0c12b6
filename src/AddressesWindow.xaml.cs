/*
 * Hosts the address book control in a tool window that remembers its size. At construction each
 * stored dimension is applied only if it lies between 1 and 4999, and every resize after loading
 * writes the size back. The static Instance points at the open window and is cleared when the
 * window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SylaTra
{
    /// <summary>
    /// Interaction logic for AddressesWindow.xaml
    /// </summary>
    public partial class AddressesWindow : Window
    {
        internal static AddressesWindow? Instance;

        public AddressesWindow()
        {
            InitializeComponent();
            Instance = this;
            WindowStyle = WindowStyle.ToolWindow;
            this.Icon = new BitmapImage(new Uri("pack://application:,,,/images/address.color.png"));
            int w, h;
            RegistrySettings.GetSize("addrwin", out w, out h);
            if (w > 0 && w < 5000)
                Width = w;
            if (h > 0 && h < 5000)
                Height = h;
        }

        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing only after Loaded keeps the sizing done during the first layout from
            // overwriting the stored size.
            this.SizeChanged += WindowSizeChanged;
        }

        protected void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.ActualWidth > 0)
                RegistrySettings.SaveSize("addrwin", (int)this.ActualWidth, (int)this.ActualHeight);

        }

        protected void WindowClosing(object sender, CancelEventArgs e)
        {
            Instance = null;
        }

    }
}
