using System;
using System.Windows.Forms;

namespace CryptEC
{
	static class Program
	{
		/// <summary>
		/// Без аргументов открывается главное окно. С двумя аргументами (режим и пути через '|')
		/// мастер этого режима открывается сразу на странице файлов.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			RegistrationHelper.CheckLicInfo();

			if (args.Length == 2)
			{
				CryptECHelper.IsHideMode = true;
				FrmWizard wizard = new FrmWizard(int.Parse(args[0]));
				wizard.Preparefile(args[1]);
				Application.Run(wizard);
			}
			else
				Application.Run(new FrmMain());
		}
	}
}
