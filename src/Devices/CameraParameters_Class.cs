namespace Devices
{
  public class CameraParameters_Class
  {
    public int FocusStep=10;        // Шаг фокусирования камеры
    public int MaxFrequency=5;      // Максимальная частота обработки данных с камеры
    public bool isQRCode=true;         // Вкл./Выкл. Считывание QR_кода
    public bool isEAN128=false;        // Вкл./Выкл. Считывание EAN128 кода
    public bool isDMatrix=true;        // Вкл./Выкл. Считывание DMatrix кода
    public bool isEAN13=false;         // Вкл./Выкл. Считывание EAN13 кода
    /// <summary>
    /// Compare this millisecond timeout with MaxFrequency: at 5 per second each cycle has 200 ms.
    /// </summary>
    public int CamTimeout=100;        // Таймаут Считывания кода в Millisecond
    public int ExposureTime=800;    // Таймаут Выдержки камеры
    /// <summary>
    /// Gain has no initializer, so it starts at 0.
    /// </summary>
    public float Gain;
    public int FocusStepMin = 0;
    public int FocusStepMax = 0;
    public int FocusStepInc = 1;
    public bool FocusStepHasLimits = false;
  }
}
