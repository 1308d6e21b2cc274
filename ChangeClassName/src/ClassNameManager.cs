using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace ChangeClassName
{
	public partial class ClassNameManager : IDisposable
	{
		private void ReleaseManaged()
		{
		}

		// Unmanaged release, run by Dispose() and by the finalizer: the class holds no unmanaged resource, so there is nothing more to free.
		private void ReleaseUnmanaged()
		{
		}

		~ClassNameManager()
		{
			Dispose(false);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.ReleaseManaged();
			}
			// Dispose suppresses finalization, so the unmanaged release runs on both paths.
			this.ReleaseUnmanaged();
		}

		public void Dispose()
		{
            Dispose(true);
            // Skips finalization after explicit disposal.
            GC.SuppressFinalize(this);
		}
    }
}
