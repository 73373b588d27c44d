namespace GuiShared
{
    public static class DatabaseContextFactoryExtensions
    {
        /// <summary>
        /// A context over the device's database; the caller disposes it.
        /// </summary>
        public static DeviceDatabaseContext DatabaseContextFactory(this IDeviceInfoBase info)
        {
            return new DeviceDatabaseContext(info.DbConnectionString);
        }
    }
}
