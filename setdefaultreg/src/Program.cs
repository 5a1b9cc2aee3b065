/*
 * Fills in four per-setting registry values under an HKLM subkey, each only when it is absent,
 * using defaults read from sibling values in that same subkey. The key is opened read-only first
 * to collect the defaults, then reopened writable to write the settings.
 */
using Microsoft.Win32;
using System;

namespace setdefaultreg
{
	class Program
	{
		static void Main(string[] args)
		{
			//レジストリからデフォルト値の参照

			string subKeyName = @"SOFTWARE\i-PRO\ASM300";

			// Hard-coded fallbacks, kept when the key is absent or a read throws.
			int DateFormat_Default = 0;
			string Language_Default = "ja";
			int TimeFormat_Default = 1;
			int Fullrange_Default = 0;

			RegistryKey regkey = null;
			try
			{
				regkey = Registry.LocalMachine.OpenSubKey(subKeyName);

				if (regkey != null)
				{
					// A missing value makes this cast throw, skipping the remaining reads; for
					// example, with DateFormatDefault absent, the other three stay "ja", 1 and 0.
					DateFormat_Default = (int)regkey.GetValue("DateFormatDefault");
					Language_Default = (string)regkey.GetValue("LanguageDefault", Language_Default);
					TimeFormat_Default = (int)regkey.GetValue("TimeFormatDefault");
					Fullrange_Default = (int)regkey.GetValue("FullrangeDefault");
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (regkey != null)
				{
					regkey.Close();
				}
			}


			RegistryKey regkey2 = null;
			try
			{
				// A missing key returns null, so nothing is written and the exit code stays 0.
				regkey2 = Registry.LocalMachine.OpenSubKey(subKeyName, true);

				if (regkey2 != null)
				{
					// A null result means the value is absent, so existing settings are never
					// overwritten.
					if (regkey2.GetValue("DateFormatSetting") == null)
					{
						regkey2.SetValue("DateFormatSetting", DateFormat_Default);
					}

					if (regkey2.GetValue("LanguageSetting") == null)
					{
						regkey2.SetValue("LanguageSetting", Language_Default);
					}

					if (regkey2.GetValue("TimeFormatSetting") == null)
					{
						regkey2.SetValue("TimeFormatSetting", TimeFormat_Default);
					}

					if (regkey2.GetValue("Fullrange") == null)
					{
						regkey2.SetValue("Fullrange", Fullrange_Default);
					}

				}
			}
			catch (Exception ex)
			{
				// Settings are left unwritten, so the tool reports the error and exits with 1.
				Console.Error.WriteLine(ex.Message);
				Environment.ExitCode = 1;
			}
			finally
			{
				if (regkey2 != null)
				{
					regkey2.Close();
				}
			}


		}
	}
}
