/*
 * Keeps the scale's port, protocol, plate geometry, timing and filter settings, and converts them
 * to and from JSON with System.Text.Json.
 */
using System;
using System.Text.Json;

namespace Common;

public class ScaleParam_Class: ICloneable
{
    /// <summary>
    /// As a const it is not a property, so the JSON form never carries it.
    /// </summary>
    public const int FREQUENCY = 320;
    public string ScaleComPort { get; set; }
    public int ScaleProtokol { get; set; }
    public int StaticMeasureTime { get; set; }
    public int PlateLen { get; set; }
    public int PhotoRightLength { get; set; }
    public int PhotoLeftLength { get; set; }
    public int GoogsLen { get; set; }
    public int TimeOnPlate { get; set; }

    public int Pmax { get; set; }
    public int PMin { get; set; }
    public int Points { get; set; }
    public int TypeFilter { get; set; }
    public int TailMeasureTime { get; set; }
    public double dCorrect { get; set; }
    public bool isCheckCalibrate { get; set; }
    public int Diap { get; set; }
    public ScaleParam_Class()
    {
        ScaleComPort = "COM1";
        StaticMeasureTime = 0;
        PlateLen = 40;
        PhotoRightLength = 30;
        PhotoLeftLength = 0;
        GoogsLen = 7;
        TimeOnPlate = 1000;
        Pmax = 0;
        PMin = 50;
        Points = 2;
        TypeFilter = 0;
        TailMeasureTime = 0;
        dCorrect = 0;
        isCheckCalibrate = false;
        Diap = 1;
    }
    public object Clone()
    {
        return this.MemberwiseClone();
    }
    public ScaleParam_Class Copy()
    {
        return (ScaleParam_Class)Clone();
    }
    public static string getJsonString(ScaleParam_Class sc)
    {
        return JsonSerializer.Serialize<ScaleParam_Class>(sc);
    }
    /// <summary>
    /// Properties missing from the JSON keep the constructor's defaults, since the parameterless
    /// constructor runs first. The text "null" gives null. Malformed input writes the exception and
    /// up to two inner messages to the console, then returns null.
    /// </summary>
    public static ScaleParam_Class? getFromJsonString(string sdata)
    {
        try
        {
            return JsonSerializer.Deserialize<ScaleParam_Class>(sdata);
        }catch (Exception ex)
        {
            Console.WriteLine("Catch: "+ex.Message);
            if (ex.InnerException != null)
            {
                Console.WriteLine("Catch2: " + ex.InnerException.Message);
                if (ex.InnerException.InnerException != null)
                {
                    Console.WriteLine("Catch3: " + ex.InnerException.InnerException.Message);
                }
            }
            return null;
        }
    }
}
