/*
 * Plain holder of a Wi-Fi network's SSID, password and IP address, with no behaviour.
 */
namespace HandHeldApp.Controls;

public class WifiEntry
{
    public string Ssid { get; set; }

    public string Password { get; set; }

    public string Ip { get; set; }
}
