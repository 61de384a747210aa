namespace JData.SqlLite
{
    /// <summary>
    /// Database settings kept in SqliteConfig.cfg. A relative DbFilePath is taken from the
    /// database folder.
    /// </summary>
    public class SqliteConfig : JBlazor.ConfigFile<SqliteConfig>
    {
        public string DbFilePath { get; set; } = "rentador.db";
    }
}
