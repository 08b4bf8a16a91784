/*
 * Holds the state of an asynchronous operation in the IAsyncResult shape: the caller's callback
 * and state object, the completion flags, a wait handle and an exception slot. The flags and the
 * exception are plain settable fields, and nothing here signals the handle or invokes the
 * callback.
 */
namespace Weldatia.Net
{
	using System;
	using System.Threading;

	public class AsyncResult : IAsyncResult
	{
		#region Member Variables

		/// <summary>
		/// Created unsignalled in the constructor and exposed as AsyncWaitHandle, so waiters block
		/// until code outside this class sets it.
		/// </summary>
		private ManualResetEvent _WaitHandle = null;
		private object _state = null;
		private AsyncCallback _asyncCallback;
		private bool _CompletedSynchronously = false;
		private bool _IsComplete = false;
		/// <summary>
		/// Failure recorded for the operation; null when none was set.
		/// </summary>
		private Exception _Exception;

		#endregion

		#region Constructors

		public AsyncResult(AsyncCallback cb, object state)
		{
			this._WaitHandle = new ManualResetEvent(false);
			this._state = state;
			this._asyncCallback = cb;
		}

		#endregion

		#region IAsyncResult Member Functions

		public  object AsyncState
		{
			get
			{
				return _state;
			}
		}

		public  WaitHandle AsyncWaitHandle
		{
			get
			{
				return _WaitHandle;
			}
		}

		public  bool CompletedSynchronously 
		{
			get
			{
				return _CompletedSynchronously;
			}
			set
			{
				_CompletedSynchronously = value;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return _IsComplete;
			}
			set
			{
				_IsComplete = value;
			}
		}

		#endregion

		#region Instance Functions

		public AsyncCallback UserCallback
		{
			get
			{
				return _asyncCallback;
			}
		}

		public Exception AsyncException
		{
			get
			{
				return _Exception;
			}
			set
			{
				_Exception = value;
			}
		}

		#endregion
	}
}
