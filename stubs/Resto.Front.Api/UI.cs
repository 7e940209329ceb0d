// Stand-in of the till's plug-in API library (Resto.Front.Api): dialogs and the printer.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    /// <summary>Dialogs on the till's screen; a cancelled dialog answers null, -1 or false.</summary>
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableKeyboard, int maxLength, bool capitalize, bool isMultiline, bool enableCardSlider, bool enableBarcode);
        int ShowChooserPopup(string title, IList<string> items);
        string ShowKeyboard(string title, string initialText, bool enableKeyboard, int maxLength, bool capitalize, bool isPassword);
    }

    public interface IReceiptPrinter
    {
    }
}
