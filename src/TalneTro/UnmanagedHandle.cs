namespace TalneTro
{
	using System;
	using TalneTro.SafeHandles;


	/// <summary>
	/// Освобождение неуправляемого объекта
	/// </summary>
	/// <typeparam name="T">Тип неуправляемого объекта</typeparam>
	public interface IUnmanagedDispose<T>
	{
		/// <summary>
		/// Освободить неуправляемый объект
		/// </summary>
		/// <param name="instance">Неуправляемый объект</param>
		/// <returns>Исключение, возникшее при освобождении</returns>
		Exception UnmanagedDispose(T instance);
	}

	/// <summary>
	/// Implementation of deterministic code release for work with unmanaged pointers into crypt32.dll
	/// </summary>
	/// <typeparam name="T">расчет в Marshall идет только с использованием числовой кодировки, т.е. может быть
	/// <see cref="int"/>, <see cref="long"/>, <see cref="short"/>, или <see cref="IntPtr"/>. Иначе System.ArgumentException("Type passed to Value property is not Int16, Int32, Int64, IntPtr or 64-bit integer enumeration.")</typeparam>
	public class UnmanagedHandle<T> : AbstractMarshallWrapper<T>
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="disposer">Делегат, вызывающий метод, возвращающий объект типа <see cref="IUnmanagedDispose{T}"/> для выполнения </param>
		/// <param name="memPointer">Неуправляемый объект</param>
		public UnmanagedHandle(IUnmanagedDispose<T> disposer, T memPointer)
			: base(disposer, memPointer)
		{
		}
	}

}
