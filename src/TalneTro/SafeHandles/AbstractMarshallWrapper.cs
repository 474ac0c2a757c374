namespace TalneTro.SafeHandles
{
	using System;

	/// <summary>
	/// Обёртка неуправляемого объекта: хранит значение и освобождает его один раз через
	/// <see cref="IUnmanagedDispose{T}"/>
	/// </summary>
	/// <typeparam name="T">Тип неуправляемого объекта</typeparam>
	public abstract class AbstractMarshallWrapper<T> : IDisposable
	{
		private readonly IUnmanagedDispose<T> _disposer;
		private readonly T _value;
		private bool _disposed;

		protected AbstractMarshallWrapper(IUnmanagedDispose<T> disposer, T value)
		{
			_disposer = disposer;
			_value = value;
		}

		/// <summary>
		/// Неуправляемый объект
		/// </summary>
		public static explicit operator T(AbstractMarshallWrapper<T> wrapper)
		{
			return wrapper._value;
		}

		/// <summary>
		/// Освободить неуправляемый объект; повторный вызов ничего не делает
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			_disposer.UnmanagedDispose(_value);
		}
	}
}
