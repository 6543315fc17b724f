/*
 * Lists the database kinds as enum values.
 */
namespace TorveLix.Core.Const
{
    public enum DbCurrentType
    {
        MySql,
        PgSql,
        MsSql,
        Oracle
    }
}
