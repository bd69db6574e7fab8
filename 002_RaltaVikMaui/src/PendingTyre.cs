// TEMPORARY: compile-only placeholders for the Tyre members that the ana branch adds in LanneVia/Tyre.cs
// (FatRaw, GetRender), so that API.cs compiles on the cloud branch. The lead drops this file at merge.
namespace LanneVia
{
	public partial class Tyre
	{
		public byte[] FatRaw() => Raw;

		public byte[] GetRender(bool remove = false) => Render;
	}
}
