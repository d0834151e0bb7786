/*
 * States a content item can have on one device, exchanged with the service as their numeric
 * values.
 */
namespace BraroNia.Network
{
	public enum ContentStatus
	{
		Uploaded = 1,
		Downloaded = 2,
		Removed = 3,
	}
}
