/*
 * Declares the touch callback signature, which passes the controller and an EventArgs subclass
 * with no members.
 */
using System;

namespace MideVioronics.TinyCLR.Drivers.Silead.GSL1680 {
    public delegate void TouchEventHandler(GSL1680Controller sender, TouchEventArgs e);

    public class TouchEventArgs : EventArgs {
    }
}
