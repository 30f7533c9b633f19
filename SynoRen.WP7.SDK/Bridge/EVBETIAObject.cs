/*
 * Empty base class from which the bridge handler classes MMInterstitial and MMNotification derive.
 */
using System.Windows;
using SynoRen.WP7.SDK.Bridge;
using Microsoft.Phone.Controls;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using System.Device.Location;

namespace SynoRen.WP7.SDK.Bridge
{
    class EVBETIAObject
    {
    }
}
