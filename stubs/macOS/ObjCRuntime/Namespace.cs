// Stand-in for macOS's ObjCRuntime namespace: the JobSender start names it in a using directive but
// calls nothing from it, so it only has to exist.
namespace ObjCRuntime
{
	static class Namespace { }
}
