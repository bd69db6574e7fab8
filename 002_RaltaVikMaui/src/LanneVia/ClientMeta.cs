/*
 * Holds the customer's name, e-mail and phone, stored with each scan.
 */
namespace LanneVia
{
	public class ClientMeta
	{
		public string Name { get; set; }
		public string Email { get; set; }
		public string Phone { get; set; }
	}
}
