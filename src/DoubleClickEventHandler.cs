/*
 * Standard sender-plus-EventArgs callback signature for double-click notifications.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public delegate void DoubleClickEventHandler(object sender, EventArgs e);
}
