/*
 * Unwraps the value from an input dialog result by matching on its concrete result type. Any other
 * type, including a null result, falls through to default and returns null.
 */
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.DralaVan.Helpers {
    internal class KeyboardHelper {
        /// <summary>
        /// Accepts typed text, the full track of a swiped card, or a scanned barcode, so one popup
        /// can take any of the three inputs.
        /// </summary>
        public static string GetExtendedKeyboardPopupResult(IInputDialogResult inputResult) {
            switch (inputResult) {
                case StringInputDialogResult result:
                    return result.Result;
                case CardInputDialogResult cardResult:
                    return cardResult.FullCardTrack;
                case BarcodeInputDialogResult barcodeResult:
                    return barcodeResult.Barcode;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only typed text counts here; a card swipe or barcode result gives null.
        /// </summary>
        public static string GetKeyboardPopupResult(IInputDialogResult inputResult) {
            switch (inputResult) {
                case StringInputDialogResult result:
                    return result.Result;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null for non-number results, so callers must tell that apart from a typed 0.
        /// </summary>
        public static int? GetInputPopupResult(IInputDialogResult inputResult) {
            switch (inputResult) {
                case NumberInputDialogResult result:
                    return result.Number;
                default:
                    return null;
            }
        }
    }
}
