namespace CryptEC.Properties
{
	/// <summary>
	/// Строго типизированный класс ресурсов для поиска локализованных строк и изображений.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class Resources
	{
		private static System.Resources.ResourceManager resourceMan;

		private static System.Globalization.CultureInfo resourceCulture;

		internal Resources()
		{
		}

		/// <summary>
		/// Кэшированный экземпляр ResourceManager для этой сборки.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					System.Resources.ResourceManager temp = new System.Resources.ResourceManager("CryptEC.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// Текущая культура для поиска ресурсов.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static System.Drawing.Bitmap correct
		{
			get
			{
				object obj = ResourceManager.GetObject("correct", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		internal static System.Drawing.Bitmap CRT16
		{
			get
			{
				object obj = ResourceManager.GetObject("CRT16", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		internal static System.Drawing.Bitmap error
		{
			get
			{
				object obj = ResourceManager.GetObject("error", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		internal static System.Drawing.Icon favicon
		{
			get
			{
				object obj = ResourceManager.GetObject("favicon", resourceCulture);
				return ((System.Drawing.Icon)(obj));
			}
		}

		internal static System.Drawing.Bitmap logo_turned
		{
			get
			{
				object obj = ResourceManager.GetObject("logo_turned", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}

		internal static System.Drawing.Icon protect
		{
			get
			{
				object obj = ResourceManager.GetObject("protect", resourceCulture);
				return ((System.Drawing.Icon)(obj));
			}
		}

		internal static System.Drawing.Bitmap wizard_logo
		{
			get
			{
				object obj = ResourceManager.GetObject("wizard_logo", resourceCulture);
				return ((System.Drawing.Bitmap)(obj));
			}
		}
	}
}
