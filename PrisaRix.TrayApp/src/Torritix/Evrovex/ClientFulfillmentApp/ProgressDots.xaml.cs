/*
 * Shows step progress as four dots. Setting ProgressVal (0 to 4) raises a change callback that
 * stops the pulse on every completed dot, makes those dots fully opaque and pulses the dot for the
 * current step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
namespace Torritix.Evrovex.ClientFulfillmentApp
{
   public partial class ProgressDots : UserControl
   {
	  #region ProgressVal
	  public static readonly DependencyProperty ProgressValProperty =
		 DependencyProperty.Register("ProgressVal", typeof(int),
			typeof(ProgressDots), new UIPropertyMetadata(0, OnProgressValChanged));
	  public int ProgressVal
	  {
		 get { return (int)GetValue(ProgressValProperty); }
		 set { SetValue(ProgressValProperty, value); }
	  }
	  private static void OnProgressValChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
	  {
		 ProgressDots c = source as ProgressDots;
		 int val = (int)e.NewValue;
		 c.SetProgressVal(val);
	  }
	  public void SetProgressVal(int val)
	  {
		 // One PulseDot storyboard is shared by all dots, so each case points it at a dot with
		 // SetTarget before stopping or starting it.
		 Storyboard pulseDot = FindResource("PulseDot") as Storyboard;
		 switch (val)
		 {
			case 0:
			   Storyboard.SetTarget(pulseDot, r1);
			   pulseDot.Begin();
			   break;
			case 1:
			   Storyboard.SetTarget(pulseDot, r1);
			   pulseDot.Stop();
			   // The opacity is set after the pulse is stopped, so a finished dot is shown fully
			   // opaque.
			   r1.Opacity = 1;
			   Storyboard.SetTarget(pulseDot, r2);
			   pulseDot.Begin();
			   break;
			// For example, a value of 2 stops the pulse on r1 and r2, leaves both at opacity 1 and
			// starts pulsing r3.
			case 2:
			   Storyboard.SetTarget(pulseDot, r1);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r2);
			   pulseDot.Stop();
			   r1.Opacity = 1;
			   r2.Opacity = 1;
			   Storyboard.SetTarget(pulseDot, r3);
			   pulseDot.Begin();
			   break;
			case 3:
			   Storyboard.SetTarget(pulseDot, r1);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r2);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r3);
			   pulseDot.Stop();
			   r1.Opacity = 1;
			   r2.Opacity = 1;
			   r3.Opacity = 1;
			   Storyboard.SetTarget(pulseDot, r4);
			   pulseDot.Begin();
			   break;
			// At 4 every dot is stopped and opaque, and no pulse starts. Values outside 0 to 4
			// match no case and change nothing.
			case 4:
			   Storyboard.SetTarget(pulseDot, r1);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r2);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r3);
			   pulseDot.Stop();
			   Storyboard.SetTarget(pulseDot, r4);
			   pulseDot.Stop();
			   r1.Opacity = 1;
			   r2.Opacity = 1;
			   r3.Opacity = 1;
			   r4.Opacity = 1;
			   break;
		 }
	  }
	  #endregion
	  public ProgressDots()
	  {
		 InitializeComponent();
	  }
	  private void UserControl_Loaded(object sender, RoutedEventArgs e)
	  {

	  }
   }
}
