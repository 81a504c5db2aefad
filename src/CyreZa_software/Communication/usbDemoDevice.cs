/*
 * Generic HID communication for one vendor ID and product ID, adding nothing of its own.
 */
using System;

public class usbDemoDevice : usbGenericHidCommunication
{
    public usbDemoDevice(int vid, int pid) : base(vid, pid)
    {
    }
}
