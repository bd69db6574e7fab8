// TEMPORARY: lets the library compile until LanneVia/API.cs (which holds the real Credentials) compiles. The cloud branch deletes this file.
namespace LanneVia
{
	public class Credentials
	{
	}
}
