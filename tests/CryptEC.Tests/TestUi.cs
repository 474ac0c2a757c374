using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CryptEC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CryptEC.Tests
{
	/// <summary>
	/// Answers the windows that a test's action opens while it runs (message boxes, modal wizards,
	/// the hide-mode wizard): a timer of the test's thread ticks inside their message loops. Message
	/// boxes are closed and their texts kept; every other visible form goes to the handler once.
	/// </summary>
	sealed class TestUi : IDisposable
	{
		public readonly List<string> Messages = new List<string>();
		private readonly Timer timer = new Timer();
		private readonly Action<Form> handler;
		private readonly List<Form> handled = new List<Form>();

		public TestUi(Action<Form> handler)
		{
			this.handler = handler;
			timer.Interval = 20;
			timer.Tick += Tick;
			timer.Start();
		}

		private void Tick(object sender, EventArgs e)
		{
			foreach (Form f in new ArrayList(Application.OpenForms))
			{
				if (!f.Visible)
					continue;
				FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					Messages.Add((string)text.GetValue(f));
					f.Close();
				}
				else if (handler != null && !handled.Contains(f))
				{
					handled.Add(f);
					handler(f);
				}
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}

		public static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		public static void SetField(object o, string name, object value)
		{
			o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}

		/// <summary>
		/// Registered as the given user, or unregistered when name is null (the registry key removed).
		/// </summary>
		public static void Register(string name)
		{
			if (name != null)
				RegistrationHelper.StoreRegInfo(name, "1234-5678");
			else
				Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).DeleteSubKeyTree("ElreRex", false);
			RegistrationHelper.CheckLicInfo();
		}

		/// <summary>
		/// A fresh folder with the given files (name, text); an empty text makes an empty file.
		/// </summary>
		public static string Folder(params string[] nameAndText)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			for (int i = 0; i < nameAndText.Length; i += 2)
				File.WriteAllText(Path.Combine(dir, nameAndText[i]), nameAndText[i + 1]);
			return dir;
		}
	}
}
