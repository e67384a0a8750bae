/*
 * Declares the callback type that hands subscribers the raw received bytes.
 */
using System;
namespace ValleZa.Communication
{
	public delegate void DataReceivedEventHandler(object sender, EventArgs e, byte[] data);
}
