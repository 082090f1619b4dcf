using System;

namespace SollaTia.Controls.MsgBoxEx
{
    /// <summary>
    /// Abstract, so only derived types can be created; all three fields stay unset until a caller
    /// assigns them.
    /// </summary>
    public abstract class MsgBoxExDelegate
    {
        /// <summary>
        /// Message to be displayed within the message box
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// More details for the message
        /// </summary>
        public string Details { get; set; }
        /// <summary>
        /// Date of the message
        /// </summary>
        public DateTime MessageDate { get; set; }
    }
}
