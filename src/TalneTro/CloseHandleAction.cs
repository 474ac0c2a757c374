/*
 * Wraps three shapes of release function into one Action<T>, with dwFlags captured when the action
 * is built. UnmanagedDispose then calls the release function and returns any exception instead of
 * throwing it. A false return from a close function is discarded.
 */
namespace TalneTro
{
	using System;

	/// <summary>
	/// Освобождение неуправляемого объекта вызовом функции закрытия
	/// </summary>
	/// <typeparam name="T">Тип неуправляемого объекта</typeparam>
	public class CloseHandleAction<T> : IUnmanagedDispose<T>
	{
		public delegate bool CloseHandleDelegateAction<TH>(TH handle);
		public delegate bool CloseHandleDwordDelegateAction<TH>(TH handle, int dwFlags);
		public delegate void MarshalFreeHandleDelegateAction<TH>(TH handle);

		private readonly Action<T> _action;

		public CloseHandleAction(CloseHandleDelegateAction<T> action)
		{
			_action = delegate(T handle) { action(handle); };
		}

		public CloseHandleAction(CloseHandleDwordDelegateAction<T> action, int dwFlags)
		{
			_action = delegate(T handle) { action(handle, dwFlags); };
		}

		public CloseHandleAction(MarshalFreeHandleDelegateAction<T> action)
		{
			_action = delegate(T handle) { action(handle); };
		}

		public Exception UnmanagedDispose(T instance)
		{
			try
			{
				_action(instance);
				// Null means the call did not throw.
				return null;
			}
			catch (Exception ex)
			{
				return ex;
			}
		}
	}
}
