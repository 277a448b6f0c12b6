/*
 * Empty window whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
	/// <summary>
	/// Interaction logic for PromptWindow.xaml
	/// </summary>
	public partial class PromptWindow : Window
	{
		public PromptWindow()
		{
			InitializeComponent();
		}
	}
}
