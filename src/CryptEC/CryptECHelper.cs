namespace CryptEC
{
	/// <summary>
	/// Общие данные и функции программы
	/// </summary>
	public static class CryptECHelper
	{
		/// <summary>
		/// Запуск из командной строки: мастер скрыт после завершения, окно результата закрывает программу
		/// </summary>
		public static bool IsHideMode { get; set; }

		/// <summary>
		/// Размер файла в байтах, КБ, МБ или ГБ
		/// </summary>
		public static string FormatBytes(long bytes)
		{
			string[] units = { "Б", "КБ", "МБ", "ГБ" };
			double size = bytes;
			int i = 0;
			while (size >= 1024 && i < units.Length - 1)
			{
				size /= 1024;
				i++;
			}
			return string.Format("{0:0.##} {1}", size, units[i]);
		}
	}
}
