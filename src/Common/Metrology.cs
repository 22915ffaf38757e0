/*
 * Holds a fixed in-memory table of weighing tolerances. Each MetrologyScale pairs an Npv value, a
 * Diap value and a verification type with an ordered list of MetrologyGate weight bands, and each
 * band carries five tolerance values. Nothing is computed at run time. Current is built once by
 * the static initializer and the same instance is handed to every reader. No lookup happens here:
 * a reader matches a scale on its three keys and then picks the gate whose WeightFrom to WeightTo
 * band holds the weight.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Each combination of Npv, Diap and VerificationType occurs in exactly one entry of Current,
    /// so a match on all three keys selects a single scale.
    /// </summary>
    public sealed class MetrologyScale
    {
        /// <summary>
        /// The table uses the values 3, 6, 15, 30 and 60. Npv 3 appears only with Diap 1.
        /// </summary>
        public int Npv { get; init; }
        /// <summary>
        /// Only 1 and 2 occur. A Diap of 2 selects the finer band split listed in Current.
        /// </summary>
        public int Diap { get; init; }
        /// <summary>
        /// No entry of Current overrides this default, so every scale in the table carries the same
        /// ScaleType text.
        /// </summary>
        public string ScaleType { get; init; } = "ЧВ-02";
        /// <summary>
        /// Each Npv and Diap pair appears once as Primary and once as Secondary. For the same
        /// weight the Secondary gate holds larger values: for example, Gate_Delta is 6.0 against
        /// 4.0 for 0–500 under Npv 3, Diap 1.
        /// </summary>
        public MetrologyVerificationType VerificationType { get; init; }
        /// <summary>
        /// The default is an empty array rather than null, so a scale created without gates can be
        /// enumerated without a null check and simply matches no weight.
        /// </summary>
        public IReadOnlyList<MetrologyGate> Gates { get; init; } = Array.Empty<MetrologyGate>();

        /// <summary>
        /// The table has eighteen scales. Diap 1 scales use three bands (0–500, 501–2000, 2001 up).
        /// Diap 2 scales use five bands (0–250, 251–1000, 1001–1500, 1501–2000, 2001 up), except
        /// Npv 15, which uses six bands starting 0–200, 201–800, 801–1200. In the Npv 15, Diap 2
        /// scales the 1201–1500 and 1501–2000 bands carry identical values.
        /// </summary>
        public static IReadOnlyList<MetrologyScale> Current { get; } = new[]
        {
            new MetrologyScale
            {
                // Worked case: a weight of 750 under Npv 3, Diap 1, Primary falls in 501–2000 and
                // gets Gate_e 1.5, Gate_Max 4.5, Gate_Delta 8.0, Gate_DeltaMax 16.0 and
                // Gate_DeltaSko 6.0. The Secondary entry below gives 2.5, 6.75, 12.0, 24.0 and 9.0
                // for the same weight.
                Npv = 3,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 1.0, 3.0, 4.0, 8.0, 3.0),
                    new MetrologyGate(501, 2000, 1.5, 4.5, 8.0, 16.0, 6.0),
                    new MetrologyGate(2001, int.MaxValue, 2.0, 6.0, 16.0, 32.0, 12.0)
                }
            },
            new MetrologyScale
            {
                Npv = 3,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 1.5, 4.5, 6.0, 12.0, 4.5),
                    new MetrologyGate(501, 2000, 2.5, 6.75, 12.0, 24.0, 9.0),
                    new MetrologyGate(2001, int.MaxValue, 3.5, 9.0, 24.0, 48.0, 18.0)
                }
            },
            new MetrologyScale
            {
                Npv = 6,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 2.0, 6.0, 8.0, 16.0, 6.0),
                    new MetrologyGate(501, 2000, 3.0, 9.0, 16.0, 32.0, 12.0),
                    new MetrologyGate(2001, int.MaxValue, 4.0, 12.0, 32.0, 64.0, 24.0)
                }
            },
            new MetrologyScale
            {
                Npv = 6,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 3.0, 9.0, 12.0, 24.0, 9.0),
                    new MetrologyGate(501, 2000, 5.0, 13.5, 24.0, 48.0, 18.0),
                    new MetrologyGate(2001, int.MaxValue, 7.0, 18.0, 48.0, 96.0, 36.0)
                }
            },
            new MetrologyScale
            {
                Npv = 6,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 1.0, 3.0, 4.0, 8.0, 3.0),
                    new MetrologyGate(251, 1000, 1.5, 4.5, 8.0, 16.0, 6.0),
                    new MetrologyGate(1001, 1500, 2.0, 6.0, 16.0, 32.0, 12.0),
                    new MetrologyGate(1501, 2000, 3.0, 9.0, 16.0, 32.0, 12.0),
                    new MetrologyGate(2001, int.MaxValue, 4.0, 12.0, 32.0, 64.0, 24.0)
                }
            },
            new MetrologyScale
            {
                Npv = 6,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 1.5, 4.5, 6.0, 12.0, 4.5),
                    new MetrologyGate(251, 1000, 2.5, 6.75, 12.0, 24.0, 9.0),
                    new MetrologyGate(1001, 1500, 3.5, 9.0, 24.0, 48.0, 18.0),
                    new MetrologyGate(1501, 2000, 5.0, 13.5, 24.0, 48.0, 18.0),
                    new MetrologyGate(2001, int.MaxValue, 7.0, 18.0, 48.0, 96.0, 36.0)
                }
            },
            new MetrologyScale
            {
                Npv = 15,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 5.0, 15.0, 20.0, 40.0, 15.0),
                    new MetrologyGate(501, 2000, 7.5, 22.5, 40.0, 80.0, 30.0),
                    new MetrologyGate(2001, int.MaxValue, 10.0, 30.0, 80.0, 160.0, 60.0)
                }
            },
            new MetrologyScale
            {
                Npv = 15,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 7.5, 22.5, 30.0, 60.0, 22.5),
                    new MetrologyGate(501, 2000, 12.5, 33.75, 60.0, 120.0, 45.0),
                    new MetrologyGate(2001, int.MaxValue, 17.5, 45.0, 120.0, 240.0, 90.0)
                }
            },
            new MetrologyScale
            {
                Npv = 15,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 200, 2.0, 6.0, 8.0, 16.0, 6.0),
                    new MetrologyGate(201, 800, 3.0, 9.0, 16.0, 32.0, 12.0),
                    new MetrologyGate(801, 1200, 4.0, 12.0, 32.0, 64.0, 24.0),
                    new MetrologyGate(1201, 1500, 7.5, 22.5, 40.0, 80.0, 30.0),
                    new MetrologyGate(1501, 2000, 7.5, 22.5, 40.0, 80.0, 30.0),
                    new MetrologyGate(2001, int.MaxValue, 10.0, 30.0, 80.0, 160.0, 60.0)
                }
            },
            new MetrologyScale
            {
                Npv = 15,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 200, 3.0, 9.0, 12.0, 24.0, 9.0),
                    new MetrologyGate(201, 800, 5.0, 13.5, 24.0, 48.0, 18.0),
                    new MetrologyGate(801, 1200, 7.0, 18.0, 48.0, 96.0, 36.0),
                    new MetrologyGate(1201, 1500, 12.5, 33.75, 60.0, 120.0, 45.0),
                    new MetrologyGate(1501, 2000, 12.5, 33.75, 60.0, 120.0, 45.0),
                    new MetrologyGate(2001, int.MaxValue, 17.5, 45.0, 120.0, 240.0, 90.0)
                }
            },
            new MetrologyScale
            {
                Npv = 30,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 10.0, 30.0, 40.0, 80.0, 30.0),
                    new MetrologyGate(501, 2000, 15.0, 45.0, 80.0, 160.0, 60.0),
                    new MetrologyGate(2001, int.MaxValue, 20.0, 60.0, 160.0, 320.0, 120.0)
                }
            },
            new MetrologyScale
            {
                Npv = 30,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 15.0, 45.0, 60.0, 120.0, 45.0),
                    new MetrologyGate(501, 2000, 25.0, 67.5, 120.0, 240.0, 90.0),
                    new MetrologyGate(2001, int.MaxValue, 35.0, 90.0, 240.0, 480.0, 180.0)
                }
            },
            new MetrologyScale
            {
                Npv = 30,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 5.0, 15.0, 20.0, 40.0, 15.0),
                    new MetrologyGate(251, 1000, 7.5, 22.5, 40.0, 80.0, 30.0),
                    new MetrologyGate(1001, 1500, 10.0, 30.0, 80.0, 160.0, 60.0),
                    new MetrologyGate(1501, 2000, 15.0, 45.0, 80.0, 160.0, 60.0),
                    new MetrologyGate(2001, int.MaxValue, 20.0, 60.0, 160.0, 320.0, 120.0)
                }
            },
            new MetrologyScale
            {
                Npv = 30,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 7.5, 22.5, 30.0, 60.0, 22.5),
                    new MetrologyGate(251, 1000, 12.5, 33.75, 60.0, 120.0, 45.0),
                    new MetrologyGate(1001, 1500, 17.5, 45.0, 120.0, 240.0, 90.0),
                    new MetrologyGate(1501, 2000, 25.0, 67.5, 120.0, 240.0, 90.0),
                    new MetrologyGate(2001, int.MaxValue, 35.0, 90.0, 240.0, 480.0, 180.0)
                }
            },
            new MetrologyScale
            {
                Npv = 60,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 20.0, 60.0, 80.0, 160.0, 60.0),
                    new MetrologyGate(501, 2000, 30.0, 90.0, 160.0, 320.0, 120.0),
                    new MetrologyGate(2001, int.MaxValue, 40.0, 120.0, 320.0, 640.0, 240.0)
                }
            },
            new MetrologyScale
            {
                Npv = 60,
                Diap = 1,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 500, 30.0, 90.0, 120.0, 240.0, 90.0),
                    new MetrologyGate(501, 2000, 50.0, 135.0, 240.0, 480.0, 180.0),
                    new MetrologyGate(2001, int.MaxValue, 70.0, 180.0, 480.0, 960.0, 360.0)
                }
            },
            new MetrologyScale
            {
                Npv = 60,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Primary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 10.0, 30.0, 40.0, 80.0, 30.0),
                    new MetrologyGate(251, 1000, 15.0, 45.0, 80.0, 160.0, 60.0),
                    new MetrologyGate(1001, 1500, 20.0, 60.0, 160.0, 320.0, 120.0),
                    new MetrologyGate(1501, 2000, 30.0, 90.0, 160.0, 320.0, 120.0),
                    new MetrologyGate(2001, int.MaxValue, 40.0, 120.0, 320.0, 640.0, 240.0)
                }
            },
            new MetrologyScale
            {
                Npv = 60,
                Diap = 2,
                VerificationType = MetrologyVerificationType.Secondary,
                Gates = new[]
                {
                    new MetrologyGate(0, 250, 15.0, 45.0, 60.0, 120.0, 45.0),
                    new MetrologyGate(251, 1000, 25.0, 67.5, 120.0, 240.0, 90.0),
                    new MetrologyGate(1001, 1500, 35.0, 90.0, 240.0, 480.0, 180.0),
                    new MetrologyGate(1501, 2000, 50.0, 135.0, 240.0, 480.0, 180.0),
                    new MetrologyGate(2001, int.MaxValue, 70.0, 180.0, 480.0, 960.0, 360.0)
                }
            }
        };
    }

    /// <summary>
    /// One weight band with its five tolerance values. It holds data only; callers compare a weight
    /// against WeightFrom and WeightTo themselves.
    /// </summary>
    public sealed class MetrologyGate
    {
        /// <summary>
        /// Arguments run in the same order as the table rows: WeightFrom, WeightTo, then Gate_e,
        /// Gate_Max, Gate_Delta, Gate_DeltaMax, Gate_DeltaSko. The five doubles share one type, so
        /// a swapped argument still compiles.
        /// </summary>
        public MetrologyGate(
            int weightFrom,
            int weightTo,
            double gateE,
            double gateMax,
            double gateDelta,
            double gateDeltaMax,
            double gateDeltaSko)
        {
            // Values are stored as given. The constructor does not check that weightFrom is at
            // most weightTo or that the doubles are positive.
            WeightFrom = weightFrom;
            WeightTo = weightTo;
            Gate_e = gateE;
            Gate_Max = gateMax;
            Gate_Delta = gateDelta;
            Gate_DeltaMax = gateDeltaMax;
            Gate_DeltaSko = gateDeltaSko;
        }

        /// <summary>
        /// In the table, each band's WeightFrom is one above the previous band's WeightTo, for
        /// example 500 then 501. Treating both bounds as inclusive therefore gives each integer
        /// weight exactly one band.
        /// </summary>
        public int WeightFrom { get; init; }
        /// <summary>
        /// The top band of each scale ends at int.MaxValue, so a test with &lt;= against this bound
        /// covers any int weight above the last listed break.
        /// </summary>
        public int WeightTo { get; init; }
        /// <summary>
        /// Within each scale of Current, Gate_e never decreases from one band to the next, for
        /// example 2.0, 3.0, 4.0, 7.5, 7.5, 10.0 for Npv 15, Diap 2, Primary.
        /// </summary>
        public double Gate_e { get; init; }
        /// <summary>
        /// In every Primary gate this is three times Gate_e (1.0 gives 3.0). That ratio does not
        /// hold in every Secondary gate, where 2.5 pairs with 6.75.
        /// </summary>
        public double Gate_Max { get; init; }
        public double Gate_Delta { get; init; }
        /// <summary>
        /// In every gate of Current this is twice Gate_Delta, for example 32.0 for a Gate_Delta of
        /// 16.0.
        /// </summary>
        public double Gate_DeltaMax { get; init; }
        /// <summary>
        /// In every gate of Current this is three quarters of Gate_Delta, for example 12.0 for a
        /// Gate_Delta of 16.0. A changed Gate_Delta that keeps this pattern needs this value and
        /// Gate_DeltaMax changed with it.
        /// </summary>
        public double Gate_DeltaSko { get; init; }
    }
}
