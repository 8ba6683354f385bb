/*
 * Event arguments carrying an event name and value, both fixed at construction and read through
 * Event and Value, plus a settable Message.
 */
using System;

namespace IconCtrl
{
    /// <summary>
    /// HYSYS Icon 편집기
    /// </summary>
    public class IconEditorEventArgs : EventArgs
    {
        #region Data
        private string m_EventName;
        private string m_EventValue;
        #endregion

        #region Interface
        public IconEditorEventArgs(string EventName, string EventValue) { m_EventName = EventName; m_EventValue = EventValue; }
        public string Event { get { return m_EventName; } }
        public string Value { get { return m_EventValue; } }
        /// <summary>
        /// Message stays null until assigned.
        /// </summary>
        public string Message { get; set; }
        #endregion
    }
}
