/*
 * Three enums naming result selections, SQL engine kinds and asynchronous write targets, each
 * member with an explicit number.
 */
namespace DB_SQL
{
    public enum ResultDataSelect
    {
        LineOrderSumm = 0,
        LineOrderCount = 1
    }

    public enum SqlTypes
    {
        /// <summary>
        /// None is zero, so it is the default for an unset SqlTypes value.
        /// </summary>
        None = 0,
        MSSQL = 1,
        MySQL = 2,
        SQLite = 3,
        PgSQL = 4,
        Unknown = 5
    }

    public enum WriteAsyncTarget
    {
        NoAct = 0,
        Result = 1,
        Reject = 2,
        Boxes = 3,
        Pallettes = 4,
        Orders = 5,
        QSCodes = 6,
        BoxCodes = 7,
    }

}
