namespace PrisaRix.Core {
    /// <summary>
    /// The user-side process the service acts for: the UI app that last connected to the service.
    /// </summary>
    public static class Impersonator {
        public static uint ProcessId { get; set; }
    }
}
