/*
 * Lets a job be started without an argument: its Start hides the base one and passes null.
 */
using Common;

namespace GUILib
{
	public abstract class ThreadWorker : ManagableThreadJob
	{
		public new void Start()
		{
			base.Start(null);
		}
	}
}
