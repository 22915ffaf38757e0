/*
 * Maps the selected production order's scale, local printer and camera flags to a checkweigher
 * strategy, and reports which hardware that strategy needs. TryResolve rejects a missing order or
 * product and two unsupported flag combinations with a message. Otherwise it picks one of five
 * strategies and returns them in an immutable resolution object.
 */
using Common;

namespace Devices
{
    /// <summary>
    /// Immutable result of TryResolve: the chosen strategy plus the hardware requirements derived
    /// from it.
    /// </summary>
    internal sealed class CheckweigherStrategyResolution
    {
        public CheckweigherStrategyResolution(CheckweigherStrategy strategy, bool requiresMainPrinter, bool requiresRealCamera)
        {
            Strategy = strategy;
            RequiresMainPrinter = requiresMainPrinter;
            RequiresRealCamera = requiresRealCamera;
        }

        public CheckweigherStrategy Strategy { get; }
        public bool RequiresMainPrinter { get; }
        public bool RequiresRealCamera { get; }
    }

    internal static class CheckweigherStrategyResolver
    {
        public static bool TryResolve(ProductionOrderInfo selectedProduction, out CheckweigherStrategyResolution resolution, out string errorMessage)
        {
            resolution = null;
            errorMessage = string.Empty;

            if (selectedProduction == null || selectedProduction.order == null || selectedProduction.production == null)
            {
                errorMessage = "Не удалось определить режим: не выбрано задание или товар.";
                return false;
            }

            // The flags are integers, and only positive values count as enabled.
            bool useScale = selectedProduction.order.isUseScale > 0;
            bool usePrinter = selectedProduction.order.isUsePrinterLocal > 0;
            bool useCamera = selectedProduction.order.isUseCamera > 0;

            // Printing without the scale is rejected up front, so the no-scale branch below only
            // has to look at the camera flag.
            if (!useScale && usePrinter)
            {
                errorMessage = "Режим без весов с печатью запрещен.";
                return false;
            }

            CheckweigherStrategy strategy;
            // With the scale on: printer and camera give StaticCameraPrinter, printer alone gives
            // Applicator, camera alone gives ScanWithInspector, and neither gives RejectOnly. For
            // example, isUseScale=1, isUsePrinterLocal=0, isUseCamera=1 resolves to
            // ScanWithInspector.
            if (useScale)
            {
                if (usePrinter)
                {
                    strategy = useCamera ? CheckweigherStrategy.StaticCameraPrinter : CheckweigherStrategy.Applicator;
                }
                else
                {
                    strategy = useCamera ? CheckweigherStrategy.ScanWithInspector : CheckweigherStrategy.RejectOnly;
                }
            }
            else
            {
                if (!useCamera)
                {
                    errorMessage = "Режим без весов без камеры не поддерживается.";
                    return false;
                }
                strategy = CheckweigherStrategy.ScanOnly;
            }

            // Requirements follow the strategy: both printer strategies need the main printer, and
            // exactly the camera-based ones need a real camera, so RejectOnly needs neither.
            bool requiresMainPrinter = strategy == CheckweigherStrategy.StaticCameraPrinter || strategy == CheckweigherStrategy.Applicator;
            bool requiresRealCamera = strategy == CheckweigherStrategy.StaticCameraPrinter || strategy == CheckweigherStrategy.ScanWithInspector || strategy == CheckweigherStrategy.ScanOnly;
            resolution = new CheckweigherStrategyResolution(strategy, requiresMainPrinter, requiresRealCamera);
            return true;
        }
    }
}
