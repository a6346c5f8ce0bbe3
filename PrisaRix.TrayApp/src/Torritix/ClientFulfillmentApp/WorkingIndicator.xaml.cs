/*
 * Runs the Rotator storyboard from the control's resources only while the control is visible,
 * starting it when shown and stopping it when hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
namespace Torritix.ClientFulfillmentApp
{
   public partial class WorkingIndicator : UserControl
   {
	  public WorkingIndicator()
	  {
		 InitializeComponent();
		 IsVisibleChanged += new DependencyPropertyChangedEventHandler(WorkingIndicator_IsVisibleChanged);
	  }
	  void WorkingIndicator_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
	  {
		 Storyboard sb = (Storyboard)Resources["Rotator"];
		 if (!IsVisible)
			sb.Stop();
		 else
			sb.Begin();
	  }
   }
}
