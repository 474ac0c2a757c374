/*
 * A plain settable record for one scan entry: an active flag, an integer operation code and five
 * strings, with no logic.
 */
namespace CryptEC
{
	public class AutoScanItem
	{
		public bool IsActive { get; set; }
		public string Description { get; set; }
		public string DirPath { get; set; }
		public int Operation { get; set; }
		public string OkPath { get; set; }
		public string BadPath { get; set; }
		public string Sert { get; set; }
	}
}
