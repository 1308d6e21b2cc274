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

		// Finalizer-side release: the class holds no unmanaged resource, so there is nothing more to free.
		private void gf()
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
				// Returns early, so gf runs only when disposing is false.
				return;
			}
			this.gf();
		}

		public void Dispose()
		{
            Dispose(true);
            // Skips finalization after explicit disposal.
            GC.SuppressFinalize(this);
		}
    }
}
