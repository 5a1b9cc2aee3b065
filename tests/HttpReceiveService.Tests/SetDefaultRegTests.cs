/*
 * Runs setdefaultreg.exe under Mono against a throwaway registry folder that holds four Default
 * values and an existing LanguageSetting. It then reads values.xml back to check that each missing
 * setting took its default and the existing one was kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace HttpReceiveService.Tests
{
    public class SetDefaultRegTests
    {
        [Fact]
        public void Missing_settings_get_the_defaults_and_an_existing_one_is_kept()
        {
            // Mono keeps HKLM\SOFTWARE\i-PRO\ASM300 as this folder of MONO_REGISTRY_PATH.
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string key = Path.Combine(registry, "LocalMachine/software/i-pro/asm300");
            Directory.CreateDirectory(key);
            // LanguageDefault is en but LanguageSetting is fr, so a tool that overwrote existing
            // settings would fail the LanguageSetting assertion.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"DateFormatDefault\" type=\"int\">2</value><value name=\"LanguageDefault\" type=\"string\">en</value>"
                + "<value name=\"TimeFormatDefault\" type=\"int\">0</value><value name=\"FullrangeDefault\" type=\"int\">1</value>"
                + "<value name=\"LanguageSetting\" type=\"string\">fr</value></values>");

            // Setting EnvironmentVariables needs UseShellExecute false.
            ProcessStartInfo start = new ProcessStartInfo("mono", "setdefaultreg.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process tool = Process.Start(start))
            {
                // A hung tool fails after 60 seconds instead of blocking the run.
                Assert.True(tool.WaitForExit(60000));
                Assert.Equal(0, tool.ExitCode);
            }

            // ToDictionary throws on a duplicate name, so a second entry for an existing setting
            // also fails here.
            var values = XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value")
                .ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            Assert.Equal("2", values["DateFormatSetting"]);
            Assert.Equal("fr", values["LanguageSetting"]);
            Assert.Equal("0", values["TimeFormatSetting"]);
            Assert.Equal("1", values["Fullrange"]);
            Directory.Delete(registry, true);
        }
    }
}
