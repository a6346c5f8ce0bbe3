namespace PrisaRix.WindowsService.Drivers.Models
{
    /// <summary>
    /// ProductDrivers.cs imports this namespace; the driver models themselves are in PrisaRix.Core.Drivers.Models.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
