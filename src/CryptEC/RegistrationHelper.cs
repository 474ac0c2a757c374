namespace CryptEC
{
	/// <summary>
	/// Проверка регистрации продукта. Статический класс. Нигде object не создавать! А то потом
	/// обращения к членам не будут работать.
	/// </summary>
	public static class RegistrationHelper
	{
		/// <summary>
		/// основное имя организации
		/// </summary>
		private const string REG_ORG = "ElreRex";
		/// <summary>
		/// основное имя продукта
		/// </summary>
		private const string REG_PRODUCT = "CryptEC";

		/// <summary>
		/// Both stay empty until CheckLicInfo or StoreRegInfo runs, so IsRegistered is false before
		/// either call.
		/// </summary>
		static string _username = string.Empty;
		static string _sernum = string.Empty;

		/// <summary>
		/// определить, имеется ли продукт в реестре
		/// </summary>
		public static void CheckLicInfo()
		{
			// Cleared first, so a missing key or value leaves the helper unregistered rather than
			// keeping old data.
			_username = string.Empty;
			_sernum = string.Empty;
			Microsoft.Win32.RegistryKey regcur = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software");
			Microsoft.Win32.RegistryKey reglicorg = regcur.OpenSubKey(REG_ORG);
			if (reglicorg != null)
			{
				Microsoft.Win32.RegistryKey regprod = reglicorg.OpenSubKey(REG_PRODUCT);
				if (regprod != null)
				{
					// Values of any registry type are read as text via ToString.
					object o = regprod.GetValue("user");
					if (o != null)
						_username = o.ToString();
					o = regprod.GetValue("SN");
					if (o != null)
						_sernum = o.ToString();
				}
			}
		}

		/// <summary>
		/// Признак того, что лицензия есть
		/// </summary>
		/// <returns></returns>
		public static bool IsRegistered()
		{
			if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_sernum))
				return false;
			return true;
		}

		/// <summary>
		/// Сохранение регистрационной информации продукта
		/// </summary>
		/// <param name="name"></param>
		/// <param name="sn"></param>
		public static void StoreRegInfo(string name, string sn)
		{
			Microsoft.Win32.RegistryKey regcur = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true);
			Microsoft.Win32.RegistryKey reglicorg = regcur.OpenSubKey(REG_ORG, true);
			if (reglicorg == null)
			{
				reglicorg = regcur.CreateSubKey(REG_ORG);
			}
			Microsoft.Win32.RegistryKey regprod = reglicorg.OpenSubKey(REG_PRODUCT, true);
			if (regprod == null)
			{
				regprod = reglicorg.CreateSubKey(REG_PRODUCT);
			}
			//установка нового значения
			regprod.SetValue("user", name);
			// "user" is written before "SN"; if this write throws, the registry holds the new name
			// with the old number, and the cached fields keep their old values.
			regprod.SetValue("SN", sn);
			_username = name;
			_sernum = sn;
		}

		/// <summary>
		/// Получение регистрационной информации продукта
		/// </summary>
		/// <returns></returns>
		public static string GetRegInfo()
		{
			if (!IsRegistered())
				return @"Незарегистрированная версия";

			return @"Продукт зарегистрирован для " + _username;
		}

		/// <summary>
		/// имя пользователя для регистрации
		/// </summary>
		public static string LicUserName { get { return _username; } }
		/// <summary>
		/// Серийный номер
		/// </summary>
		public static string LicSerNum { get { return _sernum; } }
	}
}
