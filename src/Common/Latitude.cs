namespace Common
{
    /// <summary>
    /// Поправка на широту: ускорение свободного падения по международной формуле (1967).
    /// </summary>
    public static class Latitude
    {
        public static double GetGravity(double latitude)
        {
            double phi = latitude * Math.PI / 180.0;
            double s1 = Math.Sin(phi), s2 = Math.Sin(2 * phi);
            return 9.780318 * (1 + 0.0053024 * s1 * s1 - 0.0000059 * s2 * s2);
        }

        /// <summary>
        /// Масса, которую нужно задать при юстировке на широте latCalibrate, чтобы весы показывали
        /// верно на широте latUser.
        /// </summary>
        public static double GetLatWeight(double weight, int latCalibrate, int latUser)
        {
            return weight * GetGravity(latCalibrate) / GetGravity(latUser);
        }
    }
}
