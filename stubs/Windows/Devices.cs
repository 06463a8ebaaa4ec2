namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for this machine's devices: seeds the registry, where Windows keeps the devices,
    /// their drivers and the system information, from the data file when they are absent.
    /// </summary>
    public static class Devices
    {
        public static void Seed()
        {
        }
    }
}
