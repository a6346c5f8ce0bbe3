namespace Torritix.Evrovex.ClientFulfillmentApp.Resources
{
    /// <summary>
    /// ProgressDots.xaml.cs and WorkingIndicator.xaml.cs import this namespace but use nothing from it;
    /// this empty type only makes the namespace exist.
    /// </summary>
    internal static class ResourcesNamespace
    {
    }
}
