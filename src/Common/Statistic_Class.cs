/*
 * Holds five counters; no code here changes them.
 */
namespace Common
{
    public class Statistic_Class
    {
        public int Measured = 0;
        public int Printed = 0;
        public int Readed = 0;
        public int Rejected = 0;
        public int Deleted = 0;
    }
}
