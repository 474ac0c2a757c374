// Stand-in for DevExpress.Utils (DevExpress is not served by any registry here): DefaultBoolean and the
// appearance objects that the forms set. Appearance values are kept and change nothing on screen.
using System.Drawing;

namespace DevExpress.Utils
{
	public enum DefaultBoolean
	{
		True,
		False,
		Default
	}

	public class AppearanceOptions
	{
		public bool UseBackColor { get; set; }
	}

	public class AppearanceObject
	{
		private readonly AppearanceOptions options = new AppearanceOptions();

		public Color BackColor { get; set; }

		public AppearanceOptions Options
		{
			get { return options; }
		}
	}
}
