/*
 * Delegate for button events in update code, taking sender and plain EventArgs.
 */
using System;

namespace SollaTia.Update
{
    public delegate void ButtonEventHandler(object sender, EventArgs e);
}
