/*
 * Plain data holder whose public fields all start at zero or an empty string.
 */
namespace Common
{
    public class ShildsInfo
    {
        public int ID = 0;

        public string Name = "";

        public int Width = 0;

        public int Height = 0;

        public int isUse = 0;
    }
}
