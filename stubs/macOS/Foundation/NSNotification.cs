// Stand-in for macOS Foundation's NSNotification: one posted notification (name, sender object, user info).
namespace Foundation
{
	public class NSNotification : NSObject
	{
		internal NSNotification(string name, string obj, NSDictionary userInfo)
		{
			Name = name;
			Object = obj;
			UserInfo = userInfo;
		}

		public string Name { get; private set; }

		public string Object { get; private set; }

		public NSDictionary UserInfo { get; private set; }
	}
}
