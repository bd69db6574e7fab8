namespace RaltaVik.HandHeld;

// A handheld found by TcpDeviceCommunication.Discover: the name it announces and the address it sent from.
public class Scanner
{
    public string Name { get; set; }
    public string IP { get; set; }
}
