// Stands in for the hosting server's configuration file (atlas.xml): the one setting the module reads.
namespace CALBEREL.Atlas.Config
{
    public static class ATConfigFile
    {
        /// <summary>Seconds a database migration may run; the module prints it and suggests doubling it.</summary>
        public static int DatabaseMigrationSQLTimeOut { get; set; } = 300;
    }
}
