/*
 * Hold the figures of one weighing check: Check_Results is filled by Calculate and printed by
 * StoreResults, and Check_Angles carries the center and four corner readings that StoreAngle
 * prints.
 */
namespace Common
{
    using System.Collections.Generic;
    public class Check_Results
    {
        public int FullMeasureCount=0;
        public int FullErrors = 0;
        public double WeightAvg = 0;
        public double WeightDelta = 0;
        public double Sigma = 0;
        public double SigmsDelta = 0;
        public double SigmaSKO = 0;
        public string WeightForTest = "0";
        public string WeightForTestLat = "0";
        public List<string> dataResult = new List<string>();
    }
    public class Check_Angles
    {
        public double Weight = 0;
        public double WeightLat = 0;
        public double Angle_C=0;
        public double Angle_1=0;
        public double Angle_2=0;
        public double Angle_3=0;
        public double Angle_4=0;
    }
}
