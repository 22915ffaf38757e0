/*
 * Maps a nominal scale value npv, and in two methods a range number diap, to fixed integer limits
 * and step sizes through switch tables that keep no state. Any npv not listed falls to that
 * method's default branch. MAX_INTERVALS_1500 and MAX_INTERVALS_3000 add 9 to their INTERVALS
 * counterparts, so editing a base table also moves the matching maximum.
 */
namespace WLine_V1
{
    public class Metr
    {
        /// <summary>
        /// Минимальное значение шкалы
        /// </summary>
        /// <param name="npv">Номинальная шкала</param>
        public static int MIN_SCALE(int npv)
        {
            // 6000, 15000 and any unlisted npv all give 100, so only 3000, 30000 and 60000 differ
            // from the default.
            switch (npv)
            {
                case 3000:
                    return 50;
                case 6000:
                    return 100;
                case 15000:
                    return 100;
                case 30000:
                    return 200;
                case 60000:
                    return 400;
                default:
                    return 100;
            }
        }

        /// <summary>
        /// Each listed result is npv plus npv*9/3000: for example, 15000 gives 15000 + 45 = 15045.
        /// The default does not follow this rule and returns 3009 whatever npv is.
        /// </summary>
        public static int MAX_SCALE(int npv)
        {
            switch (npv)
            {
                case 3000:
                    return 3009;
                case 6000:
                    return 6018;
                case 15000:
                    return 15045;
                case 30000:
                    return 30090;
                case 60000:
                    return 60180;
                default:
                    return 3009;
            }
        }

        /// <summary>
        /// A larger diap gives a smaller step. For example, 30000 gives 2 for diap 3 or more, 5 for
        /// diap 2 and 10 for diap 1 or less. 3000 gives 1 for every diap.
        /// </summary>
        public static int DISCRETA(int npv, int diap)
        {
            switch (npv)
            {
                case 3000:
                    return 1;
                case 6000:
                    if (diap > 1)
                    {
                        return 1;
                    }

                    return 2;
                case 15000:
                    if (diap > 2)
                    {
                        return 1;
                    }

                    if (diap > 1)
                    {
                        return 2;
                    }

                    return 5;
                case 30000:
                    if (diap > 2)
                    {
                        return 2;
                    }

                    if (diap > 1)
                    {
                        return 5;
                    }

                    return 10;
                case 60000:
                    if (diap > 2)
                    {
                        return 5;
                    }

                    if (diap > 1)
                    {
                        return 10;
                    }

                    return 20;
                default:
                    return 2;
            }
        }

        public static int INTERVALS_1500(int npv)
        {
            switch (npv)
            {
                case 200000:
                    return 2000;
                case 10000:
                    return 2000;
                case 7500:
                    return 600;
                case 6000:
                case 15000:
                    return 1500;
                case 3000:
                    return 600;
                default:
                    return 1500;
            }
        }

        public static int MAX_INTERVALS_1500(int npv)
        {
            // The result is the base table value plus 9, e.g. npv 6000 gives 1500 + 9 = 1509.
            return INTERVALS_1500(npv) + 9;
        }

        public static int INTERVALS_3000(int npv)
        {
            switch (npv)
            {
                case 200000:
                    return 4000;
                case 10000:
                    return 5000;
                case 7500:
                    return 1500;
                case 6000:
                case 15000:
                    return 3000;
                case 3000:
                    return 3000;
                default:
                    return 3000;
            }
        }

        public static int MAX_INTERVALS_3000(int npv)
        {
            // Same +9 rule as the 1500 table, e.g. npv 10000 gives 5000 + 9 = 5009.
            return INTERVALS_3000(npv) + 9;
        }

        public static int INTERVALS_7500(int npv)
        {
            switch (npv)
            {
                case 200000:
                    return 10000;
                case 3000:
                case 6000:
                case 30000:
                case 60000:
                    return 6000;
                case 10000:
                    return 5000;
                case 7500:
                    return 3750;
                // The default label shares the 15000 branch, so an unlisted npv gets 7500.
                default:
                case 15000:
                    return 7500;
            }
        }

        public static int MAX_INTERVALS_7500(int npv, int diap)
        {
            // This check runs before the npv switch, so diap 3 or more returns 1009 for every npv.
            if (diap > 2)
            {
                return 1009;
            }

            switch (npv)
            {
                case 30000:
                case 60000:
                    return 209;
                // Unlisted values such as 3000 and 6000 take this shared branch and get 2501.
                default:
                case 7500:
                case 10000:
                case 15000:
                    return 2501;
            }
        }

        public static int INTERVALS_15000(int npv)
        {
            switch (npv)
            {
                case 200000:
                    return 20000;
                case 6000:
                case 60000:
                    return 12000;
                case 10000:
                    return 10000;
                case 7500:
                    return 7500;
                default:
                case 15000:
                    return 15000;
            }
        }

        public static int MAX_INTERVALS_15000(int npv)
        {
            switch (npv)
            {
                case 30000:
                case 60000:
                    return 409;
                // Only 30000 and 60000 get 409; every other npv, listed or not, gets 509.
                default:
                case 6000:
                case 7500:
                case 10000:
                case 15000:
                    return 509;
            }
        }
    }
}
