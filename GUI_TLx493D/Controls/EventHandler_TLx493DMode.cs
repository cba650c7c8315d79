/*
 * Declares a handler signature that receives the sender and a TLx493DModeChangedEvent.
 */
using System.Windows;
using System.Windows.Controls;
using static RALVEREL.Sensor.TLx493D;

namespace GUI_TLx493D.Controls
{
    public delegate void EventHandler_TLx493DMode(object sender, TLx493DModeChangedEvent e);
}
