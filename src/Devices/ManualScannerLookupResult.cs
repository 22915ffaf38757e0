using System.Collections.Generic;
using Collate;
using Common;
using DB_SQL;

namespace Devices
{
    /// <summary>
    /// Описывает итог разбора бара из списка сканирования.
    /// </summary>
    public class ManualScannerLookupResult
    {
        /// <summary>
        /// Результат обработки введенного бар-кода
        /// </summary>
        public ManualScannerLookupState State = ManualScannerLookupState.BarCodeNotFound;
        
        /// <summary>
        /// Идентификатор cripto-кода, если код был найден
        /// </summary>
        public long CriptoCodeID;       
        
        /// <summary>
        /// Считанный результат, если код был найден
        /// </summary>
        public Results Result;          
        
        /// <summary>
        /// Набор GS1, отобранный по времени чтения и цифровой подписи.
        /// </summary>
        public List<GS1_Content> GS1Result;

        /// <summary>
        /// Отборный GS1 считан из матрицы, отсутствующей в cripto-стеке.
        /// </summary>
        public bool IsDMatrixFallback;
    }
}
