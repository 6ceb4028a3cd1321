/*
 * Code-behind for the vegetation task control, which only loads its XAML; it also declares
 * ParamType, the kinds of parameter value.
 */
using System.Windows;
using System.Windows.Controls;

namespace AltaTro
{
	public enum ParamType
	{
		Text, Area, Length, Bool, Angle
	}

	/// <summary>
	/// Interaction logic for VegetationTaskControl.xaml
	/// </summary>
	public partial class VegetationTaskControl : UserControl
	{
		public VegetationTaskControl()
		{
			InitializeComponent();
		}
	}
}
