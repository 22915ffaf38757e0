/*
 * Computes tolerance limits (gates) for a weighing check from a code npv, a weight w and a range
 * mode diap. GetDeltas first picks a division divE for the code. In two-range mode it may map the
 * weight into a lower code, then one of three weight bands (up to 500, up to 2000, above) scales
 * the five gate values.
 */
namespace Common;

class Gate_Class
{
    public double Gate_e;
    public double Gate_Max;
    public double Gate_Delta;
    public double Gate_DeltaMax;
    public double Gate_DeltaSko;


    public static Gate_Class GetDeltas(int npv, int w, int diap, bool isFirst)
    {
        double divE = 1;
        int realWeight = w;
        int OldNpv = npv;
        // Codes other than 3, 6, 15, 30 and 60 keep divE at 1 and no rescaling. With diap 1 the
        // higher division always applies; otherwise a weight at or under the threshold takes the
        // lower division and the next lower code.
        switch (npv)
        {
            case 3:
                divE = 1;
                break;
            case 6:
                if (diap == 1)
                {
                    divE = 2;
                }
                else
                {
                    divE = (realWeight > 1500) ? 2 : 1;
                    if (realWeight <= 1500)
                    {
                        OldNpv = 3;
                    }
                }
                break;
            case 15:
                if (diap == 1)
                {
                    divE = 5;
                }
                else
                {
                    // Here the division and the range both switch at 1200 (6 of 15 kg).
                    divE = (realWeight > 1200) ? 5 : 2;
                    if (realWeight <= 1200)
                    {
                        OldNpv = 6;
                    }
                }
                break;
            case 30:
                if (diap == 1)
                {
                    divE = 10;
                }
                else
                {
                    divE = (realWeight > 1500) ? 10 : 5;
                    if (realWeight <= 1500)
                    {
                        OldNpv = 15;
                    }
                }
                break;
            case 60:
                if (diap == 1)
                {
                    divE = 20;
                }
                else
                {
                    divE = (realWeight > 1500) ? 20 : 10; 
                    if (realWeight <= 1500)
                    {
                        OldNpv = 30;
                    }
                }
                break;
        }
        if (OldNpv != npv)        
        {
            // Integer arithmetic rescales the weight against the lower code. For example, npv 6,
            // diap 2 and w 1000 give divE 1, OldNpv 3 and realWeight 1000*6/3 = 2000. That falls
            // in the middle band: Gate_e 1.5, Gate_Max 4.5, Gate_Delta 8, Gate_DeltaMax 16 and
            // Gate_DeltaSko 6.
            realWeight=w*npv/OldNpv;
        }
        Gate_Class _gate= new Gate_Class();
        if (realWeight <= 500)
        {
            _gate.Gate_e = divE;
            _gate.Gate_Max = divE * 3;
            _gate.Gate_Delta = divE * 4;
            _gate.Gate_DeltaMax = divE * 8;
            _gate.Gate_DeltaSko = divE * 3;
        }
        else if (realWeight <= 2000)
        {
            _gate.Gate_e = divE * 1.5;
            _gate.Gate_Max = divE * 3 * 1.5;
            _gate.Gate_Delta = divE * 4 * 2;
            _gate.Gate_DeltaMax = divE * 8 * 2;
            _gate.Gate_DeltaSko = divE * 3 * 2;
        }
        else
        {
            _gate.Gate_e = divE * 2;
            _gate.Gate_Max = divE * 3 * 2;
            _gate.Gate_Delta = divE * 4 * 4;
            _gate.Gate_DeltaMax = divE * 8 * 4;
            _gate.Gate_DeltaSko = divE * 3 * 4;
        }
        return _gate;
    }
}
