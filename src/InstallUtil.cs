/*
 * Declares an empty public class with no members.
 */
namespace ProxyHelperManaged
{
	public class InstallUtil
	{
	}
}
