using System.Collections.Generic;
using System.Windows;

namespace IxteTix
{
    /// <summary>
    /// Base of the HMI popups: a window with the texts and buttons it was configured with.
    /// </summary>
    public class PopupSet : Window
    {
        public PopupSet(PopupConfigured popupConfigured)
        {
            POPUP_CONFIGURED = popupConfigured;
        }

        /// <summary>
        /// Closes the popup; sName is the control that asked for it.
        /// </summary>
        public void Close(string sName)
        {
            Close();
        }

        public PopupConfigured POPUP_CONFIGURED { get; set; }
    }

    /// <summary>
    /// Messages and buttons of one popup.
    /// </summary>
    public class PopupConfigured
    {
        public List<MessageScreen> LIST_MESSAGES { get; set; } = new List<MessageScreen>();
        public List<ButtonScreen> LIST_BUTTONS { get; set; } = new List<ButtonScreen>();
    }

    /// <summary>
    /// A text of a popup, shown in the control named by TYPE while CONDITION is empty or true.
    /// </summary>
    public class MessageScreen
    {
        public string CONDITION { get; set; } = "";
        public string TYPE { get; set; } = "";
        public TextScreen TEXT { get; set; }
    }

    /// <summary>
    /// The label of the button NAME, while CONDITION is empty or true.
    /// </summary>
    public class ButtonScreen
    {
        public string CONDITION { get; set; } = "";
        public string NAME { get; set; } = "";
        public TextScreen TEXT { get; set; }
    }

    /// <summary>
    /// A text ID, translated when shown.
    /// </summary>
    public class TextScreen
    {
        string m_sTextID = "";

        public TextScreen(string sTextID)
        {
            m_sTextID = sTextID;
        }

        public string GetTextTranslated()
        {
            return dataFunction.GetTextTranslated(m_sTextID);
        }
    }
}
