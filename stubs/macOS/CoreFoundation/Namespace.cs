// Stand-in for macOS's CoreFoundation namespace: the JobSender start names it in a using directive but
// calls nothing from it, so it only has to exist.
namespace CoreFoundation
{
	static class Namespace { }
}
