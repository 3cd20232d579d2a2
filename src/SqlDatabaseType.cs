/// <summary>
/// Identifies each database kind; AccessDatabases uses the daily values, cast to int, as dictionary
/// keys.
/// </summary>
public enum SqlDatabaseType : int
{
    Unknown = 0,
    DB_SOLNOVAN_DATA = 1,
    DB_SOLNOVAN_ACCUME = 2,
    DB_SOLNOVAN_AUDIT = 4,
    DB_SOLNOVAN_LOGGING = 6,
    DB_DAILY_LOGS = 9998877,
    DB_DAILY_AUDIT = 9998878,
    DB_DAILY_ACCUME = 9998879,
}
