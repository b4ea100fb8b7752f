/*
 * Holds the database connection string as one settable configuration value.
 */
namespace WSM.Configuration
{
    public class DatabaseSettings
    {
        public string ConnectionString { get; set; }
    }
}
